/*
 * Shows a security's related contracts in a grid that is replaced by an empty-state panel when
 * there is no data. Loading goes to the service's related-contract query, and ReadyToRequestData
 * maps to empty text while any other reason maps to a fixed message. InitializeWidgetChrome stacks
 * the existing content and the panel in one grid so that only one is visible, and CreateConfig
 * describes a list sorted by full code.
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
    internal sealed class RelatedContractGridWidget : ContractRelationGridWidgetBase
    {
        private readonly GalvaRiaEmptyStatePanel _emptyStateHost = new GalvaRiaEmptyStatePanel();
        private Control _gridHost;

        protected override Task<List<Security>> LoadSecuritiesAsync(ContractRelationSecurityService service, Security security, CancellationToken cancellationToken)
            => service.LoadRelatedContractsAsync(security, cancellationToken);

        protected override void OnRelationEmptyStateChanged(ContractRelationEmptyStateReason reason, Security security)
            => ApplyWidgetPresentation(reason == ContractRelationEmptyStateReason.ReadyToRequestData ? string.Empty : "当前品种无对应合约");


        private void InitializeWidgetChrome()
        {
            _emptyStateHost.BindBackgroundBrush("Brush.SurfaceSecondary");

            // When the content is not a Control nothing is wrapped and _gridHost stays null, so
            // presentation changes only affect the panel.
            if (Content is not Control content)
            {
                return;
            }

            _gridHost = content;
            Grid host = new FxGrid();
            // Content is detached first, because an Avalonia control can have only one logical
            // parent.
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
                BoardType = board_type.right_contract_list,
                SortField = QuoteFields.full_code,
                SortOrder = SortOrder.Positive,
                GridDisplayName = "相关合约",
            };
        }
    }
}
