/*
 * Reads and replaces the default board's grid column layout on the UI thread through the shared
 * header scheme manager. ReadAsync captures three things: the visible fields with a positive id, a
 * catalog of system fields, and the number of structural entries with a non-positive id. SaveAsync
 * works like a compare-and-swap. It reads the layout again and writes the new field list only if
 * the layout still matches the caller's snapshot, then publishes a layout-changed event with the
 * frozen column count. Both calls do nothing when isCurrent reports false.
 */
using Avalonia.Threading;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Model.Events.Grid;
using GalvaRia.ServiceBase.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh
{
    internal sealed class DshQuoteHeaderSource : IDshQuoteHeaderSource
    {
        private const board_type Board = board_type.default_type;
        public async Task<DshHeaderSnapshot?> ReadAsync(
            Func<bool> isCurrent, CancellationToken token)
        {
            // isCurrent and the manager are both consulted inside the UI-thread dispatch; the
            // result is null when the caller is stale or the layout lacks fields or a catalog.
            return await Dispatcher.UIThread.InvokeAsync(() =>
                isCurrent() ? Read(GridHeaderSchemeManager.Instance) : null,
                DispatcherPriority.Normal, token);
        }

        public async Task<bool> SaveAsync(
            DshHeaderSnapshot expected, IReadOnlyList<int> fieldIds,
            Func<bool> isCurrent, CancellationToken token)
        {
            return await Dispatcher.UIThread.InvokeAsync(() =>
            {
            token.ThrowIfCancellationRequested();
            if (!isCurrent()) return false;
            var manager = GridHeaderSchemeManager.Instance;
            var current = Read(manager);
            // Any change since the snapshot, in fields, catalog or structural count, makes the
            // save return false instead of overwriting the newer layout.
            if (current == null || !current.Fields.SequenceEqual(expected.Fields)
                || !current.Catalog.SequenceEqual(expected.Catalog)
                || current.StructuralCount != expected.StructuralCount) return false;
            var structural = manager.GetHeaderDefinitionListByType(Board);
            // Id lookup over the structural and system definitions; when an id appears in both,
            // the structural one wins because it comes first.
            var definitions = structural.Where(field => field.id > 0)
                .Concat(manager.GetSystemItemsDefs(Board).Where(field => field.id > 0))
                .GroupBy(field => field.id).ToDictionary(
                    fields => fields.Key, fields => fields.First());
            // Rejects an empty list, repeated ids, and ids with no definition.
            if (fieldIds.Count == 0 || fieldIds.Distinct().Count() != fieldIds.Count
                || fieldIds.Any(id => !definitions.ContainsKey(id))) return false;
            var fields = fieldIds.Select(id => definitions[id]).ToList();
            // Structural entries with a non-positive id go back to their original index, clamped
            // to the current list end. With two picked fields and a structural entry at index 5,
            // that entry lands at index 2.
            for (var index = 0; index < structural.Count; index++)
                if (structural[index].id <= 0)
                    fields.Insert(Math.Min(index, fields.Count), structural[index]);
            // A layout with one entry or none is refused.
            if (fields.Count <= 1) return false;
            manager.InsertData(Board, fields);
            // The frozen count is read after InsertData, so the published event describes the
            // layout just written.
            manager.TryGetBoardFrozonCount(Board, true, out var frozen);
            GalvaRiaEventBus.Shared.Publish(new GridHeaderLayoutChangedEvent
            {
                SchemeKey = Board.ToString(), FrozenColumnCount = frozen
            });
                return true;
            }, DispatcherPriority.Normal, token);
        }

        private static DshHeaderSnapshot? Read(GridHeaderSchemeManager manager)
        {
            var structural = manager.GetHeaderDefinitionListByType(Board);
            var fields = Project(structural);
            // The catalog keeps only ids that occur exactly once; every copy of a repeated id is
            // dropped.
            var catalog = Project(manager.GetSystemItemsDefs(Board))
                .GroupBy(field => field.Id)
                .Where(fields => fields.Count() == 1).Select(fields => fields.Single())
                .ToArray();
            // Null when either list is empty, which SaveAsync treats as a mismatch.
            return fields.Length == 0 || catalog.Length == 0 ? null
                : new DshHeaderSnapshot(fields, catalog,
                    structural.Count(field => field.id <= 0));
        }

        /// <summary>
        /// Keeps only positive-id definitions and copies id, key, name and width into header
        /// fields.
        /// </summary>
        private static DshHeaderField[] Project(
            IEnumerable<RelatedQuotationDefinition> fields) => fields
            .Where(field => field.id > 0).Select(field => new DshHeaderField(
                field.id, field.key, field.name, field.width)).ToArray();
    }
}
