/*
 * Turns raw wheel and touchpad deltas into movement along one axis only, so a single gesture
 * scrolls horizontally or vertically but never both. Call Filter once per input event with its
 * timestamp in milliseconds, and call Reset to drop the session explicitly. State carries across
 * calls, so each instance should serve one input source.
 */
using System;
using Avalonia;

namespace GalvaRia.Widgets.Chart
{
    // Keep a short physical session: a pause or a timestamp going backwards
    // starts a new session, and the session's axis is decided from the
    // accumulated movement before any delta is passed on.
    internal sealed class CandleWheelGestureSession
    {
        /// <summary>
        /// Only a gap strictly greater than 180 ms starts a new session; a gap of exactly 180
        /// continues it.
        /// </summary>
        private const ulong SessionGapMilliseconds = 180UL;
        /// <summary>
        /// Compared against summed absolute movement. Example: three events of (0.03, 0.01) give
        /// evidence (0.09, 0.03) only on the third event, which picks Horizontal and returns (0.09,
        /// 0).
        /// </summary>
        private const double DirectionThreshold = 0.08d;

        private enum WheelAxis
        {
            Undecided,
            Horizontal,
            Vertical
        }

        private ulong _lastTimestamp;
        private bool _hasInput;
        private WheelAxis _axis;
        private Vector _pending;
        private Vector _directionEvidence;

        public Vector Filter(Vector delta, ulong timestamp)
        {
            // Zero and non-finite deltas are dropped before the timestamp is recorded, so they
            // neither extend nor restart a session.
            if (!double.IsFinite(delta.X) || !double.IsFinite(delta.Y) || delta == default)
            {
                return default;
            }

            // The backwards check comes first, so the unsigned subtraction only runs when it
            // cannot wrap around.
            if (_hasInput && (timestamp < _lastTimestamp || timestamp - _lastTimestamp > SessionGapMilliseconds))
            {
                Reset();
            }

            _hasInput = true;
            _lastTimestamp = timestamp;

            if (_axis == WheelAxis.Undecided)
            {
                _pending += delta;
                _directionEvidence += new Vector(Math.Abs(delta.X), Math.Abs(delta.Y));
                if (Math.Max(_directionEvidence.X, _directionEvidence.Y) < DirectionThreshold)
                {
                    return default;
                }

                // When both axes have equal evidence, the session becomes Vertical.
                _axis = _directionEvidence.X > _directionEvidence.Y
                    ? WheelAxis.Horizontal
                    : WheelAxis.Vertical;
                // Deltas withheld while the axis was undecided are released together, so no
                // movement is lost.
                delta = _pending;
                _pending = default;
            }

            // After the axis is chosen, the other component of every later delta in the session is
            // zeroed.
            return _axis == WheelAxis.Horizontal
                ? new Vector(delta.X, 0)
                : new Vector(0, delta.Y);
        }

        public void Reset()
        {
            _hasInput = false;
            _axis = WheelAxis.Undecided;
            _pending = default;
            _directionEvidence = default;
        }
    }
}
