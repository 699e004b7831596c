/*
 * Hosts NetworkProxySettingsControl in a centered window that cannot shrink below its initial
 * size. The form sits in a padded, rounded border in the stretching grid row, with the control's
 * footer in an auto-sized row beneath. The bool from the control's RequestClose becomes the
 * window's close result.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox.Settings;

public sealed class NetworkProxySettingsDialog : GalvaRiaWindow
{
    private const double DialogWidth = 480;
    private const double DialogHeight = 424;

    public NetworkProxySettingsDialog()
        : base("网络代理设置",
            null,
            DialogWidth,
            DialogHeight,
            closeMode: GalvaRiaWindowCloseMode.Dispose)

    {
        // Minimums equal to the initial size keep the window from shrinking below the size the
        // layout was built for.
        MinWidth = DialogWidth;
        MinHeight = DialogHeight;
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        this.SetForegroundKey("Brush.TextPrimary");

        var panel = new NetworkProxySettingsControl();
        // Passes true after settings are applied and false on cancel, as the dialog result.
        panel.RequestClose += shouldClose => Close(shouldClose);

        // The star row takes the remaining height, so the scrolling form absorbs any resize while
        // the footer keeps its natural height.
        var dialogGrid = new FxGrid
        {
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        dialogGrid.SetMarginMetrics(
            LoginSettingsPageBase.ContentPaddingMetric,
            ComponentMetricKeys.GapMd,
            LoginSettingsPageBase.ContentPaddingMetric,
            ComponentMetricKeys.GapLg);

        var contentBorder = new FxBorder
        {
            Child = panel
        };
        contentBorder.SetBackgroundKey("Brush.SurfaceQuinary");
        contentBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        contentBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg);
        // Column 0, row 0: the form fills the stretching row.
        dialogGrid.AddElement(contentBorder, 0, 0);

        var footerBorder = new FxBorder
        {
            Child = panel.Footer,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        footerBorder.SetBackgroundKey("Brush.Transparent");
        footerBorder.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginMd,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        // Column 0, row 1: the buttons stay below the scrolling content instead of scrolling with
        // it.
        dialogGrid.AddElement(footerBorder, 0, 1);

        WindowContent = dialogGrid;
    }
}
