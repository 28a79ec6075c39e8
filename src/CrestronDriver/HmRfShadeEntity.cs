/*
 * Represents one RF curtain on a blind adapter module as a shade, adding RF-specific setup on top
 * of the shared motion logic. Moves and travel time go to the controller by slot and curtain
 * number. The entity also exposes commands for pairing, generating a new code, learning open,
 * close and stop codes from a remote, and removing the curtain. A model selector is built from
 * HmRfModel.All, and it is rebuilt only when the UI language changes. ApplyBlind and Refresh push
 * the current blind data into the label, info text and flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// Shade for one RF curtain on a blind adapter module. Models with a code of
    /// their own are paired, anything else is learned through the Learn commands.
    /// State is estimated from the last command and the travel time.
    /// </summary>
    internal sealed class HmRfShadeEntity : HmShadeEntityBase
    {
        /// <summary>
        /// Swapped by ApplyBlind. The property and selector delegates read its Info on every query,
        /// so they follow the swap.
        /// </summary>
        private HmRfBlind _blind;
        private string _moduleName;
        private string _rfInfo;
        /// <summary>
        /// Holds the language the selector was last built in ("pt" or "en"). It starts as null, so
        /// the constructor always builds the selector once.
        /// </summary>
        private string _selectorsLanguage;

        public HmRfShadeEntity(string controllerId, HmModule module, HmRfBlind blind, HmPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, module.Slot, "rfshade", platform, resources, dataDir)
        {
            Number = blind.Number;
            _blind = blind;
            _moduleName = module.Name;

            // isLearned and hasCode are always opposites. One marks models whose codes are learned
            // from a remote, the other marks models that carry a code of their own.
            AddProperty(this, "isLearned", DynamicDefinitions.Flag(delegate(object e)
            {
                return ((HmRfShadeEntity)e)._blind.Info.Kind == RfKind.Learned;
            }));
            AddProperty(this, "hasCode", DynamicDefinitions.Flag(delegate(object e)
            {
                return ((HmRfShadeEntity)e)._blind.Info.Kind != RfKind.Learned;
            }));
            // Handles the value written back by the rfModel selector.
            AddCommand(this, "setRfModel", DynamicDefinitions.Setter("setRfModel", SetRfModel));

            BuildSelector();
            UpdateTexts();
        }

        public int Number { get; }
        protected override int TravelSeconds { get { return _blind.TravelSeconds; } }

        protected override bool SendMove(RfAction action)
        {
            return Controller.BlindCommand(Slot, Number, action);
        }

        protected override void SaveTravel(int seconds)
        {
            Controller.SetBlindTravel(Slot, Number, seconds);
        }

        [EntityProperty(Id = "rfInfo", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string RfInfo
        {
            get { return _rfInfo; }
            private set { Set("rfInfo", value, ref _rfInfo); }
        }

        [EntityCommand(Id = "programMotor", FriendlyName = "Pair RF Motor")]
        public void ProgramMotor()
        {
            if (Blocked()) return;
            // Learned-code models cannot be paired from here, so the status points the user to the
            // Learn commands instead.
            if (_blind.Info.Kind == RfKind.Learned)
            {
                ActionStatus = S.LearnInstead;
                return;
            }
            ActionStatus = Controller.BlindCommand(Slot, Number, RfAction.Program) ? S.ProgramSent : S.NeedsOnline;
        }

        [EntityCommand(Id = "newCode", FriendlyName = "New RF Code")]
        public void NewCode()
        {
            // This command needs two requests within the confirmation window. The first request
            // only arms it and shows the confirm-again prompt.
            if (Blocked() || !Confirm("code")) return;
            // When the controller refuses a new code, the status suggests learning instead.
            ActionStatus = Controller.NewBlindCode(Slot, Number) ? S.NewCodeDone : S.LearnInstead;
        }

        [EntityCommand(Id = "learnOpen", FriendlyName = "Learn Open Code")]
        public void LearnOpen() { Learn(RfAction.Open); }

        [EntityCommand(Id = "learnClose", FriendlyName = "Learn Close Code")]
        public void LearnClose() { Learn(RfAction.Close); }

        [EntityCommand(Id = "learnStop", FriendlyName = "Learn Stop Code")]
        public void LearnStop() { Learn(RfAction.Stop); }

        [EntityCommand(Id = "removeBlind", FriendlyName = "Remove RF Curtain")]
        public void RemoveBlind()
        {
            // Removal also needs a repeated request within the confirmation window.
            if (!Confirm("remove")) return;
            Controller.RemoveBlind(Slot, Number);
        }

        private void Learn(RfAction action)
        {
            if (Blocked()) return;
            // On success the status tells the user to press the matching button on the remote.
            // OnLearned later reports that the code was captured.
            ActionStatus = Controller.LearnBlind(Slot, Number, action) ? S.PressRemote(action) : S.NeedsOnline;
        }

        private void SetRfModel(string value)
        {
            // The Refresh calls on rejection push the current model back out, so the selector in
            // the UI snaps back to the real value.
            if (Blocked())
            {
                Refresh();
                return;
            }
            HmRfModel model = HmRfModel.Find(value);
            if (model == null)
            {
                Refresh();
                return;
            }
            // The status hint changes only when the controller accepts. The new model is expected
            // to come back through ApplyBlind.
            if (Controller.SetBlindModel(Slot, Number, model.Name))
                ActionStatus = model.Kind == RfKind.Learned ? S.LearnHint : S.PairHint;
        }

        public void ApplyBlind(HmModule module, HmRfBlind blind)
        {
            _blind = blind;
            _moduleName = module.Name;
            UpdateTexts();
        }

        public void OnLearned(RfAction action)
        {
            ActionStatus = S.Learned(action);
        }

        public override void Refresh()
        {
            base.Refresh();
            // The definition-changed event is raised only after the entity has started, and only
            // when the selector was actually rebuilt for a new language.
            if (BuildSelector() && Started)
                RaiseDefinitionChangedEvent();
            UpdateTexts();
        }

        private void UpdateTexts()
        {
            DeviceLabel = _moduleName + " - " + S.BlindLabel(Number);
            // The info text is localised at build time through S.IsPortuguese. It is refreshed on
            // each Refresh and ApplyBlind.
            RfInfo = _blind.Model + " - " + _blind.Describe(S.IsPortuguese);
            Notify("rfModel", _blind.Info.Name);
            Notify("travelSeconds", (double)_blind.TravelSeconds);
            Notify("isLearned", _blind.Info.Kind == RfKind.Learned);
            Notify("hasCode", _blind.Info.Kind != RfKind.Learned);
            UpdateTile();
        }

        private bool BuildSelector()
        {
            string language = S.IsPortuguese ? "pt" : "en";
            // Returns false when the language is unchanged, which tells Refresh that no definition
            // change needs announcing.
            if (_selectorsLanguage == language) return false;
            _selectorsLanguage = language;

            IEnumerable<KeyValuePair<string, string>> options = HmRfModel.All.Select(delegate(HmRfModel m)
            {
                // Every learned-code model is listed under the generic RF label, while coded
                // models show their own name. The key stays the model name in both cases, which is
                // what SetRfModel looks up.
                return new KeyValuePair<string, string>(m.Name, m.Kind == RfKind.Learned ? S.GenericRf : m.Name);
            });
            AddProperty(this, "rfModel", DynamicDefinitions.Selector("RF Model", options, delegate(object e)
            {
                return ((HmRfShadeEntity)e)._blind.Info.Name;
            }));
            return true;
        }
    }
}
