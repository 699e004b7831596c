/*
 * A settings window with a navigation list on the left and a content area on the right. Selecting
 * a nav item stores its tag, and RefreshPage swaps the matching page and its footer into the two
 * hosts. The network page is always listed. Quote, auth-center, HDP and business-GMS pages are
 * listed only when the authentication service grants inner-feature access for the login input, and
 * that access is checked once in the constructor. Pages are created once and reused across
 * switches; the network, auth-center and quote pages close the window through their RequestClose
 * events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface.Auth;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using System;
using System.Collections.Generic;

namespace GalvaRia.Product.LoginBox.Settings;

public sealed class LoginGeneralSettingsDialog : GalvaRiaWindow
{
    private const double DialogWidth = 800;
    private const double NavPanelWidth = 158;
    private const double DialogBodyHeight = 496;
    private const string NavItemTagNetwork = "network";
    private const string NavItemTagAuthCenter = "auth-center";
    private const string NavItemTagQuote = "quote";
    private const string NavItemTagHdp = "hdp-environment";
    private const string NavItemTagBusinessGms = "business-gms-environment";

    private readonly bool _canAccessInternalSettings;
    private readonly FxListBox _navListBox;
    private readonly Grid _contentHost;
    private readonly Grid _footerHost;
    private readonly FxBorder _footerBorder;
    private readonly NetworkProxySettingsControl _networkSettingsControl;
    private readonly AuthCenterEnvironmentSettingsControl _authCenterSettingsControl;
    private readonly QuoteEnvironmentSettingsControl _quoteEnvironmentSettingsControl;
    private readonly PushEnvironmentSettingsControl? _hdpEnvironmentSettingsControl;
    private readonly PushEnvironmentSettingsControl? _businessGmsEnvironmentSettingsControl;
    /// <summary>
    /// Defaults to the network tag, which is also RefreshPage's fallback page.
    /// </summary>
    private string _selectedPageTag = NavItemTagNetwork;

    public LoginGeneralSettingsDialog(string loginInput)
        : base("网络设置", null, DialogWidth, DialogBodyHeight, true, GalvaRiaWindowCloseMode.Dispose, false, true, null)
    {
        var authenticationService = ServiceLocator.GetService<IAuthenticationService>();
        // A missing service or a denied check both give false, so the internal pages are neither
        // listed nor built.
        _canAccessInternalSettings = authenticationService?.CanAccessInnerFeatureByLoginInput(loginInput) ?? false;
        MinHeight = DialogBodyHeight;
        // Manual sizing keeps the given window size instead of letting it grow or shrink with each
        // page's content.
        SizeToContent = SizeToContent.Manual;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        this.SetWindowBackgroundKey("Brush.SurfaceTertiary");
        this.SetForegroundKey("Brush.TextPrimary");

        _navListBox = CreateNavListBox();
        _contentHost = new FxGrid
        {
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ClipToBounds = true
        };
        _footerHost = new FxGrid();
        _footerBorder = new FxBorder
        {
            Child = _footerHost,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _footerBorder.SetBackgroundKey("Brush.Transparent");
        _footerBorder.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);

        _networkSettingsControl = new NetworkProxySettingsControl();
        // The page's boolean becomes the dialog result passed to Close.
        _networkSettingsControl.RequestClose += shouldClose => Close(shouldClose);

        _authCenterSettingsControl = new AuthCenterEnvironmentSettingsControl();
        _authCenterSettingsControl.RequestClose += shouldClose => Close(shouldClose);

        _quoteEnvironmentSettingsControl = new QuoteEnvironmentSettingsControl();
        _quoteEnvironmentSettingsControl.RequestClose += shouldClose => Close(shouldClose);

        if (_canAccessInternalSettings)
        {
            // Unlike the constructor's one-time check, this delegate asks the service again on
            // every call, so the push pages get a fresh answer each time they invoke it.
            Func<bool> canAccessInnerFeature = () => authenticationService?.CanAccessInnerFeatureByLoginInput(loginInput) ?? false;
            _hdpEnvironmentSettingsControl = new PushEnvironmentSettingsControl(
                canAccessInnerFeature,
                true);
            _businessGmsEnvironmentSettingsControl = new PushEnvironmentSettingsControl(
                canAccessInnerFeature,
                false);
        }

        // The hosts and pages must exist before PopulateNavItems runs, because its selection
        // triggers RefreshPage.
        WindowContent = BuildWindowContent();
        PopulateNavItems();
    }

    private Control BuildWindowContent()
    {
        // The nav column is fixed at NavPanelWidth and the content column takes the rest. The
        // first row fills the height and the footer row sizes to its content.
        var rootGrid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions($"{NavPanelWidth},*"),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        rootGrid.SetColumnSpacingMetric(ComponentMetricKeys.GapMd);
        rootGrid.SetMarginMetrics(
            LoginSettingsPageBase.ContentPaddingMetric,
            ComponentMetricKeys.GapMd,
            LoginSettingsPageBase.ContentPaddingMetric,
            ComponentMetricKeys.GapLg);

        var navBorder = new FxBorder
        {
            Child = _navListBox
        };
        navBorder.SetBackgroundKey("Brush.SurfaceQuinary");
        navBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        navBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);
        rootGrid.AddElement(navBorder, 0, 0, 1, 1);
        // The nav spans both rows, so the footer sits only under the content column.
        Grid.SetRowSpan(navBorder, 2);

        var contentBorder = new FxBorder
        {
            Child = _contentHost,
            MinHeight = 0,
            ClipToBounds = true
        };
        contentBorder.SetBackgroundKey("Brush.SurfaceQuinary");
        contentBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        contentBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg);
        rootGrid.AddElement(contentBorder, 1, 0, 1, 1);

        rootGrid.AddElement(_footerBorder, 1, 1, 1, 1);
        return rootGrid;
    }

    private FxListBox CreateNavListBox()
    {
        var listBox = new FxListBox
        {
            SelectionMode = SelectionMode.Single,
            ItemVariant = FxItemVariant.Default
        };
        listBox.SetBorderThicknessMetric(ComponentMetricKeys.PaddingNone);
        listBox.SetBackgroundKey("Brush.Transparent");
        listBox.SelectionChanged += (_, _) =>
        {
            // Items without a non-blank string tag are ignored, and a cleared selection
            // (SelectedItem null) keeps the current page.
            if (listBox.SelectedItem is FxListBoxItem { Tag: string tag } && !string.IsNullOrWhiteSpace(tag))
            {
                _selectedPageTag = tag;
                RefreshPage();
            }
        };
        return listBox;
    }

    private void PopulateNavItems()
    {
        var items = new List<FxListBoxItem>
        {
            CreateNavItem("网络", NavItemTagNetwork)
        };
        if (_canAccessInternalSettings)
        {
            items.Add(CreateNavItem("行情", NavItemTagQuote));
            items.Add(CreateNavItem("认证中心", NavItemTagAuthCenter));
            items.Add(CreateNavItem("HDP 守护进程", NavItemTagHdp));
            items.Add(CreateNavItem("业务 GMS", NavItemTagBusinessGms));
        }

        _navListBox.ItemsSource = items;
        // items[0] is always the network item, so this sets the tag to "network".
        _selectedPageTag = items[0].Tag as string ?? NavItemTagNetwork;
        _navListBox.SelectedIndex = 0;
        // Setting SelectedIndex normally raises SelectionChanged and fills the page. The
        // empty-host check covers the case where no event fired, without building the page twice.
        if (_contentHost.Children.Count == 0)
        {
            RefreshPage();
        }
    }

    private static FxListBoxItem CreateNavItem(string text, string tag)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        textBlock.SetFontSizeKey(FontKeys.Small);
        textBlock.SetForegroundKey("Brush.TextPrimary");

        var item = new FxListBoxItem
        {
            Tag = tag,
            Content = textBlock,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        item.SetBackgroundKey("Brush.Transparent");
        item.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd);
        return item;
    }

    private void RefreshPage()
    {
        // Both hosts are cleared first so a reused control leaves its previous parent before being
        // added again. The border is re-shown by default and hidden below only for pages without a
        // shared footer.
        _contentHost.Children.Clear();
        _footerHost.Children.Clear();
        _footerBorder.IsVisible = true;

        // For example, the tag "hdp-environment" picks the HDP page and "business-gms-environment"
        // picks the business-GMS page. Any other tag gives null and falls through to the string
        // checks below.
        var internalSettingsControl = _selectedPageTag == NavItemTagHdp
            ? _hdpEnvironmentSettingsControl
            : _selectedPageTag == NavItemTagBusinessGms
                ? _businessGmsEnvironmentSettingsControl
                : null;
        // The push pages are null when access is denied, because they were never built. Those
        // pages show no shared footer.
        if (_canAccessInternalSettings && internalSettingsControl is not null)
        {
            _contentHost.Children.Add(internalSettingsControl);
            _footerBorder.IsVisible = false;
            return;
        }

        if (string.Equals(_selectedPageTag, NavItemTagAuthCenter, StringComparison.Ordinal)
            && _canAccessInternalSettings)
        {
            _contentHost.Children.Add(_authCenterSettingsControl);
            _footerHost.Children.Add(_authCenterSettingsControl.Footer);
            return;
        }

        // The quote page also hides the shared footer, and it adds no Footer to the host.
        if (string.Equals(_selectedPageTag, NavItemTagQuote, StringComparison.Ordinal)
            && _canAccessInternalSettings)
        {
            _contentHost.Children.Add(_quoteEnvironmentSettingsControl);
            _footerBorder.IsVisible = false;
            return;
        }

        // This is reached for the network tag, for any unmatched tag, and for internal tags when
        // access is denied.
        _contentHost.Children.Add(_networkSettingsControl);
        _footerHost.Children.Add(_networkSettingsControl.Footer);
    }
}
