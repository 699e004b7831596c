/*
 * Lists the overseas contracts loaded for a security, in a grid configured here with local
 * securities, the foreign futures board type, ascending sort by name and two frozen columns. The
 * base class does the loading through LoadSecuritiesAsync and reports emptiness through
 * OnRelationEmptyStateChanged. The grid content is wrapped together with an overlay panel. An
 * empty state swaps the grid for a message and calls PushStop.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Business.Managers;
using GalvaRia.UI;
using Avalonia.Threading;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.ServiceBase.Infrastructure;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// 外盘合约盘口小部件。
/// </summary>
sealed internal class OverseasContractGridWidget : ContractRelationGridWidgetBase
{
    public OverseasContractGridWidget() : base(CreateConfig())
    {
        InitializeWidgetChrome();
    }

    private readonly GalvaRiaEmptyStatePanel _emptyStateHost = new()
    {
        IsVisible = false
    };
    private Control? _gridHost;

    /// <inheritdoc />
    protected override Task<List<Security>> LoadSecuritiesAsync(
        ContractRelationSecurityService service,
        Security security,
        System.Threading.CancellationToken cancellationToken)
        => service.LoadOverseasContractsAsync(security, cancellationToken);

    /// <summary>
    /// Any reason other than None shows the message. None passes an empty string, which hides the
    /// panel and shows the grid again.
    /// </summary>
    protected override void OnRelationEmptyStateChanged(
        ContractRelationEmptyStateReason reason,
        Security security)
        => ApplyWidgetPresentation(reason == ContractRelationEmptyStateReason.None
            ? string.Empty
            : "当前品种无对应外盘合约");

    private void InitializeWidgetChrome()
    {
        _emptyStateHost.BindBackgroundBrush("Brush.SurfaceSecondary");
        // When Content is not a Control, nothing is wrapped and _gridHost stays null, so later
        // presentation changes only update the panel.
        if (Content is not Control gridHost)
            return;

        _gridHost = gridHost;
        Grid root = new FxGrid();
        // Content is cleared before the grid joins root, since an Avalonia control can have only
        // one parent at a time.
        Content = null;
        root.Children.Add(gridHost);
        // Both children share the single cell; the panel, added last, is drawn above the grid.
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

        // PushStop runs only when entering the empty state; leaving it does not restart anything
        // in this method.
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
        BoardType = GalvaRia.Business.SecurityGrid.Definitions.board_type.foreign_futures_type,
        SortField = QuoteFields.security_name,
        SortOrder = GalvaRia.Model.SortOrder.Ascending,
        GridDisplayName = "外盘合约",
        DefaultFrozenColumnCount = 2,
    };
}
