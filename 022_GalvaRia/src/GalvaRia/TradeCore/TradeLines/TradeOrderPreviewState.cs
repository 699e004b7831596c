/*
 * Holds the single order preview shown for whichever owner is currently active, and reports which
 * securities' previews changed. An owner must call Activate before its Publish calls are accepted;
 * previews from any other owner are dropped. Switching owner or clearing empties the current
 * preview and reports its security. Changed is raised outside the lock.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Interface.TradeLines;


namespace GalvaRia.TradeCore.TradeLines
{
    public sealed class TradeOrderPreviewState : ITradeOrderPreviewState
    {
        private readonly object _gate = new();
        private TradeOrderPreview? _current;
        private string? _activeOwnerId;

        public event Action<IReadOnlyCollection<string>>? Changed;

        public TradeOrderPreview? Current
        {
            get { lock (_gate) return _current; }
        }

        public void Activate(string ownerId)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
            string? previous = null;
            lock (_gate)
            {
                // Re-activating the owner that is already active keeps its preview and raises
                // nothing.
                if (string.Equals(_activeOwnerId, ownerId, StringComparison.Ordinal)) return;
                _activeOwnerId = ownerId;
                previous = _current?.Security;
                _current = null;
            }
            if (previous is not null) Changed?.Invoke([previous]);
        }

        public void Deactivate(string ownerId)
        {
            // Only the active owner can deactivate; Clear then removes that owner's preview if one
            // is held.
            lock (_gate) { if (!string.Equals(_activeOwnerId, ownerId, StringComparison.Ordinal)) return; _activeOwnerId = null; }
            Clear(ownerId);
        }

        public void Publish(TradeOrderPreview preview)
        {
            ArgumentNullException.ThrowIfNull(preview);
            string[] affected;
            lock (_gate)
            {
                if (!string.Equals(_activeOwnerId, preview.OwnerId, StringComparison.Ordinal)) return;
                affected = BuildAffected(_current?.Security, preview.Security);
                _current = preview;
            }
            Changed?.Invoke(affected);
        }

        public void Clear(string ownerId)
        {
            string? security = null;
            lock (_gate)
            {
                // Returns without notifying when there is no preview or when it belongs to a
                // different owner.
                if (_current?.OwnerId != ownerId) return;
                security = _current.Security;
                _current = null;
            }
            Changed?.Invoke([security!]);
        }

        /// <summary>
        /// Going from A to B gives [A, B]; going from A to A, or from none to B, gives only the new
        /// security.
        /// </summary>
        private static string[] BuildAffected(string? previous, string? current)
            => string.IsNullOrEmpty(previous) || string.Equals(previous, current, StringComparison.Ordinal)
                ? new[] { current! } : new[] { previous, current! };
    }
}
