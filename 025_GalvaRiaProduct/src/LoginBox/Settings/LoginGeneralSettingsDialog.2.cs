/*
 * Builds the login settings window: a navigation list on the left, and on the right a content host
 * with a footer host below it. The constructor asks IAuthenticationService once whether the given
 * login input may see internal settings. That flag decides which nav items exist, whether the two
 * push-environment pages are created, and which page RefreshPage will show. Choosing a nav item
 * stores its tag and calls RefreshPage. RefreshPage clears both hosts and inserts a single page,
 * plus that page's footer or a hidden footer area. The network, auth-center and quote pages close
 * the window through their RequestClose events.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.Interface.Auth;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox.Settings;

/// <summary>
/// 登录页综合设置弹窗，承载网络设置及内部账号可见的环境设置。
/// </summary>
public sealed class LoginGeneralSettingsDialog : GalvaRiaWindow
{
    private const double DialogWidth = 800;
    private const double NavPanelWidth = 158;
    private const double DialogBodyHeight = 496;
    /// <summary>
    /// RefreshPage compares the selection against these tags, so each nav item's tag must match one
    /// of them to reach its page.
    /// </summary>
    private const string NavItemTagNetwork = "network";
    private const string NavItemTagAuthCenter = "auth-center";
    private const string NavItemTagQuote = "quote";
    private const string NavItemTagHdp = "hdp-environment";
    private const string NavItemTagBusinessGms = "business-gms-environment";
    /// <summary>
    /// Captured once at construction; PopulateNavItems and every RefreshPage call read this
    /// snapshot.
    /// </summary>
    private readonly bool _canAccessInternalSettings;
    private readonly FxListBox _navListBox;
    private readonly Grid _contentHost;
    private readonly Grid _footerHost;
    private readonly FxBorder _footerBorder;
    private readonly NetworkProxySettingsControl _networkSettingsControl;
    private readonly AuthCenterEnvironmentSettingsControl _authCenterSettingsControl;
    private readonly QuoteEnvironmentSettingsControl _quoteEnvironmentSettingsControl;
    /// <summary>
    /// Left null when internal access is denied; RefreshPage then falls through to the network page
    /// for these tags.
    /// </summary>
    private readonly PushEnvironmentSettingsControl? _hdpEnvironmentSettingsControl;
    private readonly PushEnvironmentSettingsControl? _businessGmsEnvironmentSettingsControl;
    private string _selectedPageTag = NavItemTagNetwork;

    /// <summary>
    /// 初始化登录页综合设置弹窗。
    /// </summary>
    /// <param name="loginInput">当前登录输入框中的账号。</param>
    public LoginGeneralSettingsDialog(string loginInput)
        : base("网络设置", null, DialogWidth, DialogBodyHeight, true, default, false, true, null)
    {
        var authenticationService = ServiceLocator.GetService<IAuthenticationService>();
        // The `== true` comparison turns both a missing service and a null result into false.
        _canAccessInternalSettings = authenticationService?.CanAccessInnerFeatureByLoginInput(loginInput) == true;
        // Fixing the minimum height and turning off SizeToContent keeps the window from resizing
        // when pages of different heights are swapped in.
        MinHeight = DialogBodyHeight;
        SizeToContent = SizeToContent.Manual;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        this.SetForegroundKey("Brush.TextPrimary");

        _navListBox = CreateNavListBox();

        var contentHost = new FxGrid
        {
            MinHeight = 0,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            ClipToBounds = true,
        };

        _contentHost = contentHost;
        _footerHost = new FxGrid();

        var footerBorder = new FxBorder
        {
            Child = _footerHost,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };
        _footerBorder = footerBorder;
        _footerBorder.SetBackgroundKey("Brush.Transparent");
        _footerBorder.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginMd,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);

        _networkSettingsControl = new NetworkProxySettingsControl();
        _networkSettingsControl.RequestClose += shouldClose => Close(shouldClose);
        _authCenterSettingsControl = new AuthCenterEnvironmentSettingsControl();
        _authCenterSettingsControl.RequestClose += shouldClose => Close(shouldClose);
        // Created whatever the access result, but RefreshPage only shows it when
        // _canAccessInternalSettings is true.
        _quoteEnvironmentSettingsControl = new QuoteEnvironmentSettingsControl();
        _quoteEnvironmentSettingsControl.RequestClose += shouldClose => Close(shouldClose);
        if (_canAccessInternalSettings)
        {
            // Unlike the stored flag, this delegate queries the service again on every call, using
            // the same login input.
            Func<bool> canAccessInternalSettings = () => authenticationService?.CanAccessInnerFeatureByLoginInput(loginInput) == true;
            // The same control type serves both pages; only the second argument differs, true here
            // and false for business GMS.
            _hdpEnvironmentSettingsControl = new PushEnvironmentSettingsControl(canAccessInternalSettings, true);
            _businessGmsEnvironmentSettingsControl = new PushEnvironmentSettingsControl(canAccessInternalSettings, false);
        }

        // The hosts must be in the layout before PopulateNavItems, because selecting the first
        // item leads to RefreshPage filling them.
        WindowContent = BuildWindowContent();
        PopulateNavItems();
    }

    private Control BuildWindowContent()
    {
        // Column 0 is the fixed-width nav column and column 1 takes the rest. Row 0 stretches for
        // the page and row 1 sizes to the footer.
        var root = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions($"{NavPanelWidth},*"),
            RowDefinitions = new RowDefinitions("*,Auto"),
        };
        root.SetColumnSpacingMetric(ComponentMetricKeys.GapMd);
        root.SetMarginMetrics(
            LoginSettingsPageBase.ContentPaddingMetric,
            ComponentMetricKeys.GapMd,
            LoginSettingsPageBase.ContentPaddingMetric,
            ComponentMetricKeys.GapLg);

        var leftBorder = new FxBorder
        {
            Child = _navListBox,
        };
        leftBorder.SetBackgroundKey("Brush.SurfaceQuinary");
        leftBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        leftBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);

        root.AddElement(leftBorder, 0, 0, 1, 1);
        // The nav panel spans both rows, so the footer sits only under the content column.
        FxGrid.SetRowSpan(leftBorder, 2);

        var contentBorder = new FxBorder
        {
            Child = _contentHost,
            MinHeight = 0,
            ClipToBounds = true,
        };
        contentBorder.SetBackgroundKey("Brush.SurfaceQuinary");
        contentBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
        contentBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg);
        root.AddElement(contentBorder, 1, 0, 1, 1);
        root.AddElement(_footerBorder, 1, 1, 1, 1);
        return root;
    }

    private FxListBox CreateNavListBox()
    {
        var listBox = new FxListBox
        {
            SelectionMode = SelectionMode.Single,
            ItemVariant = FxItemVariant.Subtle,
        };
        listBox.SetBorderThicknessMetric(ComponentMetricKeys.PaddingNone);
        listBox.SetBackgroundKey("Brush.Transparent");

        listBox.SelectionChanged += (_, _) =>
        {
            // A cleared selection, or an item without a non-blank string tag, leaves the current
            // page in place.
            if (listBox.SelectedItem is FxListBoxItem item &&
                item.Tag is string tag &&
                !string.IsNullOrWhiteSpace(tag))
            {
                _selectedPageTag = tag;
                RefreshPage();
            }
        };
        return listBox;
    }

    private void PopulateNavItems()
    {
        var navItems = new List<FxListBoxItem>
        {
            CreateNavItem("网络", NavItemTagNetwork),
        };
        if (_canAccessInternalSettings)
        {
            navItems.Add(CreateNavItem("行情", NavItemTagQuote));
            navItems.Add(CreateNavItem("认证中心", NavItemTagAuthCenter));
            navItems.Add(CreateNavItem("HDP 守护进程", NavItemTagHdp));
            navItems.Add(CreateNavItem("业务 GMS", NavItemTagBusinessGms));
        }
        _navListBox.ItemsSource = navItems;
        // The first item is always the network entry, so the fallback only guards a missing tag.
        _selectedPageTag = navItems[0].Tag as string ?? NavItemTagNetwork;
        _navListBox.SelectedIndex = 0;

        // Covers the case where setting SelectedIndex did not lead to a RefreshPage call, so the
        // dialog never opens with an empty page.
        if (_contentHost.Children.Count == 0)
            RefreshPage();
    }

    private static FxListBoxItem CreateNavItem(string text, string tag)
    {
        var item = new FxListBoxItem
        {
            Tag = tag,
            Content = new FxTextBlock { Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }
                .SetFontSizeKey(FontKeys.Small)
                .SetForegroundKey("Brush.TextPrimary"),
            Cursor = new Cursor(StandardCursorType.Hand),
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
        // Both hosts are emptied so only one page and its footer are attached. Footer visibility
        // is reset here because some branches below hide it.
        _contentHost.Children.Clear();
        _footerHost.Children.Clear();
        _footerBorder.IsVisible = true;
        // Resolves to a push control only for the HDP or business GMS tags. For any other tag, or
        // when those controls were never created, it is null.
        var pushEnvironmentControl = _selectedPageTag == NavItemTagHdp
            ? _hdpEnvironmentSettingsControl
            : _selectedPageTag == NavItemTagBusinessGms
                ? _businessGmsEnvironmentSettingsControl
                : null;
        // Push-environment pages show no footer, so the footer border is hidden.
        if (_canAccessInternalSettings && pushEnvironmentControl is not null)
        {
            _contentHost.Children.Add(pushEnvironmentControl);
            _footerBorder.IsVisible = false;
            return;
        }

        // Only the auth-center and network pages supply their own footer; the quote page hides the
        // footer area.
        if (string.Equals(_selectedPageTag, NavItemTagAuthCenter, StringComparison.Ordinal) && _canAccessInternalSettings)
        {
            _contentHost.Children.Add(_authCenterSettingsControl);
            _footerHost.Children.Add(_authCenterSettingsControl.Footer);
        }
        else if (string.Equals(_selectedPageTag, NavItemTagQuote, StringComparison.Ordinal) && _canAccessInternalSettings)
        {
            _contentHost.Children.Add(_quoteEnvironmentSettingsControl);
            _footerBorder.IsVisible = false;
        }
        else
        {
            // The fallback branch: it handles the network tag, and also the internal tags when
            // access was denied.
            _contentHost.Children.Add(_networkSettingsControl);
            _footerHost.Children.Add(_networkSettingsControl.Footer);
        }
    }
}
