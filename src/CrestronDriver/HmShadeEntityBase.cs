/*
 * Estimates a shade's position by dead reckoning and publishes it, along with the open flag, tile
 * icon and status. Commands (open, close, set position, toggle, stop) go through MoveTo or
 * StopShade, which call the subclass's SendMove and then start or end a timed motion. Device
 * feedback enters through ExternalMove. Three timers drive the rest: one debounces position
 * requests, one ticks the motion until the target is reached, and one sends a delayed stop at the
 * ends. Motion fields are shared between command threads and timer callbacks under _motionLock.
 */
using System;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using EvvoNia.HomeManager.Core;

namespace EvvoNia.HomeManager.CrestronDriver
{
    /// <summary>
    /// Behaviour shared by every shade: position, pacing, the dead-reckoned motion
    /// and the safety confirmation. Nothing here knows how the shade is driven - the
    /// two subclasses only know how to send a move and store a travel time.
    /// </summary>
    internal abstract class HmShadeEntityBase : HmChildEntity
    {
        protected enum Motion { Stopped, Opening, Closing }

        /// <summary>
        /// Slider drags arrive as bursts of SetPosition calls. Only the last value within 400 ms
        /// becomes a move.
        /// </summary>
        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(400);
        /// <summary>
        /// The interval at which the tile and motion estimate are re-evaluated while a move is in
        /// progress.
        /// </summary>
        private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// How long a first request to a confirm-guarded command stays armed for its repeat.
        /// </summary>
        private static readonly TimeSpan ConfirmWindow = TimeSpan.FromSeconds(10);
        /// <summary>How long a local command is believed over any feedback.</summary>
        private static readonly TimeSpan FeedbackHold = TimeSpan.FromSeconds(3);

        private readonly object _motionLock = new object();
        private readonly Timer _positionTimer;
        private readonly Timer _motionTimer;
        private readonly Timer _endStopTimer;

        // Where the shade is and where we believe it is heading.
        private double _position;
        private double? _pendingPosition;
        /// <summary>
        /// Stays false until the first motion starts. While it is false, moves assume the shade
        /// starts at the end opposite to the target, and the tile shows a neutral icon and status.
        /// </summary>
        private bool _known;
        private bool _isOpen;
        private Motion _motion;
        private double _motionStartPosition;
        private DateTime _motionStart;
        private double _motionTarget;
        /// <summary>
        /// Stamped before every sent move or stop, including automatic stops. The feedback echoing
        /// that command is therefore ignored for FeedbackHold.
        /// </summary>
        private DateTime _lastCommandAt = DateTime.MinValue;
        private string _tileIcon = "icShadesSemiOpen";
        private string _actionStatus = string.Empty;

        private string _pendingConfirm;
        private DateTime _pendingConfirmAt;

        protected HmShadeEntityBase(string controllerId, int slot, string uiFolder, HmPlatformDriver platform,
            DriverImplementationResources resources, string dataDir)
            : base(controllerId, slot, uiFolder, platform, resources, dataDir)
        {
            // All three timers are created disarmed and are armed only through Change.
            _positionTimer = new Timer(delegate(object s) { FlushPosition(); }, null, Timeout.Infinite, Timeout.Infinite);
            _motionTimer = new Timer(delegate(object s) { OnMotionTick(); }, null, Timeout.Infinite, Timeout.Infinite);
            _endStopTimer = new Timer(delegate(object s) { OnEndStop(); }, null, Timeout.Infinite, Timeout.Infinite);

            AddProperty(this, "position", DynamicDefinitions.Number("Position", 0, 100, 5, "%", delegate(object e)
            {
                return ((HmShadeEntityBase)e)._position;
            }));
            AddProperty(this, "travelSeconds", DynamicDefinitions.Number("Travel Time", 5, 300, 1, "s", delegate(object e)
            {
                return ((HmShadeEntityBase)e).TravelSeconds;
            }));
        }

        /// <summary>Open percentage, 0 closed - 100 open.</summary>
        public double Position { get { return _position; } }

        protected abstract int TravelSeconds { get; }

        /// <summary>
        /// Delay after reaching either end before a stop is sent; null when no
        /// stop is needed there.
        /// </summary>
        protected virtual TimeSpan? StopAtEndsAfter { get { return null; } }

        protected abstract bool SendMove(RfAction action);
        protected abstract void SaveTravel(int seconds);

        [EntityProperty(Id = "isOpen", FriendlyName = "Open", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOpen
        {
            get { return _isOpen; }
            private set { Set("isOpen", value, ref _isOpen); }
        }

        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon
        {
            get { return _tileIcon; }
            private set { Set("tileIcon", value, ref _tileIcon); }
        }

        [EntityProperty(Id = "actionStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string ActionStatus
        {
            get { return _actionStatus; }
            protected set { Set("actionStatus", value, ref _actionStatus); }
        }

        [EntityCommand(Id = "setIsOpen", FriendlyName = "Set Open")]
        public void SetIsOpen([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        {
            if (value) Open(); else Close();
        }

        [EntityCommand(Id = "setPosition", FriendlyName = "Set Position")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetPosition([EntityParameter(Id = "value", Type = DriverEntityValueType.Decimal)] double value)
        {
            // When commands are blocked, the current values are re-sent, so the UI slider returns
            // to the real position.
            if (Blocked())
            {
                Resync();
                return;
            }
            // The value is rounded and clamped: for example, 37.6 becomes 38, and 120 becomes 100.
            _pendingPosition = Math.Max(0, Math.Min(100, Math.Round(value)));
            // Each call pushes the deadline back. FlushPosition runs 400 ms after the last call.
            _positionTimer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }

        [EntityCommand(Id = "open", FriendlyName = "Open")]
        [EntityCommandMetadata(Programmable = true)]
        public void Open()
        {
            MoveTo(100);
        }

        [EntityCommand(Id = "close", FriendlyName = "Close")]
        [EntityCommandMetadata(Programmable = true)]
        public void Close()
        {
            MoveTo(0);
        }

        [EntityCommand(Id = "stop", FriendlyName = "Stop")]
        [EntityCommandMetadata(Programmable = true)]
        public void StopShade()
        {
            // Drops any debounced position first, so a pending slider value cannot restart the
            // shade after the stop.
            CancelPending();
            if (Blocked()) return;
            _lastCommandAt = DateTime.UtcNow;
            SendMove(RfAction.Stop);
            EndMotion();
        }

        [EntityCommand(Id = "toggle", FriendlyName = "Toggle")]
        [EntityCommandMetadata(Programmable = true)]
        public void Toggle()
        {
            Motion motion;
            // The lock is held only to read the motion, because StopShade, Close and Open take it
            // again themselves.
            lock (_motionLock) { motion = _motion; }
            if (motion != Motion.Stopped)
            {
                StopShade();
                return;
            }
            // A shade that is stopped, with known position above 0, closes. Anything else,
            // including an unknown position, opens.
            if (_known && _position > 0) Close(); else Open();
        }

        [EntityCommand(Id = "setTravelSeconds", FriendlyName = "Set Travel Time")]
        public void SetTravelSeconds([EntityParameter(Id = "value", Type = DriverEntityValueType.Decimal)] double value)
        {
            SaveTravel((int)Math.Round(value));
        }

        /// <summary>
        /// Feedback path. Ignored right after a local command, so a single report
        /// cannot undo a command that was just sent.
        /// </summary>
        protected void ExternalMove(Motion motion)
        {
            // Any report within 3 s of a local command is dropped, even a stop report.
            if (DateTime.UtcNow - _lastCommandAt < FeedbackHold) return;
            if (motion == Motion.Stopped)
            {
                EndMotion();
                return;
            }
            double from = CurrentPosition();
            // With no known position, the motion is assumed to start from the far end: opening
            // starts at 0 and closing at 100. The dead-reckoned target is always the end in that
            // direction.
            if (!_known) from = motion == Motion.Opening ? 0 : 100;
            StartMotion(motion, from, motion == Motion.Opening ? 100 : 0);
        }

        /// <summary>
        /// Commands that cannot be undone only go through when the request is a
        /// repeat of the previous one within the window.
        /// </summary>
        protected bool Confirm(string action)
        {
            DateTime now = DateTime.UtcNow;
            // Only the same action name counts as a repeat. A different action re-arms the
            // confirmation with the new name.
            if (_pendingConfirm == action && now - _pendingConfirmAt <= ConfirmWindow)
            {
                // Cleared on success, so a third request starts over and needs confirming again.
                _pendingConfirm = null;
                return true;
            }
            _pendingConfirm = action;
            _pendingConfirmAt = now;
            ActionStatus = S.ConfirmAgain;
            return false;
        }

        protected override void ShowBlocked()
        {
            ActionStatus = S.CommandsBlocked;
        }

        public override void Refresh()
        {
            base.Refresh();
            Notify("position", _position);
            Notify("isOpen", _isOpen);
            Notify("travelSeconds", (double)TravelSeconds);
            UpdateTile();
        }

        public override void Stop()
        {
            // Timers are disarmed and motion is cleared before the base stops, so no tick or end
            // stop fires a command afterwards.
            CancelPending();
            lock (_motionLock) { _motion = Motion.Stopped; }
            _motionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _endStopTimer.Change(Timeout.Infinite, Timeout.Infinite);
            base.Stop();
        }

        private void FlushPosition()
        {
            double? value = _pendingPosition;
            // Null when a command such as Stop or another move has already cancelled the pending
            // value.
            if (value == null) return;
            _pendingPosition = null;
            MoveTo(value.Value);
        }

        private void MoveTo(double target)
        {
            CancelPending();
            if (Blocked())
            {
                Resync();
                return;
            }

            // This is the estimated position now, which may be mid-motion, so a new command
            // reverses or extends from where the shade is believed to be.
            double from = CurrentPosition();
            RfAction action;
            if (target >= 100)
            {
                action = RfAction.Open;
                if (!_known) from = 0;
            }
            else if (target <= 0)
            {
                action = RfAction.Close;
                if (!_known) from = 100;
            }
            else
            {
                // With an unknown position, a target of 70 assumes a start at 0 and opens. A
                // target of 30 assumes a start at 100 and closes.
                if (!_known) from = target > 50 ? 0 : 100;
                // A target within 1% of the estimate sends nothing. The UI is just resynced.
                if (Math.Abs(target - from) < 1)
                {
                    Resync();
                    return;
                }
                action = target > from ? RfAction.Open : RfAction.Close;
            }

            _lastCommandAt = DateTime.UtcNow;
            // If the send fails, no motion starts and the UI is re-sent the old position.
            if (!SendMove(action))
            {
                ActionStatus = S.NeedsOnline;
                Resync();
                return;
            }
            StartMotion(action == RfAction.Open ? Motion.Opening : Motion.Closing, from, target);
        }

        private void StartMotion(Motion motion, double from, double target)
        {
            // Cancels a pending end stop, so a stop queued after an earlier move cannot halt this
            // new one.
            _endStopTimer.Change(Timeout.Infinite, Timeout.Infinite);
            lock (_motionLock)
            {
                _motion = motion;
                _motionStart = DateTime.UtcNow;
                _motionStartPosition = from;
                _motionTarget = target;
                // Any started motion makes the position known from then on.
                _known = true;
            }
            _motionTimer.Change(Tick, Tick);
            UpdateTile();
        }

        private void OnMotionTick()
        {
            bool finished;
            double target;
            bool needsStop;
            lock (_motionLock)
            {
                if (_motion == Motion.Stopped)
                {
                    _motionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }
                target = _motionTarget;
                double current = PositionAt(DateTime.UtcNow);
                // Completion is checked against the direction. An opening move finishes once the
                // estimate reaches or passes the target.
                finished = _motion == Motion.Opening ? current >= target : current <= target;
                // A stop is sent only for intermediate targets. At 0 or 100 the motor is left to
                // run into its own limit.
                needsStop = finished && target > 0 && target < 100;
                if (finished)
                {
                    _motion = Motion.Stopped;
                    _motionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            if (!finished)
            {
                UpdateTile();
                return;
            }

            if (needsStop)
            {
                _lastCommandAt = DateTime.UtcNow;
                SendMove(RfAction.Stop);
            }
            else if (StopAtEndsAfter != null)
            {
                // For shades whose drive needs an explicit stop at the ends, this schedules
                // OnEndStop after the subclass's delay.
                _endStopTimer.Change(StopAtEndsAfter.Value, Timeout.InfiniteTimeSpan);
            }
            // The exact target is published, not the tick estimate, so a 60% request ends at
            // exactly 60.
            _position = target;
            Notify("position", target);
            IsOpen = target > 0;
            UpdateTile();
        }

        private void OnEndStop()
        {
            lock (_motionLock)
            {
                // If a new motion has started before the delay ran out, the end stop is skipped.
                if (_motion != Motion.Stopped) return;
            }
            _lastCommandAt = DateTime.UtcNow;
            SendMove(RfAction.Stop);
        }

        private void EndMotion()
        {
            _endStopTimer.Change(Timeout.Infinite, Timeout.Infinite);
            double position;
            lock (_motionLock)
            {
                if (_motion == Motion.Stopped)
                {
                    UpdateTile();
                    return;
                }
                // The stopped estimate is rounded. For example, a shade stopped 7.3 s into a 20 s
                // open from 40 publishes 77 (40 + 36.5 = 76.5, rounded to even).
                position = Math.Round(PositionAt(DateTime.UtcNow));
                _motion = Motion.Stopped;
            }
            _motionTimer.Change(Timeout.Infinite, Timeout.Infinite);
            PublishPosition(position);
        }

        private double PositionAt(DateTime time)
        {
            // A travel time of at least 1 s keeps the division finite. With 20 s travel, 5 s
            // elapsed adds or subtracts 25%.
            double travel = Math.Max(1, TravelSeconds);
            double percent = (time - _motionStart).TotalSeconds / travel * 100.0;
            double result = _motion == Motion.Opening ? _motionStartPosition + percent : _motionStartPosition - percent;
            // The result is clamped, so the estimate never leaves the 0 to 100 range however long
            // the motion runs.
            return Math.Max(0, Math.Min(100, result));
        }

        private double CurrentPosition()
        {
            lock (_motionLock)
            {
                return _motion == Motion.Stopped ? _position : PositionAt(DateTime.UtcNow);
            }
        }

        private void PublishPosition(double position)
        {
            // A position notification goes out only when the value changed. The open flag and tile
            // are always refreshed.
            if (!_position.Equals(position))
            {
                _position = position;
                Notify("position", position);
            }
            IsOpen = position > 0;
            UpdateTile();
        }

        protected void Resync()
        {
            Notify("position", _position);
            Notify("isOpen", _isOpen);
            UpdateTile();
        }

        protected void UpdateTile()
        {
            Motion motion;
            lock (_motionLock) { motion = _motion; }

            // While moving, the icon shows the direction. When stopped, it shows the open or
            // closed icon only at a known end and semi-open otherwise.
            if (motion == Motion.Opening || (motion == Motion.Stopped && _known && _position >= 100)) TileIcon = "icShadesOpen";
            else if (motion == Motion.Closing || (motion == Motion.Stopped && _known && _position <= 0)) TileIcon = "icShadesClosed";
            else TileIcon = "icShadesSemiOpen";

            if (motion == Motion.Opening) TileStatus = S.ShadeOpening;
            else if (motion == Motion.Closing) TileStatus = S.ShadeClosing;
            else if (!_known) TileStatus = S.ShadeStopped;
            else if (_position >= 100) TileStatus = S.ShadeOpen;
            else if (_position <= 0) TileStatus = S.ShadeClosed;
            else TileStatus = S.ShadeOpenPercent(_position);
        }

        private void CancelPending()
        {
            _pendingPosition = null;
            _positionTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public override void Dispose()
        {
            // The timers are disposed before the base, so no callback is left armed on a disposed
            // entity.
            _positionTimer.Dispose();
            _motionTimer.Dispose();
            _endStopTimer.Dispose();
            base.Dispose();
        }
    }
}
