/*
 * Lists contracts related to a security. The base class loads rows through LoadSecuritiesAsync and
 * reports emptiness through OnRelationEmptyStateChanged, which swaps the grid for a message and
 * calls PushStop. TransformHeaderList narrows the five leading columns to fit the recorded
 * viewport width. OnGridSizeChanged records that width and asks for the header list again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.UI;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// 相关合约盘口小部件。
/// </summary>
sealed internal class RelatedContractGridWidget : ContractRelationGridWidgetBase
{
    public RelatedContractGridWidget() : base(CreateConfig())
    {
        InitializeWidgetChrome();
    }

    private readonly GalvaRiaEmptyStatePanel _emptyStateHost = new()
    {
        IsVisible = false
    };
    private Control? _gridHost;
    /// <summary>
    /// Holds the last floored grid width. It is 0 until a positive width is recorded, and while it
    /// is 0 the header columns pass through unchanged.
    /// </summary>
    private int _columnViewportWidth;

    /// <inheritdoc />
    protected override List<RelatedQuotationDefinition> TransformHeaderList(
        List<RelatedQuotationDefinition> columns)
    {
        // Shrinking applies only to the expected layout: a known width and at least five columns.
        // The first four must be zero, full code, name and latest price, and the fifth is checked
        // below as a rise percentage field.
        if (_columnViewportWidth <= 0
            || columns.Count < 5
            || columns[0].id != (long)QuoteFields.zero.FieldID
            || columns[1].id != (long)QuoteFields.full_code.FieldID
            || columns[2].id != (long)QuoteFields.security_name.FieldID
            || columns[3].id != (long)QuoteFields.latest.FieldID)
        {
            return columns;
        }

        QuoteField riseField = new QuoteField((uint)columns[4].id, columns[4].name,
            FieldDataType.Floating, 1);
        if (!RiseFallReferenceResolver.IsRisePercentageField(riseField))
            return columns;

        ReadOnlySpan<int> minimumWidths = [26, 68, 72, 64, 66];
        // availableWidth starts as the amount by which the first five columns overflow the
        // viewport. Later columns are not counted, and a value of zero or less skips the loop.
        int availableWidth = -_columnViewportWidth;
        for (int i = 0; i < 5; i++)
            availableWidth += columns[i].width;

        // Columns shrink left to right down to their minimums until the overflow is absorbed. For
        // example, widths 30, 80, 90, 70 and 80 total 350 against a 300 viewport, an overflow of
        // 50. Shrinks of 4, 12, 18, 6 and 10 give 26, 68, 72, 64 and 70, exactly 300. If the
        // minimums are reached first, the columns stay at their minimums and the total still
        // overflows.
        for (int i = 0; i < minimumWidths.Length && availableWidth > 0; i++)
        {
            RelatedQuotationDefinition column = columns[i];
            int shrink = Math.Min(availableWidth, Math.Max(0, column.width - minimumWidths[i]));
            if (shrink <= 0)
                continue;

            // The width is reduced on the result of Copy, which then replaces the entry in the
            // list.
            RelatedQuotationDefinition transformed = column.Copy();
            transformed.width -= shrink;
            columns[i] = transformed;
            availableWidth -= shrink;
        }
        return columns;
    }

    /// <inheritdoc />
    protected override Task<List<Security>> LoadSecuritiesAsync(
        ContractRelationSecurityService service,
        Security security,
        System.Threading.CancellationToken cancellationToken)
        => service.LoadRelatedContractsAsync(security, cancellationToken);

    protected override void OnRelationEmptyStateChanged(
        ContractRelationEmptyStateReason reason,
        Security security)
        => ApplyWidgetPresentation(reason == ContractRelationEmptyStateReason.None
            ? string.Empty
            : "当前品种无对应合约");

    private void InitializeWidgetChrome()
    {
        _emptyStateHost.BindBackgroundBrush("Brush.SurfaceSecondary");
        if (Content is not Control gridHost)
            return;

        _gridHost = gridHost;
        Grid root = new FxGrid();
        Content = null;
        root.Children.Add(gridHost);
        root.Children.Add(_emptyStateHost);
        Content = root;
    }

    private void ApplyWidgetPresentation(string emptyStateText)
    {
        // Blank or whitespace text counts as no empty state; the panel and the grid are always
        // shown opposite to each other.
        bool hasEmptyState = !string.IsNullOrWhiteSpace(emptyStateText);
        _emptyStateHost.Text = emptyStateText;
        _emptyStateHost.IsVisible = hasEmptyState;
        if (_gridHost != null)
            _gridHost.IsVisible = !hasEmptyState;

        if (hasEmptyState)
            PushStop();
    }

    /// <summary>
    /// 构造默认 <see cref="SecurityGridConfigModel"/>：合约代码占用首个冻结列，名称占用第二个冻结列。
    /// </summary>
    private static SecurityGridConfigModel CreateConfig() => new()
    {
        CurrentPaintGridType = GalvaRia.Interface.SecurityPaintGrid.PaintGridType.SecurityPaintGridBase,
        ReqBlock = GalvaRia.ServiceBase.MarketData.Blocks.local_securities,
        BoardType = GalvaRia.Business.SecurityGrid.Definitions.board_type.related_contract_type,
        SortField = GalvaRia.ServiceBase.MarketData.QuoteFields.full_code,
        SortOrder = GalvaRia.Model.SortOrder.Ascending,
        GridDisplayName = "相关合约",
        DefaultFrozenColumnCount = 2,
    };

    private void OnGridSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Widths are floored to whole pixels. A zero width, or the same width as before, leaves
        // the header alone.
        int width = (int)Math.Floor(e.NewSize.Width);
        if (width <= 0 || width == _columnViewportWidth)
            return;

        // The stored width is what TransformHeaderList compares the column total against.
        _columnViewportWidth = width;
        SetHeaderList();
    }
}
