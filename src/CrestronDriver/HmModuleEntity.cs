/*
 * Drives one module in a controller slot as a Crestron entity: it shows the module's inputs,
 * outputs, relay pairs, analog sensor and Zigbee settings, and forwards user changes to the
 * controller. The constructor registers a fixed maximum of per-channel properties and commands up
 * front, and visibility flags hide the channels the module lacks. ApplyModule pushes a new module
 * snapshot into every property, UpdateStatus reads live state from Controller, and ApplyInput
 * turns live channel events into the entity events that UpdateEvents registers for the current
 * input types. Refresh resets cached labels and events and replays everything; selector lists are
 * rebuilt only when the UI language changes. Most commands check Blocked first, and the
 * destructive ones also need Confirm.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    internal sealed class HmModuleEntity : HmChildEntity
    {
        /// <summary>
        /// Fixed upper bounds: the constructor registers this many input, output and pair members
        /// whatever the module has, and the Visible flags hide the extra ones. Pair p covers
        /// outputs 2p-1 and 2p, so six pairs span twelve outputs.
        /// </summary>
        public const int MaxInputs = 28;
        public const int MaxOutputs = 12;
        public const int MaxPairs = 6;

        /// <summary>
        /// A second call of the same destructive command within this span counts as its
        /// confirmation.
        /// </summary>
        private static readonly TimeSpan ConfirmWindow = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Cached label text per input (index 0 is input 1), compared before notifying so unchanged
        /// labels send nothing.
        /// </summary>
        private readonly string[] _inLabels = new string[MaxInputs];
        /// <summary>
        /// Text of the last live event per input, shown in parentheses in the label; Refresh clears
        /// it.
        /// </summary>
        private readonly string[] _inLast = new string[MaxInputs];
        private readonly string[] _outLabels = new string[MaxOutputs];
        /// <summary>
        /// Event id to registered instance, used by ApplyInput to raise events; UpdateEvents
        /// rebuilds it whenever the input types change.
        /// </summary>
        private readonly Dictionary<string, ManuallyRaisedEventInstance> _events = new Dictionary<string, ManuallyRaisedEventInstance>();
        private HmModule _module;
        /// <summary>
        /// Comma-joined numeric input types the events were built for; empty means not built yet,
        /// so the first build raises no definition change.
        /// </summary>
        private string _definitionsKey = string.Empty;
        private string _moduleStatus;
        private string _moduleInfo;
        private string _sensorText;
        private string _actionStatus;
        private string _defaultIoStatus;
        private string _replaceStatus;
        private string _inputsSummary;
        private string _outputsSummary;
        private bool _isTemperature;
        private string _pendingConfirm;
        private DateTime _pendingConfirmAt;
        /// <summary>
        /// Language the selector lists were last built for; null until the first BuildSelectors
        /// call.
        /// </summary>
        private string _selectorsLanguage;

        public HmModuleEntity(string controllerId, HmModule module, HmPlatformDriver platform,
                              DriverImplementationResources resources, string dataDir)
            : base(controllerId, module.Slot, "module", platform, resources, dataDir)
        {
            _module = module;

            for (int i = 0; i < MaxInputs; i++)
            {
                // Copies the loop counter because a C# for loop shares one variable across
                // iterations, so lambdas capturing i would all see MaxInputs.
                int index = i;
                string n = (i + 1).ToString(CultureInfo.InvariantCulture);
                _inLabels[i] = string.Empty;
                _inLast[i] = string.Empty;
                AddProperty(this, "in" + n + "Label",
                    DynamicDefinitions.Text(e => ((HmModuleEntity)e)._inLabels[index]));
                AddProperty(this, "in" + n + "Visible",
                    DynamicDefinitions.Flag(e => index < ((HmModuleEntity)e)._module.Inputs.Count));
                // The setter passes index + 1 because the controller numbers inputs from 1.
                AddCommand(this, "setIn" + n + "Type",
                    DynamicDefinitions.Setter("setIn" + n + "Type", v => SetInputType(index + 1, v)));
            }
            for (int i = 0; i < MaxOutputs; i++)
            {
                int index = i;
                string n = (i + 1).ToString(CultureInfo.InvariantCulture);
                _outLabels[i] = string.Empty;
                AddProperty(this, "out" + n + "Label",
                    DynamicDefinitions.Text(e => ((HmModuleEntity)e)._outLabels[index]));
                AddProperty(this, "out" + n + "Visible",
                    DynamicDefinitions.Flag(e => index < ((HmModuleEntity)e)._module.OutputInit.Count));
                AddCommand(this, "setOut" + n + "Init",
                    DynamicDefinitions.Setter("setOut" + n + "Init", v => SetOutputInit(index + 1, v)));
            }
            for (int p = 1; p <= MaxPairs; p++)
            {
                // Own copy of the pair number for the lambdas, as above.
                int pair = p;
                string n = p.ToString(CultureInfo.InvariantCulture);
                AddProperty(this, "pair" + n + "Label", DynamicDefinitions.Text(e => ((HmModuleEntity)e).S.PairLabel(pair)));
                AddProperty(this, "pair" + n + "Visible", DynamicDefinitions.Flag(e => ((HmModuleEntity)e).PairVisible(pair)));
                AddCommand(this, "setPair" + n + "Mode",
                    DynamicDefinitions.Setter("setPair" + n + "Mode", v => SetPairMode(pair, v)));
            }
            AddCommand(this, "setAnalogType",
                DynamicDefinitions.Setter("setAnalogType", SetAnalogType));
            AddCommand(this, "setZbNetwork",
                DynamicDefinitions.Setter("setZbNetwork", SetZbNetwork));
            AddCommand(this, "setZbRole",
                DynamicDefinitions.Setter("setZbRole", SetZbRole));

            AddProperty(this, "tempOffset",
                DynamicDefinitions.Number("Temperature Offset", -10, 10, 1, "°C",
                    e => ((HmModuleEntity)e)._module.TemperatureOffset));
            // Zigbee controls appear only for a module with a non-empty Id.
            AddProperty(this, "hasZigbee", DynamicDefinitions.Flag(e => !string.IsNullOrEmpty(((HmModuleEntity)e)._module.Id)));
            AddProperty(this, "zbRoleVisible", DynamicDefinitions.Flag(e => HmZigbee.IsKey(((HmModuleEntity)e)._module.Network)));
            AddProperty(this, "hasOutputs", DynamicDefinitions.Flag(e => ((HmModuleEntity)e)._module.OutputInit.Count > 0));
            // At least two outputs are needed to form pair 1.
            AddProperty(this, "hasPairs", DynamicDefinitions.Flag(e => ((HmModuleEntity)e)._module.OutputInit.Count >= 2));
            AddProperty(this, "hasIo", DynamicDefinitions.Flag(e => !((HmModuleEntity)e).IsRf));
            AddProperty(this, "isRf", DynamicDefinitions.Flag(e => ((HmModuleEntity)e).IsRf));
            AddProperty(this, "blindsSummary", DynamicDefinitions.Text(e => ((HmModuleEntity)e).S.BlindsSummary(((HmModuleEntity)e)._module.Blinds.Count)));
            // Registers the inType, outInit, analogType, pairMode and Zigbee selectors before
            // ApplyModule notifies their values. On this first call it returns false, so no
            // definition change is raised during construction.
            BuildSelectors();
            ApplyModule(module);
        }

        public HmModule Module { get { return _module; } }

        protected override bool AlwaysOnline { get { return true; } }

        /// <summary>
        /// A module without Info counts as not RF.
        /// </summary>
        private bool IsRf { get { return _module.Info?.IsRf ?? false; } }

        private bool PairVisible(int pair)
        {
            // RF modules hide every pair; otherwise pair p needs 2p outputs, so a module with 4
            // outputs shows pairs 1 and 2 but not pair 3.
            return !IsRf && pair * 2 <= _module.OutputInit.Count;
        }

        /// <summary>
        /// These string properties feed the extension UI and are written only through their private
        /// setters, from ApplyModule, UpdateStatus and the commands.
        /// </summary>
        [EntityProperty(Id = "moduleStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ModuleStatus
        {
            get { return _moduleStatus; }
            private set { Set("moduleStatus", value, ref _moduleStatus); }
        }

        [EntityProperty(Id = "moduleInfo", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ModuleInfo
        {
            get { return _moduleInfo; }
            private set { Set("moduleInfo", value, ref _moduleInfo); }
        }

        [EntityProperty(Id = "sensorText", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string SensorText
        {
            get { return _sensorText; }
            private set { Set("sensorText", value, ref _sensorText); }
        }

        [EntityProperty(Id = "actionStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ActionStatus
        {
            get { return _actionStatus; }
            private set { Set("actionStatus", value, ref _actionStatus); }
        }

        [EntityProperty(Id = "defaultIoStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DefaultIoStatus
        {
            get { return _defaultIoStatus; }
            private set { Set("defaultIoStatus", value, ref _defaultIoStatus); }
        }

        [EntityProperty(Id = "replaceStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ReplaceStatus
        {
            get { return _replaceStatus; }
            private set { Set("replaceStatus", value, ref _replaceStatus); }
        }

        [EntityProperty(Id = "inputsSummary", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string InputsSummary
        {
            get { return _inputsSummary; }
            private set { Set("inputsSummary", value, ref _inputsSummary); }
        }

        [EntityProperty(Id = "outputsSummary", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string OutputsSummary
        {
            get { return _outputsSummary; }
            private set { Set("outputsSummary", value, ref _outputsSummary); }
        }

        [EntityProperty(Id = "isTemperature", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsTemperature
        {
            get { return _isTemperature; }
            private set { Set("isTemperature", value, ref _isTemperature); }
        }

        /// <summary>
        /// Takes a 1-based input number, so input 1 reads _inLabels[0].
        /// </summary>
        internal string InputLabel(int input) { return _inLabels[input - 1]; }

        [EntityCommand(Id = "setTempOffset", FriendlyName = "Set Temperature Offset")]
        public void SetTempOffset([EntityParameter(Id = "value", Type = DriverEntityValueType.Number)] double value)
        {
            // Math.Round uses banker's rounding, so 2.5 is sent as 2 and 3.5 as 4.
            Controller.SetTemperatureOffset(Slot, (int)Math.Round(value));
        }

        [EntityCommand(Id = "applyDefaultIo", FriendlyName = "Write Default Input Actions")]
        [EntityCommandMetadata(Programmable = true)]
        public void ApplyDefaultIo()
        {
            if (Blocked()) return;
            // A false result from the controller is shown as needing the module online.
            ActionStatus = Controller.ApplyDefaultIo(Slot) ? S.Done : S.NeedsOnline;
        }

        [EntityCommand(Id = "addBlind", FriendlyName = "Add RF Curtain")]
        public void AddBlind()
        {
            if (Blocked()) return;
            // A positive result shows the added message; zero or less clears the status text.
            ActionStatus = Controller.AddBlind(Slot) > 0 ? S.BlindAdded : string.Empty;
        }

        [EntityCommand(Id = "clearMemory", FriendlyName = "Erase Input Actions")]
        public void ClearMemory()
        {
            // Blocked is checked first, so a blocked attempt never arms the confirmation.
            if (Blocked() || !Confirm("clear")) return;
            ActionStatus = Controller.ClearMemory(Slot) ? S.Done : S.NeedsOnline;
        }

        [EntityCommand(Id = "resendConfiguration", FriendlyName = "Rewrite Configuration")]
        public void ResendConfiguration()
        {
            if (Blocked()) return;
            // The call returns nothing, so the status depends on whether the slot is online
            // afterwards.
            Controller.ResendConfiguration(Slot);
            ActionStatus = Controller.IsOnline(Slot) ? S.Done : S.NeedsOnline;
        }

        [EntityCommand(Id = "replaceModule", FriendlyName = "Replace Module")]
        public void ReplaceModule()
        {
            if (Blocked()) return;
            string err;
            // On failure the controller's error code is turned into display text by ErrorText.
            if (Controller.BeginReplace(Slot, out err)) ActionStatus = S.WaitingReplacement;
            else ActionStatus = ErrorText(err);
            // Refreshes ModuleStatus and ReplaceStatus, which show the waiting text while
            // Controller.ReplacingSlot equals this slot.
            UpdateStatus();
        }

        [EntityCommand(Id = "rebootModule", FriendlyName = "Reboot Module")]
        [EntityCommandMetadata(Programmable = true)]
        public void RebootModule()
        {
            if (Blocked()) return;
            ActionStatus = Controller.Reboot(Slot) ? S.Done : S.NotForManual;
        }

        [EntityCommand(Id = "removeModule", FriendlyName = "Remove Module")]
        public void RemoveModule() { Remove(false); }

        [EntityCommand(Id = "removeAndRelease", FriendlyName = "Remove Module And Release Zigbee")]
        public void RemoveAndRelease() { Remove(true); }

        private void Remove(bool release)
        {
            // "remove" and "release" arm separately, so the confirming call must repeat the same
            // variant.
            if (!Confirm(release ? "release" : "remove")) return;
            string err;
            // Only failure changes ActionStatus here; success leaves it as it is.
            if (!Controller.Remove(Slot, release, out err)) ActionStatus = ErrorText(err);
        }

        protected override void ShowBlocked()
        {
            ActionStatus = S.CommandsBlocked;
        }

        /// <summary>
        /// Maps the known controller error codes to localized text; any other code is shown as
        /// given, and null becomes empty.
        /// </summary>
        private string ErrorText(string error)
        {
            switch (error)
            {
                case "license": return S.CommandsBlocked;
                case "manual": return S.NotForManual;
                case "cancelled": return S.Cancelled;
                default: return error ?? string.Empty;
            }
        }

        // Destructive commands are armed once and accepted on repetition.
        private bool Confirm(string action)
        {
            // Example: "clear" at 0 s arms and returns false, and "clear" again at 4 s returns
            // true and disarms. A repeat at 12 s, or a different action in between, arms anew
            // instead.
            DateTime now = DateTime.UtcNow;
            if (_pendingConfirm == action && now - _pendingConfirmAt <= ConfirmWindow)
            {
                _pendingConfirm = null;
                return true;
            }
            _pendingConfirm = action;
            _pendingConfirmAt = now;
            ActionStatus = S.ConfirmAgain;
            return false;
        }

        private void SetInputType(int input, string value)
        {
            // Refresh pushes the stored values back, so the selector the user touched returns to
            // the module's real setting.
            if (Blocked()) { Refresh(); return; }
            InputType type;
            // Text that does not parse as an InputType is ignored without any message.
            if (Enum.TryParse(value ?? string.Empty, out type)) Controller.SetInputType(Slot, input, type);
        }

        private void SetOutputInit(int output, string value)
        {
            if (Blocked()) { Refresh(); return; }
            OutputInitState state;
            if (Enum.TryParse(value ?? string.Empty, out state)) Controller.SetOutputInit(Slot, output, state);
        }

        private void SetPairMode(int pair, string value)
        {
            if (Blocked()) { Refresh(); return; }
            // Accepts the "Blind" and "Lights" keys exactly (ignoring case) and also the other
            // listed prefixes, so display names reach the same two modes.
            string mode = value ?? string.Empty;
            bool blind = mode.Trim().Equals("Blind", StringComparison.OrdinalIgnoreCase)
                || mode.Trim().StartsWith("Cort", StringComparison.OrdinalIgnoreCase)
                || mode.Trim().StartsWith("Curt", StringComparison.OrdinalIgnoreCase);
            bool lights = mode.Trim().Equals("Lights", StringComparison.OrdinalIgnoreCase)
                || mode.Trim().StartsWith("Luz", StringComparison.OrdinalIgnoreCase)
                || mode.Trim().StartsWith("Duas", StringComparison.OrdinalIgnoreCase)
                || mode.Trim().StartsWith("Two", StringComparison.OrdinalIgnoreCase);
            // Any other text changes nothing and Refresh resets the selector.
            if (blind || lights) Controller.SetRelayBlind(Slot, pair, blind);
            else Refresh();
        }

        private void SetZbNetwork(string value)
        {
            if (Blocked()) { Refresh(); return; }
            // A null result means the text is not a known network, so the selector is reset.
            string network = HmZigbee.ParseNetwork(value);
            if (network == null) { Refresh(); return; }
            ApplyZigbee(network, null);
        }

        private void SetZbRole(string value)
        {
            if (Blocked()) { Refresh(); return; }
            string m = (value ?? string.Empty).Trim().ToUpperInvariant();
            // "Coordinator" becomes COORD and "member" becomes MEMBER; any other text resets the
            // selector.
            string role = m.StartsWith("COORD", StringComparison.Ordinal) ? "COORD"
                : m.StartsWith("MEMB", StringComparison.Ordinal) ? "MEMBER" : null;
            if (role == null) { Refresh(); return; }
            ApplyZigbee(null, role);
        }

        /// <summary>
        /// A null network or role is passed for the part that stays as it is.
        /// </summary>
        private void ApplyZigbee(string network, string role)
        {
            string err;
            if (Controller.SetModuleZigbee(Slot, network, role, out err)) ActionStatus = S.ZigbeeChanged;
            else ActionStatus = ErrorText(err);
            // Runs after success or failure alike, so both Zigbee selectors and zbRoleVisible show
            // the module's stored state.
            Refresh();
        }

        private void SetAnalogType(string value)
        {
            if (Blocked()) { Refresh(); return; }
            AnalogType type;
            if (Enum.TryParse(value ?? string.Empty, out type)) Controller.SetAnalogType(Slot, type);
        }

        /// <summary>
        /// Replaces the module snapshot and pushes every derived value to the UI; the constructor,
        /// Refresh and outside callers use it after the module changes.
        /// </summary>
        public void ApplyModule(HmModule module)
        {
            _module = module;
            DeviceLabel = module.Name;
            // SetInputLabel notifies only when a label changes.
            for (int i = 0; i < MaxInputs; i++) SetInputLabel(i);
            for (int i = 0; i < MaxOutputs; i++)
            {
                // Outputs beyond the module's count get an empty label.
                string label = i < module.OutputInit.Count ? S.OutputLabel(i + 1) : string.Empty;
                if (_outLabels[i] != label)
                {
                    _outLabels[i] = label;
                    Notify("out" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Label", label);
                }
                // The Init value is sent every time, and as empty text for outputs the module
                // lacks.
                Notify("out" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Init", i < module.OutputInit.Count ? module.OutputInit[i].ToString() : string.Empty);
            }
            // Types are sent only for inputs the module has; the selector getter returns Pulsador
            // for the rest.
            for (int i = 0; i < module.Inputs.Count; i++)
                Notify("in" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Type", module.Inputs[i].ToString());
            Notify("analogType", module.Analog.ToString());
            Notify("tempOffset", (double)module.TemperatureOffset);
            // Only the two temperature analog types turn on the temperature UI.
            IsTemperature = module.Analog == AnalogType.TemperaturaLm35 || module.Analog == AnalogType.TemperaturaNtc;
            InputsSummary = S.InputsSummary(module.Inputs.Count);
            OutputsSummary = S.OutputsSummary(module.OutputInit.Count);
            DefaultIoStatus = S.DefaultIoState(module.DefaultIo);
            Notify("hasIo", !IsRf);
            Notify("isRf", IsRf);
            Notify("blindsSummary", S.BlindsSummary(module.Blinds.Count));
            for (int i = 1; i <= MaxPairs; i++)
            {
                string n = i.ToString(CultureInfo.InvariantCulture);
                // A pair with a RelayBlind entry shows "Blind"; any other pair shows "Lights".
                Notify("pair" + n + "Mode", module.RelayBlind(i) != null ? "Blind" : "Lights");
                Notify("pair" + n + "Visible", PairVisible(i));
                Notify("pair" + n + "Label", S.PairLabel(i));
            }
            // A network that is not a known key is shown as "NONE".
            Notify("zbNetwork", HmZigbee.IsKey(module.Network) ? module.Network : "NONE");
            Notify("zbRole", module.IsCoordinator ? "COORD" : "MEMBER");
            Notify("zbRoleVisible", HmZigbee.IsKey(module.Network));
            Notify("hasZigbee", !string.IsNullOrEmpty(module.Id));
            Notify("hasOutputs", module.OutputInit.Count > 0);
            Notify("hasPairs", module.OutputInit.Count >= 2);
            // Events first, then status; UpdateEvents returns early unless the input types have
            // changed.
            UpdateEvents();
            UpdateStatus();
        }

        public void UpdateStatus()
        {
            HmModuleState state = Controller.State(Slot);
            // A slot with no state counts as offline.
            bool online = state != null && state.Online;
            SetOnline(online);
            ModuleStatus = Controller.ReplacingSlot != null && Controller.ReplacingSlot.Value == Slot
                ? S.WaitingReplacement : S.ModuleStatus(online, _module.Ip);
            // Firmware is null when there is no state.
            ModuleInfo = S.ModuleInfo(_module, state?.Firmware, Controller.ModuleZigbeeText(Slot, S.IsPortuguese));
            ReplaceStatus = Controller.ReplacingSlot != null && Controller.ReplacingSlot.Value == Slot ? S.WaitingReplacement : string.Empty;
            string analog = state?.AnalogText(S.IsPortuguese, _module.TemperatureOffset) ?? string.Empty;
            string fuses = state == null ? string.Empty : S.Fuses(state.Fuse1Ok, state.Fuse2Ok);
            string memory = state != null && !state.MemoryOk ? S.MemoryError : string.Empty;
            // Empty parts are dropped, so analog "A" and fuses "B" with no memory error give "A |
            // B", and no state gives an empty text.
            SensorText = string.Join(" | ", new[] { analog, fuses, memory }.Where(x => x.Length > 0));
            // The tile shows the same text as ModuleStatus.
            TileStatus = ModuleStatus;
        }

        // Live channel event.
        public void ApplyInput(int input, InputType type, int value)
        {
            // Inputs are 1-based; numbers outside 1..28 are ignored.
            if (input < 1 || input > MaxInputs) return;
            _inLast[input - 1] = S.InputEvent(type, value);
            SetInputLabel(input - 1);
            // The id comes from the event's own type, so for an InterruptorAntirepique input it
            // takes the Closed/Open form that UpdateEvents registered. An event whose id was not
            // registered for the configured type updates the label but raises nothing.
            string id = EventId(input, type, value);
            ManuallyRaisedEventInstance ev;
            if (_events.TryGetValue(id, out ev))
            {
                try
                {
                    ev.RaiseEvent(null);
                }
                catch (Exception ex)
                {
                    // The failure is logged and not rethrown, so the label update above still
                    // stands.
                    Platform.LogError("Evento da entrada falhou: " + ex.Message);
                }
            }
        }

        public override void Refresh()
        {
            base.Refresh();
            // Emptying the key makes ApplyModule rebuild the events. Because the key was empty,
            // that rebuild raises no definition change of its own.
            _definitionsKey = string.Empty;
            // Drops the last-event suffixes so the labels return to their plain form.
            for (int i = 0; i < MaxInputs; i++) _inLast[i] = string.Empty;
            // A definition change is raised only when the language changed since the last build
            // and the entity has started.
            if (BuildSelectors() && Started) RaiseDefinitionChangedEvent();
            ApplyModule(_module);
            // ApplyModule does not send the Visible flags, so Refresh sends them for every slot.
            for (int i = 0; i < MaxInputs; i++)
                Notify("in" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Visible", i < _module.Inputs.Count);
            for (int i = 0; i < MaxOutputs; i++)
                Notify("out" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Visible", i < _module.OutputInit.Count);
            Notify("isTemperature", _isTemperature);
        }

        private void SetInputLabel(int i)
        {
            string label = string.Empty;
            // Example: input 3 with last event text "X" shows S.InputLabel(3) + " (X)"; inputs the
            // module lacks get an empty label.
            if (i < _module.Inputs.Count)
                label = S.InputLabel(i + 1) + (string.IsNullOrEmpty(_inLast[i]) ? string.Empty : " (" + _inLast[i] + ")");
            if (_inLabels[i] == label) return;
            _inLabels[i] = label;
            Notify("in" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Label", label);
        }

        // The selector value lists are built once per language.
        private bool BuildSelectors()
        {
            // Any language other than Portuguese builds the English lists.
            string lang = S.IsPortuguese ? "pt" : "en";
            if (_selectorsLanguage == lang) return false;
            // True only when the lists existed before, meaning the language really switched and
            // definitions must be re-announced.
            bool rebuilt = _selectorsLanguage != null;
            _selectorsLanguage = lang;

            var inputTypes = Enum.GetValues(typeof(InputType)).Cast<InputType>()
                .Select(t => new KeyValuePair<string, string>(t.ToString(), S.InputTypeName(t))).ToList();
            // Only these three states are offered, in this order.
            var initStates = new[] { OutputInitState.UltimoEstado, OutputInitState.Ligado, OutputInitState.Desligado }
                .Select(t => new KeyValuePair<string, string>(t.ToString(), S.InitState(t))).ToList();
            var analogTypes = Enum.GetValues(typeof(AnalogType)).Cast<AnalogType>()
                .Select(t => new KeyValuePair<string, string>(t.ToString(), S.AnalogTypeName(t))).ToList();
            // The property definitions are replaced while DefinitionLock is held.
            using (DefinitionLock.Enter())
            {
                for (int i = 0; i < MaxInputs; i++)
                {
                    int index = i;
                    AddProperty(this, "in" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Type",
                        DynamicDefinitions.Selector("Input " + (i + 1).ToString(CultureInfo.InvariantCulture),
                            inputTypes, e => index < ((HmModuleEntity)e)._module.Inputs.Count
                                ? ((HmModuleEntity)e)._module.Inputs[index].ToString()
                                : InputType.Pulsador.ToString()));
                }
                for (int i = 0; i < MaxOutputs; i++)
                {
                    int index = i;
                    AddProperty(this, "out" + (i + 1).ToString(CultureInfo.InvariantCulture) + "Init",
                        DynamicDefinitions.Selector("Output " + (i + 1).ToString(CultureInfo.InvariantCulture),
                            initStates, e => index < ((HmModuleEntity)e)._module.OutputInit.Count
                                ? ((HmModuleEntity)e)._module.OutputInit[index].ToString()
                                : OutputInitState.UltimoEstado.ToString()));
                }
                AddProperty(this, "analogType",
                    DynamicDefinitions.Selector("Analog Input", analogTypes, e => ((HmModuleEntity)e)._module.Analog.ToString()));
                var modeChoices = new[]
                {
                    new KeyValuePair<string, string>("Lights", S.PairLights),
                    new KeyValuePair<string, string>("Blind", S.PairBlind)
                };
                for (int i = 1; i <= MaxPairs; i++)
                {
                    int pair = i;
                    AddProperty(this, "pair" + i.ToString(CultureInfo.InvariantCulture) + "Mode",
                        DynamicDefinitions.Selector("Outputs " + ((i * 2) - 1).ToString(CultureInfo.InvariantCulture)
                            + "-" + (i * 2).ToString(CultureInfo.InvariantCulture),
                            modeChoices, e => ((HmModuleEntity)e)._module.RelayBlind(pair) != null ? "Blind" : "Lights"));
                }
                var networkChoices = HmZigbee.Choices.Select(k => new KeyValuePair<string, string>(k, HmZigbee.NetworkName(k, S.IsPortuguese))).ToList();
                AddProperty(this, "zbNetwork",
                    DynamicDefinitions.Selector("Zigbee Network", networkChoices,
                        e => HmZigbee.IsKey(((HmModuleEntity)e)._module.Network) ? ((HmModuleEntity)e)._module.Network : "NONE"));
                var roleChoices = new[] { "COORD", "MEMBER" }.Select(r => new KeyValuePair<string, string>(r, HmZigbee.RoleName(r, S.IsPortuguese))).ToList();
                AddProperty(this, "zbRole",
                    DynamicDefinitions.Selector("Zigbee Role", roleChoices, e => ((HmModuleEntity)e)._module.IsCoordinator ? "COORD" : "MEMBER"));
            }
            return rebuilt;
        }

        private void UpdateEvents()
        {
            // The key is the comma-joined numeric InputType values, so a change of any input's
            // type or count gives a new key and rebuilds the events.
            string key = string.Join(",", _module.Inputs.Select(t => ((int)t).ToString(CultureInfo.InvariantCulture)));
            if (key == _definitionsKey) return;
            // A non-empty previous key means events were announced before, and a definition change
            // must follow.
            bool rebuilt = _definitionsKey.Length > 0;
            _definitionsKey = key;
            using (DefinitionLock.Enter())
            {
                // Every old event is unregistered before the map is cleared, so no stale id
                // survives.
                foreach (string stale in _events.Keys) RemoveEvent(stale);
                _events.Clear();
                for (int i = 0; i < _module.Inputs.Count; i++)
                {
                    int input = i + 1;
                    string n = input.ToString(CultureInfo.InvariantCulture);
                    // Only these three types get events; inputs of any other type get none.
                    switch (_module.Inputs[i])
                    {
                        case InputType.Pulsador:
                            AddInputEvent(EventId(input, InputType.Pulsador, 0), "Input " + n + " Click");
                            AddInputEvent(EventId(input, InputType.Pulsador, 1), "Input " + n + " Hold");
                            break;
                        case InputType.Interruptor:
                        // Debounced switches share the Interruptor ids, matching what EventId
                        // returns for them in ApplyInput.
                        case InputType.InterruptorAntirepique:
                            AddInputEvent(EventId(input, InputType.Interruptor, 0), "Input " + n + " Closed");
                            AddInputEvent(EventId(input, InputType.Interruptor, 1), "Input " + n + " Open");
                            break;
                    }
                }
            }
            // Raised only for a rebuild after events already existed, and only once the entity has
            // started.
            if (rebuilt && Started) RaiseDefinitionChangedEvent();
        }

        private void AddInputEvent(string id, string friendlyName)
        {
            ManuallyRaisedEventInstance instance = DynamicDefinitions.Event(id, friendlyName);
            // Registers the event with the entity and keeps the instance so ApplyInput can raise
            // it.
            AddEvent(this, id, instance);
            _events[id] = instance;
        }

        internal static string EventId(int input, InputType type, int value)
        {
            string n = input.ToString(CultureInfo.InvariantCulture);
            // Example: (3, Pulsador, 1) gives "input3Hold" and (2, Interruptor, 0) gives
            // "input2Closed"; any non-zero value maps to Hold or Open.
            if (type == InputType.Pulsador) return "input" + n + (value == 0 ? "Click" : "Hold");
            return "input" + n + (value == 0 ? "Closed" : "Open");
        }

        /// <summary>
        /// Returns a copy of the ids, so callers can enumerate it while UpdateEvents rebuilds the
        /// map.
        /// </summary>
        internal IEnumerable<string> EventIds { get { return _events.Keys.ToList(); } }
    }
}
