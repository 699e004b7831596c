/*
 * Keeps a one-to-one mapping between two key types by holding two dictionaries, one for each
 * direction, which every mutating method updates together. Add evicts any existing pair that
 * shares either value, the removal methods delete both halves of a pair, and lookups read
 * whichever dictionary is keyed by the side the caller knows.
 */
using System.Collections.Generic;

namespace GalvaRia.Util
{
    public sealed class BidirectionalMap<TForward, TReverse>
    {
        /// <summary>
        /// Mirrors _reverse: for every forward→reverse entry here there is a reverse→forward entry
        /// there, which is why Count can read this dictionary alone.
        /// </summary>
        private readonly Dictionary<TForward, TReverse> _forward;
        private readonly Dictionary<TReverse, TForward> _reverse;

        public BidirectionalMap()
            : this(null, null)
        {
        }

        public BidirectionalMap(
            IEqualityComparer<TForward>? forwardComparer,
            IEqualityComparer<TReverse>? reverseComparer)
        {
            // A null comparer makes the dictionary use the default equality comparer for its key
            // type.
            _forward = new Dictionary<TForward, TReverse>(forwardComparer);
            _reverse = new Dictionary<TReverse, TForward>(reverseComparer);
        }

        public int Count => _forward.Count;

        public void Add(TForward forward, TReverse reverse)
        {
            // Example: with (a,1) and (b,2) stored, Add(a,2) first drops 1 from the reverse side,
            // then drops b from the forward side, leaving only a↔2 and a Count of 1; skipping
            // either eviction would leave a stale half-pair behind.
            if (_forward.TryGetValue(forward, out TReverse? oldReverse))
            {
                _reverse.Remove(oldReverse);
            }

            if (_reverse.TryGetValue(reverse, out TForward? oldForward))
            {
                _forward.Remove(oldForward);
            }

            _forward[forward] = reverse;
            _reverse[reverse] = forward;
        }

        public bool RemoveByForward(TForward forward)
        {
            if (!_forward.TryGetValue(forward, out TReverse? reverse))
            {
                return false;
            }

            _forward.Remove(forward);
            _reverse.Remove(reverse);
            return true;
        }

        public bool RemoveByReverse(TReverse reverse)
        {
            if (!_reverse.TryGetValue(reverse, out TForward? forward))
            {
                return false;
            }

            _reverse.Remove(reverse);
            _forward.Remove(forward);
            return true;
        }

        public bool TryGetByForward(TForward forward, out TReverse reverse)
        {
            return _forward.TryGetValue(forward, out reverse);
        }

        public bool TryGetByReverse(TReverse reverse, out TForward forward)
        {
            return _reverse.TryGetValue(reverse, out forward);
        }

        public bool ContainsForward(TForward forward)
        {
            return _forward.ContainsKey(forward);
        }

        public bool ContainsReverse(TReverse reverse)
        {
            return _reverse.ContainsKey(reverse);
        }

        public void Clear()
        {
            _forward.Clear();
            _reverse.Clear();
        }
    }
}
