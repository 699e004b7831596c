/*
 * Declares two private nested record types of the preview window: PreviewEntry, with no members in
 * this declaration, and GalleryCaptureCompletion, which holds one summary of a gallery capture
 * run. Both are sealed, and being nested and private, they can only be used inside
 * DialogPreviewWindow. The compiler builds value-based equality and ToString for both records.
 */
using System.Linq.Expressions;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalvaRia.Logging;
using GalvaRia.Http;
using GalvaRia.Http.Core;
using GalvaRia.Product.Shell;
using GalvaRia.Business.Trade.Http.KLine;
using GalvaRia.Product.Trade.Http;
using GalvaRia.Product.Trade.Http.KLine;
using GalvaRia.Product.Trade.Http.Model;
using GalvaRia.Trade.Core.Trade;
using GalvaRia.Product.Widgets.Business.TradeAnalysisComparison;
using GalvaRia.Trade.Market;
using GalvaRia.Trade.OrderPlan;
using GalvaRia.Service;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Model;
using GalvaRia.Product.Widgets.Diagnostics;
using GalvaRia.Product.Widgets.Business.AiRequirement;
using GalvaRia.Product.Widgets.Business.Eastmoney;
using GalvaRia.Product.Widgets.Business.TradeCard;
using GalvaRia.Product.Business.Account;
using GalvaRia.Product.Business.AccountAssetCarousel;
using GalvaRia.Product.Business.AccountPreview;
using GalvaRia.Product.Business.AccountPreview.History;
using GalvaRia.Product.Business.UserCenter;
using GalvaRia.Product.Business.BrokerSession;
using GalvaRia.Product.Business.Export;
using GalvaRia.Product.Business.Contact;
using GalvaRia.Product.Business.Settings;
using GalvaRia.Product.Business.Market;
using GalvaRia.Product.Business.StrategyReport;
using GalvaRia.Trade.Core;
using GalvaRia.Trade.Portfolio;
using GalvaRia.Trade.StrategyReport;
using GalvaRia.Product.Business.TradeAnalysis;
using GalvaRia.Product.Assets;
using GalvaRia.Product.Trade.Engine;
using GalvaRia.Product.Workspaces.Backtest;
using GalvaRia.Product.Workspaces.Trade;
using GalvaRia.Workspace.Backtest;
using GalvaRia.Product.Core.Storage;
using GalvaRia.Product.QuoteDisplay;
using GalvaRia.Product.SecurityDisplay;
using Avalonia.Threading;
using WorkspaceUi = GalvaRia.Product.Widgets.UI.GalvaRiaWorkspace;
using GalvaRia.Product.Core.Trade;
using GalvaRia.Product.Trade;
using TrackPersonalCardWidget = GalvaRia.Product.Widgets.TrackPersonalCard.TrackPersonalCardWidget;
using GalvaRia.Product.Widgets.UI;
using GalvaRia.UI;
using GalvaRia.UI.Widget.Diagnostics;
using GalvaRia.Util;
namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    #region Data Structures

    private sealed partial record PreviewEntry;

    /// <summary>
    /// Immutable summary of one finished gallery capture run: the DateTimeOffset when it completed,
    /// plus separate counts for root, page-state, widget and window captures and for failed
    /// captures. The type is a positional record, so its values are set once through the
    /// constructor. Two instances with the same timestamp and the same five counts compare equal.
    /// Nothing in this declaration relates FailedCaptures to the other four counts, so it should
    /// not be read as part of their sum.
    /// </summary>
    private sealed record GalleryCaptureCompletion(
        DateTimeOffset CompletedAt,
        int RootCaptures,
        int PageStateCaptures,
        int WidgetCaptures,
        int WindowCaptures,
        int FailedCaptures);
    #endregion
}
