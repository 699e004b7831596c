/*
 * Keeps, per security, the set of quote field IDs already recorded, and answers whether a
 * requested set of securities and fields is wholly contained in it. Record merges field IDs into
 * each valid security's set, Covers checks every valid requested field against every requested
 * security, and Reset forgets everything. Null or bad fields are dropped on both sides before any
 * comparison, and every read and write of the dictionary happens while holding the same lock
 * object.
 */
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 活动滚动快照覆盖账本：记录每个证券已请求过的字段
    /// </summary>
    internal sealed class ActiveScrollSnapshotCoverage
    {
        /// <summary>
        /// Lock shared by Covers, Record and Reset; the per-security sets are only touched while it
        /// is held.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Keyed by Security's own equality; each value set only grows through UnionWith until
        /// Reset clears the whole map.
        /// </summary>
        private readonly Dictionary<Security, HashSet<uint>> _fieldIdsBySecurity = new Dictionary<Security, HashSet<uint>>();

        /// <summary>
        /// Returns true only if every security in the list has an entry holding every valid
        /// requested field. Null or empty lists, lists with only bad fields, and any null, bad or
        /// unknown security all give false. Example: after Record([A], [1, 2]), Covers([A], [2, 1])
        /// is true but Covers([A], [1, 3]) is false.
        /// </summary>
        internal bool Covers(IReadOnlyList<Security> securities, IReadOnlyList<QuoteField> fields)
        {
            if (securities == null || securities.Count == 0 || fields == null || fields.Count == 0)
            {
                return false;
            }

            // Requested fields become a set of IDs, so repeats and order in the list do not
            // matter.
            HashSet<uint> fieldIds = fields
                .Where(field => field != null && !field.IsBad)
                .Select(field => field.FieldID)
                .ToHashSet();
            if (fieldIds.Count == 0)
            {
                return false;
            }

            lock (_gate)
            {
                foreach (Security security in securities)
                {
                    if (Security.IsNullOrBad(security) || !_fieldIdsBySecurity.TryGetValue(security, out HashSet<uint> recorded))
                    {
                        return false;
                    }

                    foreach (uint fieldId in fieldIds)
                    {
                        if (!recorded.Contains(fieldId))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds the valid field IDs to each valid security's set, creating the set the first time a
        /// security is seen. Null lists, lists with no valid fields and bad securities are ignored
        /// without error.
        /// </summary>
        internal void Record(IReadOnlyList<Security> securities, IReadOnlyList<QuoteField> fields)
        {
            if (securities == null || fields == null)
            {
                return;
            }

            HashSet<uint> fieldIds = fields
                .Where(field => field != null && !field.IsBad)
                .Select(field => field.FieldID)
                .ToHashSet();
            if (fieldIds.Count == 0)
            {
                return;
            }

            lock (_gate)
            {
                foreach (Security security in securities)
                {
                    if (Security.IsNullOrBad(security))
                    {
                        continue;
                    }

                    if (!_fieldIdsBySecurity.TryGetValue(security, out HashSet<uint> recorded))
                    {
                        recorded = new HashSet<uint>();
                        _fieldIdsBySecurity.Add(security, recorded);
                    }

                    recorded.UnionWith(fieldIds);
                }
            }
        }

        internal void Reset()
        {
            lock (_gate)
            {
                _fieldIdsBySecurity.Clear();
            }
        }
    }
}
