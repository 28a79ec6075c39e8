/*
 * Keeps a shade entity in step with a pair of relay outputs, one for opening and one for closing,
 * on a controller module. Moves go out as relay blind commands addressed by slot and pair. Level
 * reports from either output come in through ApplyOutput, which turns the two on/off flags into a
 * direction or a stop and hands it to the base class feedback path. Because relays stay energised,
 * the shade also asks the base class for a delayed stop after reaching either end.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// Shade driven by a pair of relay outputs on a controller module. The state
    /// follows the commands sent and the reported level of both outputs.
    /// </summary>
    internal sealed class HmRelayShadeEntity : HmShadeEntityBase
    {
        /// <summary>
        /// Five seconds past the estimated end of travel, so the motor has time to hit its limit
        /// before the relay is released.
        /// </summary>
        private static readonly TimeSpan FailSafe = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Replaced wholesale by ApplyBlind. The output numbers and travel time are always read
        /// from here, so a reconfigured pair takes effect at once.
        /// </summary>
        private HmRelayBlind _blind;
        private string _moduleName;
        private bool _openOn;
        private bool _closeOn;

        public HmRelayShadeEntity(string controllerId, HmModule module, HmRelayBlind blind, HmPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, module.Slot, "relayshade", platform, resources, dataDir)
        {
            Pair = blind.Pair;
            _blind = blind;
            _moduleName = module.Name;

            // Seeds the flags from the controller's current levels, so the first ApplyOutput is
            // compared against real state rather than against false.
            _openOn = Controller.Level(Slot, blind.OpenOutput) > 0;
            _closeOn = Controller.Level(Slot, blind.CloseOutput) > 0;

            UpdateTexts();
        }

        public int Pair { get; }
        public int OpenOutput { get { return _blind.OpenOutput; } }
        public int CloseOutput { get { return _blind.CloseOutput; } }
        protected override int TravelSeconds { get { return _blind.TravelSeconds; } }

        /// <summary>
        /// Relays keep driving until told otherwise, so a stop is sent a short
        /// while after either end is reached.
        /// </summary>
        protected override TimeSpan? StopAtEndsAfter { get { return FailSafe; } }

        protected override bool SendMove(RfAction action)
        {
            // Returns false when the controller did not accept the command. MoveTo in the base
            // then shows the offline status and resyncs.
            return Controller.RelayBlindCommand(Slot, Pair, action);
        }

        protected override void SaveTravel(int seconds)
        {
            Controller.SetRelayBlindTravel(Slot, Pair, seconds);
        }

        public void ApplyBlind(HmModule module, HmRelayBlind blind)
        {
            _blind = blind;
            _moduleName = module.Name;
            UpdateTexts();
        }

        /// <summary>One relay of the pair changed. One on gives the direction, both off is stopped.</summary>
        public void ApplyOutput(int output, int level)
        {
            bool on = level > 0;
            if (output == _blind.OpenOutput)
            {
                // A repeated report of the same level returns here, so it never restarts the
                // dead-reckoned motion.
                if (_openOn == on) return;
                _openOn = on;
            }
            else if (output == _blind.CloseOutput)
            {
                if (_closeOn == on) return;
                _closeOn = on;
            }
            else
            {
                // Outputs that belong to neither side of this pair are ignored.
                return;
            }

            // With both relays on, none of the branches matches and the believed motion is left as
            // it was.
            if (_openOn && !_closeOn) ExternalMove(Motion.Opening);
            else if (_closeOn && !_openOn) ExternalMove(Motion.Closing);
            else if (!_openOn && !_closeOn) ExternalMove(Motion.Stopped);
        }

        public override void Refresh()
        {
            base.Refresh();
            UpdateTexts();
        }

        private void UpdateTexts()
        {
            // The label combines the module name with the pair label, so renaming the module
            // changes what the tile shows.
            DeviceLabel = _moduleName + " - " + S.RelayBlindLabel(Pair);
            ActionStatus = S.RelayBlindOutputs(_blind.OpenOutput, _blind.CloseOutput);
            Notify("travelSeconds", (double)_blind.TravelSeconds);
            UpdateTile();
        }
    }
}
