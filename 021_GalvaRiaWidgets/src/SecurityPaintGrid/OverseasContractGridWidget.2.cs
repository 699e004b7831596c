/*
 * Shows a security's overseas contracts in a grid that is replaced by an empty-state panel when
 * there is no data. Loading goes to the service's overseas-contract query, and each empty-state
 * change maps ReadyToRequestData to empty text and any other reason to a fixed message.
 * InitializeWidgetChrome stacks the existing content and the panel in one grid so that one of them
 * is shown at a time, and CreateConfig describes a list sorted by security name with two frozen
 * columns.
 */
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.SecurityPaintGrid;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    internal sealed class OverseasContractGridWidget : ContractRelationGridWidgetBase
    {
        private readonly GalvaRiaEmptyStatePanel _emptyStateHost = new GalvaRiaEmptyStatePanel();
        private Control _gridHost;

        protected override Task<List<Security>> LoadSecuritiesAsync(ContractRelationSecurityService service, Security security, CancellationToken cancellationToken)
            => service.LoadOverseasContractsAsync(security, cancellationToken);

        protected override void OnRelationEmptyStateChanged(ContractRelationEmptyStateReason reason, Security security)
            => ApplyWidgetPresentation(reason == ContractRelationEmptyStateReason.ReadyToRequestData ? string.Empty : "当前品种无对应外盘合约");


        private void InitializeWidgetChrome()
        {
            _emptyStateHost.BindBackgroundBrush("Brush.SurfaceSecondary");

            // When the content is not a Control there is nothing to wrap, and _gridHost stays
            // null, so later changes only toggle the panel.
            if (Content is not Control content)
            {
                return;
            }

            _gridHost = content;
            Grid host = new FxGrid();
            // Content is cleared before the control joins the new grid, because an Avalonia
            // control can have only one logical parent.
            Content = null;
            host.Children.Add(content);
            host.Children.Add(_emptyStateHost);
            Content = host;
        }

        private void ApplyWidgetPresentation(string emptyStateText)
        {
            // Null or whitespace text shows the grid; any other text hides it, shows the panel and
            // calls PushStop.
            bool hasEmptyState = !string.IsNullOrWhiteSpace(emptyStateText);
            _emptyStateHost.Text = emptyStateText;
            _emptyStateHost.IsVisible = hasEmptyState;
            if (_gridHost != null)
            {
                _gridHost.IsVisible = !hasEmptyState;
            }

            if (hasEmptyState)
            {
                PushStop();
            }
        }

        private static SecurityGridConfigModel CreateConfig()
        {
            return new SecurityGridConfigModel
            {
                CurrentPaintGridType = PaintGridType.SecurityPaintGridBase,
                ReqBlock = Blocks.local_securities,
                BoardType = board_type.concat_list,
                SortField = QuoteFields.security_name,
                SortOrder = SortOrder.Positive,
                GridDisplayName = "外盘合约",
                DefaultFrozenColumnCount = 2
            };
        }
    }
}
