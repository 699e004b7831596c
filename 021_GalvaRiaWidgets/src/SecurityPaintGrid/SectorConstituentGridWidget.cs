/*
 * Shows the constituents of an index or sector inside a quote panel, with a caption counting them
 * and an overlay message when there are none. LoadSecuritiesAsync picks its source by market.
 * Shanghai and Shenzhen index markets use the index constituent service. Other index markets and
 * the two named markets ask the quote core for related securities sorted by rise percentage,
 * descending. Every other market yields no rows. The header is always three columns, name, price
 * and rise, whose widths follow the viewport width in compact mode. In compact mode the caption
 * shares a header row with a slot that a host fills through ISecurityGridHeaderHost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.VisualTree;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Managers;
using GalvaRia.UI;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// 指数和板块盘口内嵌的成分股表格。
/// </summary>
sealed internal class SectorConstituentGridWidget : ContractRelationGridWidgetBase, ISecurityGridHeaderHost
{
    public SectorConstituentGridWidget(bool compactPresentation = false) : base(CreateConfig())
    {
        // The flag must be stored before InitializeWidgetChrome runs, because that method reads it
        // to choose the header layout.
        _compactPresentation = compactPresentation;
        InitializeWidgetChrome();
    }

    private readonly FxBorder _leadingHeader = new()
    {
        VerticalAlignment = VerticalAlignment.Stretch
    };
    /// <summary>
    /// Set once in the constructor. It fixes the chrome layout and enables viewport-based column
    /// widths.
    /// </summary>
    private readonly bool _compactPresentation;
    /// <summary>
    /// Holds the last floored grid width; while it is 0, the fixed widths 128, 72 and 64 are used.
    /// </summary>
    private int _columnViewportWidth;

    /// <summary>
    /// The leading header border is placed in the visual tree only in compact mode, so content set
    /// here is visible only there.
    /// </summary>
    Control? ISecurityGridHeaderHost.LeadingHeaderContent
    {
        get => _leadingHeader.Child;
        set => _leadingHeader.Child = value;
    }
    private readonly GalvaRiaEmptyStatePanel _emptyStateHost = new()
    {
        IsVisible = false
    };
    private Control? _gridHost;
    private readonly FxTextBlock _countCaption = new();

    protected override async Task<List<Security>> LoadSecuritiesAsync(
        ContractRelationSecurityService service,
        Security security,
        CancellationToken cancellationToken)
    {
        // Shanghai and Shenzhen index markets take this branch before the general index-market
        // check below.
        if (security.Market == Markets.ShanghaiIndex || security.Market == Markets.ShenzhenIndex)
        {
            IStockIndexConstituentService constituents = ServiceLocator
                .GetService<IStockIndexConstituentService>();
            IEnumerable<Security> rows =
                await constituents.GetConstituentsAsync(security, cancellationToken);
            return [.. rows];
        }

        // Markets that are neither index markets nor JalsavanIndex or JalsavanTreeIndustry have no
        // constituents.
        if (!security.Market.IsIndexMarket() &&
            security.Market != Markets.JalsavanIndex && security.Market != Markets.JalsavanTreeIndustry)
        {
            return [];
        }

        // A missing quote core service gives an empty list instead of an exception.
        IQuoteDataCore? quoteData = ServiceLocator.TryGetService<IQuoteDataCore>();
        if (quoteData == null)
            return [];

        ISortedCollectionData? result = await quoteData
            .RequestRelatedSecuritiesV2(
                security,
                0,
                0,
                QuoteFields.rise_percentage,
                SortOrder.Descending);
        // The request above takes no token, so cancellation is checked once it completes.
        cancellationToken.ThrowIfCancellationRequested();
        // Null results and empty security lists both end as an empty list.
        if (result?.securities is { Count: > 0 } list)
            return list;

        return [];
    }

    protected override void OnRelationEmptyStateChanged(
        ContractRelationEmptyStateReason reason,
        Security security)
    {
        // The count comes from LocalSecurities only when there is no empty-state reason; otherwise
        // the caption falls back to a plain title.
        _countCaption.Text = reason == ContractRelationEmptyStateReason.None
            ? $"共有{LocalSecurities.Count}只成分股"
            : "成分股";
        ApplyWidgetPresentation(reason == ContractRelationEmptyStateReason.None
            ? string.Empty
            : "当前板块暂无成分股");
    }

    /// <summary>
    /// Root has an auto-height row 0 for the caption or header, and a star row 1 shared by the grid
    /// and the empty-state panel. The panel is added later and is drawn over the grid.
    /// </summary>
    private void InitializeWidgetChrome()
    {
        _emptyStateHost.BindBackgroundBrush("Brush.SurfaceSecondary");
        if (Content is not Control gridHost)
            return;

        _gridHost = gridHost;
        var root = new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        Content = null;

        _countCaption.SetForegroundKey("Brush.TextPrimary");
        _countCaption.SetFontSizeKey(FontKeys.Smaller);
        if (_compactPresentation)
        {
            // In the compact header, the leading slot stretches in column 0 and the caption sits
            // right-aligned in the auto-width column 1.
            FxGrid header = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            header.Children.Add(_leadingHeader);
            Grid.SetColumn(_countCaption, 1);
            _countCaption.HorizontalAlignment = HorizontalAlignment.Right;
            header.Children.Add(_countCaption);
            root.Children.Add(header);
        }
        else
        {
            // Without compact mode the caption alone fills row 0, and the leading header border is
            // never shown.
            root.Children.Add(_countCaption);
        }

        Grid.SetRow(gridHost, 1);
        root.Children.Add(gridHost);
        Grid.SetRow(_emptyStateHost, 1);
        root.Children.Add(_emptyStateHost);
        Content = root;
    }

    private void ApplyWidgetPresentation(string emptyStateText)
    {
        bool hasEmptyState = !string.IsNullOrWhiteSpace(emptyStateText);
        _emptyStateHost.Text = emptyStateText;
        _emptyStateHost.IsVisible = hasEmptyState;
        if (_gridHost != null)
            _gridHost.IsVisible = !hasEmptyState;

        // PushStop runs only when the empty state appears.
        if (hasEmptyState)
            PushStop();
    }

    private static SecurityGridConfigModel CreateConfig() => new()
    {
        CurrentPaintGridType = GalvaRia.Interface.SecurityPaintGrid.PaintGridType.SecurityPaintGridBase,
        ReqBlock = GalvaRia.ServiceBase.MarketData.Blocks.local_securities,
        BoardType = GalvaRia.Business.SecurityGrid.Definitions.board_type.Industry_block_type,
        SortField = GalvaRia.ServiceBase.MarketData.QuoteFields.rise_percentage,
        SortOrder = GalvaRia.Model.SortOrder.Descending,
        GridDisplayName = "成分股",
        DefaultFrozenColumnCount = 1,
    };

    protected override List<RelatedQuotationDefinition> TransformHeaderList(
        List<RelatedQuotationDefinition> list)
    {
        // Default widths for the name, price and rise columns. They are used unless compact mode
        // has a known viewport width.
        int nameWidth = 128;
        int priceWidth = 72;
        int riseWidth = 64;
        if (_compactPresentation && _columnViewportWidth > 0)
        {
            // Spare width is split between name and rise, with any odd pixel going to rise. A 300
            // viewport gives spare 36, so name is 146, price 72 and rise 82, totalling 300.
            int extraWidth = _columnViewportWidth - nameWidth - priceWidth - riseWidth;
            if (extraWidth >= 0)
            {
                nameWidth += extraWidth / 2;
                riseWidth += extraWidth - (extraWidth / 2);
            }
            else
            {
                // When the viewport is too narrow, price and then rise shrink toward 48 while 64
                // is reserved for name, and name takes the remainder, at least 1. A 150 viewport
                // gives price 48, rise 48 and name 54. A 200 viewport keeps price at 72 and rise
                // at 64, with name at 64.
                priceWidth = Math.Clamp(_columnViewportWidth - 64 - riseWidth, 48, priceWidth);
                riseWidth = Math.Clamp(_columnViewportWidth - 64 - priceWidth, 48, riseWidth);
                nameWidth = Math.Max(1, _columnViewportWidth - priceWidth - riseWidth);
            }
        }

        // The incoming list is not used; the header is always rebuilt from these three
        // definitions.
        const int sectorHeaderCapacity = 3;
        List<RelatedQuotationDefinition> headers = new(sectorHeaderCapacity);
        // SetCount makes the three slots exist, so the span below can fill them directly.
        CollectionsMarshal.SetCount(headers, sectorHeaderCapacity);
        Span<RelatedQuotationDefinition> destination = CollectionsMarshal.AsSpan(headers);
        destination[0] = new RelatedQuotationDefinition(
            "名称",
            (int)QuoteFields.security_name.FieldID,
            FieldValueColor.plain,
            FieldValueFormat.text,
            nameWidth)
        {
            alignment = ColumnAlignment.Left
        };
        destination[1] = new RelatedQuotationDefinition(
            "现价",
            (int)QuoteFields.latest.FieldID,
            FieldValueColor.rise_fall_by_preclose,
            FieldValueFormat.market_precise,
            priceWidth)
        {
            alignment = ColumnAlignment.Right
        };
        destination[2] = new RelatedQuotationDefinition(
            "涨幅",
            (int)QuoteFields.rise_percentage.FieldID,
            FieldValueColor.rise_fall_by_zero,
            FieldValueFormat.percentage,
            riseWidth)
        {
            alignment = ColumnAlignment.Right
        };
        // The percentage header may be replaced according to the sector header scheme.
        return GridHeaderSchemeManager.Instance.ReplacePercentageHeaders(
            headers,
            board_type.Industry_block_type);
    }

    private void OnGridSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Widths are floored to whole pixels. Zero and unchanged widths are ignored, so repeated
        // size events with the same width do nothing.
        int width = (int)Math.Floor(e.NewSize.Width);
        if (width <= 0 || width == _columnViewportWidth)
            return;

        _columnViewportWidth = width;
        SetHeaderList();
        // Column widths depend on the viewport, so the grid is redrawn after the header list is
        // set again.
        ReplotDataGrid();
    }
}
