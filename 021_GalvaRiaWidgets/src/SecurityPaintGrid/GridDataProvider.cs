/*
 * Holds the state that a painted security grid reads: cell models keyed by security and field id,
 * the displayed row order, column layout, sort, selection, scroll and row-reorder settings. Rows
 * are found through one of two sources. By default a security is looked up in AllDisplayedData,
 * and its row index comes from a map that is rebuilt whenever the displayed order is replaced.
 * Once RowDataByIndex is set, rows are found by index and the security map is not used. A
 * per-security cache of code and name text serves previews, filled from displayed cells when
 * possible and from CodeDBManager otherwise.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.SecurityPaintGrid;

public class GridDataProvider : IPaintGridOuterDataProvider, IPaintGridDataGettable
{
    /// <summary>
    /// Code and name text shown for a security in a preview. A default value has null strings.
    /// </summary>
    public readonly struct PreviewIdentity
    {
        public string CodeText { get; init; }
        public string NameText { get; init; }
    }

    public Dictionary<int, CellDataModel> DisplayedColumnOrder { get; set; } = new();
    public List<QuoteField> HeaderOrderedColumns { get; set; } = new();
    public Dictionary<QuoteField, RelatedQuotationDefinition> ColumnDefinitions { get; set; } = new();
    public Dictionary<uint, bool> ColumnBelongFixed { get; set; } = new();
    public bool HeaderSortRestoreEnabled { get; set; }
    /// <summary>
    /// Each security maps to its row, and each row maps a field id to the cell for that column.
    /// </summary>
    public ConcurrentDictionary<Security, ConcurrentDictionary<uint, CellDataModel>> AllDisplayedData { get; } = new();
    public HashSet<uint> HiddenColumns { get; set; } = new();

    /// <summary>
    /// Maps a security to its position in _displayedDataOrder. Only RebuildDisplayedRowIndexMap
    /// fills it, and the clearing methods empty it.
    /// </summary>
    private readonly Dictionary<Security, int> _displayedRowIndexMap = new();
    private readonly Dictionary<Security, PreviewIdentity> _previewIdentityCache = new();

    private List<Security> _displayedDataOrder = new();
    public List<Security> DisplayedDataOrder
    {
        get => _displayedDataOrder;
        // Assigning goes through SetDisplayedDataOrder so the row index map is rebuilt with the
        // new order.
        set => SetDisplayedDataOrder(value);
    }

    /// <summary>
    /// When not null, this index-ordered row list takes over lookup in TryGetRowData and makes
    /// TryGetDisplayedRowIndex return false.
    /// </summary>
    public IReadOnlyList<ConcurrentDictionary<uint, CellDataModel>>? RowDataByIndex { get; set; } = null;

    public List<QuoteField> LocalSortFields { get; } = new();
    public List<QuoteField> CanSortFileds { get; set; } = new();
    public QuoteField SortField { get; set; } = QuoteFields.full_code;
    public SortOrder SortOrderType { get; set; }
    public QuoteField DefaultSortField { get; set; } = QuoteFields.full_code;
    public SortOrder DefaultSortOrderType { get; set; }

    public int TotalCount { get; set; } = 0;

    public bool GridHeaderIsHide { get; set; }

    public bool ColumnDraggable { get; set; } = true;
    public bool ColumnSortable { get; set; } = true;
    public bool ColumnWidthChangeable { get; set; } = true;
    public bool RowReorderEnabled { get; set; }
    public int OrderBegin { get; set; }
    public int StepCount { get; set; }
    public int RowReorderInsertIndex { get; set; } = -1;
    public int RowReorderSourceIndex { get; set; } = -1;
    public double RowReorderGhostTop { get; set; } = -1;
    public int RowCount { get; set; } = 1;
    public int FrozenColumnCount { get; set; } = 5;

    public double HorizontalOffset { get; set; }
    public bool IsScrollPreviewMode { get; set; }
    public Dictionary<QuoteField, Rect> HeadersDrawArea { get; set; } = new();

    public int MouseEnterRowIndex { get; set; } = -1;
    public List<Security> SelectedSecurities { get; set; } = new();
    public HashSet<int> SelectedRowIndexes { get; set; } = new();
    public HashSet<int> ReferenceRowIndexes { get; } = new();

    /// <summary>
    /// Row height that the grid keeps whatever its height; null (or a non-positive value) lets the
    /// rows share the height.
    /// </summary>
    public double? FixedRowHeight { get; set; }

    private double _rowHeight = 28;
    public double RowHeight
    {
        get => _rowHeight;
        set
        {
            _rowHeight = value;
            // The shared GridVisualHelper instance also receives the value, so its ActualRowHeight
            // reflects the last row height set on any provider.
            GridVisualHelper.Instance.ActualRowHeight = value;
        }
    }

    private int _gridHeaderHeight = 23;
    /// <summary>
    /// A hidden header takes no height, whatever height was set.
    /// </summary>
    public int HeaderHeight => GridHeaderIsHide ? 0 : _gridHeaderHeight;

    /// <summary>
    /// Walks every row and collects the cells for the requested field ids, each mapped back to its
    /// security. Fields a row lacks are skipped. For two rows and three fields, up to six entries
    /// are returned.
    /// </summary>
    public Dictionary<IPaintGridCellModel, Security> GetCellModels(List<QuoteField> fieldList)
    {
        var models = new Dictionary<IPaintGridCellModel, Security>();
        foreach (var rowDict in AllDisplayedData)
        {
            var row = rowDict.Value;
            foreach (var field in fieldList)
            {
                if (row.TryGetValue(field.FieldID, out var model))
                {
                    models[model] = rowDict.Key;
                }
            }
        }
        return models;
    }

    public void SetDisplayedDataOrder(List<Security>? displayedDataOrder)
    {
        // The caller's list itself becomes the stored order, so later Clear and Add calls in
        // SetDisplayedDataOrderFrom act on that same list. A null argument becomes an empty list.
        _displayedDataOrder = displayedDataOrder ?? new List<Security>();
        RebuildDisplayedRowIndexMap();
    }

    public bool SetDisplayedDataOrderFrom(
        IReadOnlyList<Security>? source,
        int startIndex,
        int count)
    {
        // An invalid source or range empties the displayed order and the index map rather than
        // leaving the old rows in place.
        if (source == null || startIndex < 0 || count <= 0 || startIndex >= source.Count)
        {
            ClearDisplayedDataOrder();
            return false;
        }

        // The copy is clipped to what the source holds. For example, a source of 10, start 8 and
        // count 5 copies indices 8 and 9.
        var copyCount = Math.Min(count, source.Count - startIndex);
        if (copyCount <= 0)
        {
            ClearDisplayedDataOrder();
            return false;
        }

        // The stored list is cleared before copying. When the source is that same list, it is
        // snapshotted first; otherwise the copy would read from an empty list.
        if (ReferenceEquals(source, _displayedDataOrder))
        {
            source = source.ToList();
        }

        _displayedDataOrder.Clear();
        for (int i = 0; i < copyCount; i++)
        {
            var sourceIndex = startIndex + i;
            // Extra bound check on each index, stopping the copy at the first index outside the
            // source.
            if (sourceIndex < 0 || sourceIndex >= source.Count)
            {
                break;
            }

            _displayedDataOrder.Add(source[sourceIndex]);
        }

        // The map is cleared directly because there is nothing to index. The method reports false,
        // as for an invalid range.
        if (_displayedDataOrder.Count == 0)
        {
            _displayedRowIndexMap.Clear();
            return false;
        }

        RebuildDisplayedRowIndexMap();
        return true;
    }

    public void ClearDisplayedDataOrder()
    {
        _displayedDataOrder.Clear();
        _displayedRowIndexMap.Clear();
    }

    public void ClearPreviewIdentityCache()
    {
        _previewIdentityCache.Clear();
    }

    public void WarmPreviewIdentityCache(IEnumerable<Security>? securities)
    {
        if (securities == null)
        {
            return;
        }

        foreach (var security in securities)
        {
            GetOrCreatePreviewIdentity(security);
        }
    }

    /// <summary>
    /// Returns the cached identity for a valid security, creating it on first use. A null or bad
    /// security yields the default identity and is never cached.
    /// </summary>
    public PreviewIdentity GetOrCreatePreviewIdentity(Security security)
    {
        if (Security.IsNullOrBad(security))
        {
            return default;
        }

        // On a hit, only the name is refreshed, from the displayed security_name cell when that
        // holds a different non-blank text. The code text stays as first computed.
        if (_previewIdentityCache.TryGetValue(security, out var cached))
        {
            var refreshedName = TryGetDisplayedSecurityName(security);
            if (!string.IsNullOrWhiteSpace(refreshedName)
                && !string.Equals(cached.NameText, refreshedName, StringComparison.Ordinal))
            {
                cached = new PreviewIdentity
                {
                    CodeText = cached.CodeText,
                    NameText = refreshedName
                };
                _previewIdentityCache[security] = cached;
            }

            return cached;
        }

        // Option markets take their display code from CodeDBManager; other markets use the raw
        // code string.
        var codeText = security.Market.IsOption()
            ? CodeDBManager.GetOptionDisplayCode(security)
            : security.Code.ToString();
        var nameText = ResolvePreviewSecurityName(security);
        cached = new PreviewIdentity
        {
            CodeText = codeText ?? string.Empty,
            NameText = string.IsNullOrWhiteSpace(nameText) ? string.Empty : nameText
        };
        _previewIdentityCache[security] = cached;
        return cached;
    }

    private string ResolvePreviewSecurityName(Security security)
    {
        var displayedName = TryGetDisplayedSecurityName(security);
        if (!string.IsNullOrWhiteSpace(displayedName))
        {
            return displayedName;
        }

        var codeText = security.Code.ToString();
        // Looks up by code and market first, then by code alone, and yields an empty name when
        // neither finds a model.
        var codeModel = CodeDBManager.GetCodeModel(codeText, security.Market)
            ?? CodeDBManager.GetCodeModelByCode(codeText);
        return codeModel?.Name ?? string.Empty;
    }

    private string TryGetDisplayedSecurityName(Security security)
    {
        // The cell text counts as a name only when it is non-blank and not the "--" placeholder.
        if (AllDisplayedData.TryGetValue(security, out var row)
            && row.TryGetValue(QuoteFields.security_name.FieldID, out var cell)
            && !string.IsNullOrWhiteSpace(cell.DisplayText)
            && cell.DisplayText != "--")
        {
            return cell.DisplayText;
        }

        return string.Empty;
    }

    public bool TryGetPreviewIdentity(Security security, out PreviewIdentity identity)
    {
        identity = default;
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        // Only reads the cache and never creates an entry, unlike GetOrCreatePreviewIdentity.
        return _previewIdentityCache.TryGetValue(security, out identity);
    }

    public bool TryGetDisplayedRowIndex(Security security, out int rowIndex)
    {
        rowIndex = -1;
        // The row index map only describes AllDisplayedData order, so it is not consulted once
        // index-based rows are in use.
        if (RowDataByIndex != null || Security.IsNullOrBad(security))
        {
            return false;
        }

        return _displayedRowIndexMap.TryGetValue(security, out rowIndex);
    }

    public bool TryGetRowData(
        int rowIndex,
        Security security,
        out ConcurrentDictionary<uint, CellDataModel>? rowData)
    {
        // The property is read once so the range check and the indexing use the same list.
        var rowDataSource = RowDataByIndex;
        if (rowDataSource != null)
        {
            if (rowIndex >= 0 && rowIndex < rowDataSource.Count)
            {
                rowData = rowDataSource[rowIndex];
                return rowData != null;
            }

            rowData = null;
            return false;
        }

        // Without index-based rows, the row index is ignored and the row is found by security.
        return AllDisplayedData.TryGetValue(security, out rowData);
    }

    private void RebuildDisplayedRowIndexMap()
    {
        _displayedRowIndexMap.Clear();

        for (int i = 0; i < DisplayedDataOrder.Count; i++)
        {
            var security = DisplayedDataOrder[i];
            // Bad and unsupported securities keep their slot in the order but get no index entry,
            // so TryGetDisplayedRowIndex returns false for them.
            if (Security.IsNullOrBad(security) || security.isUnsurpport)
            {
                continue;
            }

            // TryAdd keeps the first position of a security that appears twice. For the order [A,
            // B, A], A maps to 0 and B maps to 1.
            _displayedRowIndexMap.TryAdd(security, i);
        }
    }

    public void SetGridHeaderHeight(int height)
    {
        // Zero or negative heights fall back to the 23-pixel default.
        if (height <= 0)
        {
            height = 23;
        }

        _gridHeaderHeight = height;
    }
}
