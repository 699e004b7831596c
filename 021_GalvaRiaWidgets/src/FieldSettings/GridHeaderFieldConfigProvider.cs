/*
 * Connects a header scheme held by the shared scheme manager to the field settings window. Reads
 * resolve this board type to the one whose scheme is edited, then split that scheme into fields
 * (id above zero) and structural columns. Save rebuilds the column list as leading structural
 * columns, then the chosen fields in order, then the other structural columns. It stores the list
 * with its frozen count, raises CurrentKeysChanged and publishes a layout event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Model.Events.Grid;
using GalvaRia.ServiceBase.Events;

namespace GalvaRia.Widgets.FieldSettings;

/// <summary>
/// The columns of a quote grid's header scheme, kept by GridHeaderSchemeManager. Columns with an id
/// of zero or below are structural and stay where they are; the others can be chosen and ordered.
/// A save stores the scheme with its frozen column count and tells the open grids of that scheme.
/// </summary>
public sealed class GridHeaderFieldConfigProvider : IGroupedFieldConfigProvider, IEditableFrozenColumnCountProvider
{
    private readonly board_type _boardType;

    public GridHeaderFieldConfigProvider(string title, string headerName, board_type boardType)
    {
        GroupTitle = title;
        HeaderName = headerName;
        _boardType = boardType;
    }

    public string GroupTitle { get; }

    public string HeaderName { get; }

    public string Title => HeaderName;

    internal board_type BoardType => _boardType;

    private static GridHeaderSchemeManager Manager => GridHeaderSchemeManager.Instance;

    /// <summary>
    /// The manager may map this board type to another one; the scheme of that other type is the one
    /// read and edited.
    /// </summary>
    private board_type EditBoardType => Manager.GetEditHeaderBoardType(_boardType);

    /// <summary>
    /// System columns come first, so for a key in both lists Project keeps the system display name.
    /// </summary>
    public IReadOnlyList<(string key, string displayName)> Catalog =>
        Project(Manager.GetSystemItemsDefs(_boardType).Where(IsField)
            .Concat(Manager.GetHeaderDefinitionListByType(EditBoardType).Where(IsField)));

    public IReadOnlyList<string> CurrentKeys =>
        Manager.GetHeaderDefinitionListByType(EditBoardType).Where(IsField).Select(d => d.key).ToList();

    public IReadOnlyList<string> DefaultKeys =>
        Manager.GetSystemItemsDefs(_boardType).Where(IsField).Select(d => d.key).ToList();

    public IReadOnlyList<(string key, string displayName)> FixedTop => Project(Structural(leading: true));

    public IReadOnlyList<(string key, string displayName)> FixedBottom => Project(Structural(leading: false));

    public int FrozenColumnCount
    {
        get
        {
            // The bool result is ignored, so the count is whatever the manager writes to the out
            // value.
            Manager.TryGetBoardFrozonCount(EditBoardType, true, out int count);
            return count;
        }
    }

    public int DefaultFrozenColumnCount
    {
        get
        {
            Manager.TryGetBoardFrozonCount(EditBoardType, false, out int count);
            return count;
        }
    }

    public event Action<IReadOnlyList<string>>? CurrentKeysChanged;

    /// <summary>
    /// Replaces the columns and keeps the stored frozen count.
    /// </summary>
    public void Save(IReadOnlyList<string> keys) => Save(keys, FrozenColumnCount);

    public void Save(IReadOnlyList<string> keys, int frozenColumnCount)
    {
        // Scheme definitions are added before system ones and TryAdd keeps the first, so the
        // scheme's definition of a key wins. Keys compare case-insensitively.
        var definitions = new Dictionary<string, RelatedQuotationDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in Manager.GetHeaderDefinitionListByType(EditBoardType)
                     .Concat(Manager.GetSystemItemsDefs(_boardType)).Where(IsField))
        {
            definitions.TryAdd(definition.key, definition);
        }

        var columns = Structural(leading: true).ToList();
        // Keys without a definition are dropped, and a key already placed is not added again.
        foreach (var key in keys)
        {
            if (definitions.TryGetValue(key, out var definition) && !columns.Contains(definition))
            {
                columns.Add(definition);
            }
        }
        columns.AddRange(Structural(leading: false));

        var editBoardType = EditBoardType;
        // The count is set first: InsertData saves the scheme, and the count reaches the file
        // only with a save.
        Manager.UpdateUserFrozonCount(editBoardType, frozenColumnCount);
        Manager.InsertData(_boardType, columns);
        // Listeners get the keys read back from the stored scheme, not the keys passed in, so
        // dropped keys never reach them.
        CurrentKeysChanged?.Invoke(CurrentKeys);
        GalvaRiaEventBus.Shared.Publish(new GridHeaderLayoutChangedEvent
        {
            SchemeKey = editBoardType.ToString(),
            FrozenColumnCount = frozenColumnCount
        });
    }

    private static bool IsField(RelatedQuotationDefinition definition) => definition.id > 0;

    /// <summary>
    /// Structural columns before the first chosen field (leading) or after it (trailing).
    /// </summary>
    private IEnumerable<RelatedQuotationDefinition> Structural(bool leading)
    {
        // Example: scheme [S0, F1, S2, F3, S4] gives leading [S0] and trailing [S2, S4]. Saving
        // keys [F3, F1] then stores [S0, F3, F1, S2, S4], which moves S2 to the end. A scheme with
        // no fields is all leading.
        var scheme = Manager.GetHeaderDefinitionListByType(EditBoardType);
        int firstField = scheme.FindIndex(IsField);
        if (firstField < 0)
        {
            return leading ? scheme : [];
        }
        return leading
            ? scheme.Take(firstField)
            : scheme.Skip(firstField).Where(definition => !IsField(definition));
    }

    private static IReadOnlyList<(string key, string displayName)> Project(IEnumerable<RelatedQuotationDefinition> definitions)
    {
        // Keeps the first entry for each key, comparing case-insensitively.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(string key, string displayName)>();
        foreach (var definition in definitions)
        {
            if (seen.Add(definition.key))
            {
                result.Add((definition.key, definition.name));
            }
        }
        return result;
    }
}
