/*
 * Builds the update prompt in one of two layouts, chosen from the package strategy. Force and
 * Violent give a fixed-size mandatory window with only an upgrade button. Any other strategy gives
 * a normal window with skip, defer and upgrade buttons and a scrolling change list, and its height
 * is estimated from the description text. Every button ends in CloseWith, which stores the choice
 * in Outcome and then closes. In mandatory mode a Closing handler cancels any close that carries a
 * different outcome, and the optional site link opens only absolute http or https addresses.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Model.Models;
using GalvaRia.UI;
using System.Diagnostics;
using System.Globalization;

namespace GalvaRia.CompositeControl.Update;

/// <summary>
/// 展示可用在线升级包信息和升级动作的模态对话框。
/// <para>
/// 该对话框本身不执行下载、安装或重启逻辑。调用方通过 <see cref="Outcome"/>
/// 读取用户选择，并由宿主层决定如何继续处理升级流程。
/// </para>
/// </summary>
public sealed class UpdateAvailableDialog : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// Sizes for the normal layout in Avalonia layout units. NormalWidth is the window width and
    /// NormalHeight is the upper clamp of EstimateNormalHeight. NormalChangelogMaxHeight caps both
    /// the change list scroll area and the estimated text height, so those two must stay in step.
    /// </summary>
    private const double NormalWidth = 480;
    private const double NormalHeight = 600;
    private const double NormalChangelogMaxHeight = 360;
    private const double NormalCompanySiteIconSize = 12;
    private const double NormalUpgradeButtonMinWidth = 96;
    /// <summary>
    /// Sizes for the mandatory layout: header 54 plus description 48 equals the fixed body height
    /// of 102, and that body sits above a 40-high footer inside the fixed ForceHeight window.
    /// </summary>
    private const double ForceWidth = 480;
    private const double ForceHeight = 162;
    private const double MandatoryBodyHeight = 102;
    private const double MandatoryHeaderHeight = 54;
    private const double MandatoryDescriptionHeight = 48;
    private const double MandatoryFooterHeight = 40;
    private const double MandatoryTextInset = 33;
    private const double MandatoryDescriptionMaxHeight = 36;
    private const double MandatoryUpgradeButtonWidth = 84;
    private const double MandatoryWarningIconSize = 24;

    /// <summary>
    /// 升级包服务端元信息。
    /// </summary>
    private readonly UpdatePackageInfo _info;

    /// <summary>
    /// 展示当前端本地版本号。
    /// </summary>
    private readonly string _localVersion;

    /// <summary>
    /// 标记当前升级是否为强制升级。
    /// </summary>
    private readonly bool _isMandatory;

    /// <summary>
    /// 获取用户最终选择的升级结果。
    /// </summary>
    public UpdateDialogOutcome Outcome { get; private set; }

    /// <summary>
    /// 创建升级信息对话框并初始化可读的版本、特性和操作按钮。
    /// </summary>
    /// <param name="info">服务端升级包元信息。</param>
    /// <param name="strategy">客户端判定出的升级包处理策略。</param>
    /// <param name="localVersion">当前端本地版本号。</param>
    public UpdateAvailableDialog(UpdatePackageInfo info, UpdatePackageStrategy strategy, string localVersion)
        : base(IsMandatoryStrategy(strategy) ? "强制升级" : "有新版本可用",
            null,
            IsMandatoryStrategy(strategy) ? ForceWidth : NormalWidth,
            IsMandatoryStrategy(strategy) ? ForceHeight : EstimateNormalHeight(info),
            false,
            default(GalvaRiaWindowCloseMode),
            null,
            !IsMandatoryStrategy(strategy))
    {
        // The base call above runs before these assignments, so it cannot read _isMandatory and
        // evaluates IsMandatoryStrategy itself for the title, size and final flag.
        _info = info;
        _localVersion = localVersion;
        _isMandatory = IsMandatoryStrategy(strategy);

        // The dialog opens centred over its owner window.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (!_isMandatory)
        {
            // 普通升级窗口需要左对齐标题。
            TitleAlignment = GalvaRiaWindowTitleAlignment.Left;
        }
        // Content is built only after all three fields are assigned, because every builder reads
        // _info, _localVersion or _isMandatory and branches on the mode.
        WindowContent = BuildDialogContentRoot();

        if (_isMandatory)
        {
            // 强制升级隐藏关闭按钮，并拦截所有默认关闭路径。
            ShowCloseButton = false;
            // Only the mandatory window gets the medium shadow tokens. The colour is passed as a
            // brush key string next to the two shadow metric keys.
            SetWindowShadowMetrics("ShadowMdColor",
                ComponentMetricKeys.ShadowMdOffsetY,
                ComponentMetricKeys.ShadowMdBlur);
            // Attached only in mandatory mode. Normal dialogs can still be closed by the title bar
            // or keys, and then Outcome keeps its default enum value.
            Closing += OnDialogClosing;
        }
    }

    /// <summary>
    /// 构建根对话框窗口中的内容面板。
    /// </summary>
    private Control BuildDialogContentRoot()
    {
        // Mandatory mode has its own self-contained root and skips the dock layout and the normal
        // footer entirely.
        if (_isMandatory)
        {
            return BuildMandatoryDialogRoot();
        }

        // 常规升级在底部放置确认按钮，内容区域使用纵向流式布局承载版本和变更说明。
        var root = new FxDockPanel();

        // The footer is added and docked to the bottom first so it claims its space before the
        // body. The body is added last and fills whatever height remains.
        var footer = BuildFooter();
        footer.SetValue(DockPanel.DockProperty, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(BuildNormalBody());

        return root;
    }

    /// <summary>
    /// 构建常规升级的文本信息区，让长变更说明撑开窗口并处理自身滚动。
    /// </summary>
    private Control BuildNormalBody()
    {
        // Outer margins are large on both sides, small on top and medium at the bottom, around the
        // title, change list and optional link.
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Vertical
        };
        panel.SetMarginMetrics(
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginMd);

        var title = new FxStackPanel
        {
            Orientation = Orientation.Vertical
        };
        title.SetSpacingMetric(ComponentMetricKeys.GapXs);
        // Both version lines go through FormatVersion, so the server and local values always show
        // with a single leading v.
        title.Children.Add(CreateText($"新版本 {FormatVersion(_info.package_version)}",
            FontKeys.Large,
            "Brush.TextPrimary",
            FontWeight.SemiBold,
            lineHeightKey: LineHeightKeys.Height24));
        title.Children.Add(CreateText($"当前版本 {FormatVersion(_localVersion)}",
            FontKeys.Small,
            "Brush.TextTertiary"));
        panel.Children.Add(title);

        var changelogPanel = new FxStackPanel { Orientation = Orientation.Vertical };
        changelogPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        // Each description line becomes its own wrapping text block. A blank description yields
        // the one fallback sentence from SplitDescription, so the list is never empty.
        foreach (var line in SplitDescription(_info.package_desc))
        {
            changelogPanel.Children.Add(
                CreateText(line,
                FontKeys.Small,
                    "Brush.TextSecondary",
                    wrap: true));
        }

        // Horizontal scrolling is disabled so long lines wrap to the dialog width. Once the list
        // passes 360 units of height, vertical scrolling appears instead of the panel growing
        // further.
        var scrollViewer = new FxScrollViewer
        {
            Content = changelogPanel,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            MaxHeight = NormalChangelogMaxHeight,
            Background = Brushes.Transparent
        };

        var scrollBorder = new FxBorder
        {
            Child = scrollViewer,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        scrollBorder.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        scrollBorder.SetBackgroundKey("Brush.SurfaceQuaternary");
        scrollBorder.SetBorderBrushKey("Brush.Border04");
        scrollBorder.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        scrollBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        scrollBorder.SetPaddingMetrics(
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg,
            ComponentMetricKeys.PaddingLg);

        panel.Children.Add(scrollBorder);

        // The link is shown only for a non-blank address. EstimateNormalHeight uses the same test
        // to add 28 to the window height, so both places must change together.
        if (!string.IsNullOrWhiteSpace(_info.company_site_url))
        {
            panel.Children.Add(BuildCompanySiteLink());
        }

        return panel;
    }

    /// <summary>
    /// 构建常规升级说明末尾的官网链接。
    /// </summary>
    private Control BuildCompanySiteLink()
    {
        // The button is drawn as a text link with a trailing arrow icon. Padding is removed and
        // MinWidth is 0 so its width follows the text.
        var website = new FxButton
        {
            Content = "去官网查看",
            Variant = GalvaRiaButtonVariant.TextTrailingIcon,
            Size = default(GalvaRiaControlSize),
            TrailingIconKey = FigmaIconKeys.CommonArrowRight24,
            IconFillColorKey = "Brush.TextBrand",
            IconSize = NormalCompanySiteIconSize,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 0
        };
        website.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginSm,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        website.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingNone);
        website.SetFontSizeKey(FontKeys.Small);
        // The callback is tied to Brush.TextBrand, so the normal and hover foregrounds are
        // reapplied from Themes.Brushes when that token changes and keep matching the icon fill.
        website.BindThemeTokens(() =>
        {
            // 主题色变化时保持文字同步使用链接色。
            website.NormalForeground = Themes.Brushes["Brush.TextBrand"];
            website.HoverForeground = Themes.Brushes["Brush.TextBrand"];
        }, "Brush.TextBrand");
        // The click only calls OpenCompanySite, which checks the address again when the user
        // clicks.
        website.Click += (_, _) => OpenCompanySite();
        return website;
    }

    /// <summary>
    /// 构建强制升级模态窗口内容。
    /// </summary>
    private Control BuildMandatoryDialogRoot()
    {
        // The body and footer stack vertically with an extra-small gap between them.
        var root = new FxStackPanel
        {
            Orientation = Orientation.Vertical
        };
        root.SetSpacingMetric(ComponentMetricKeys.GapXs);
        root.Children.Add(BuildMandatoryBody());
        root.Children.Add(BuildMandatoryFooter());

        // ClipToBounds keeps the fixed-height children from drawing outside the bordered area. The
        // border stretches to fill the fixed window.
        var border = new FxBorder { Child = root, ClipToBounds = true };
        border.HorizontalAlignment = HorizontalAlignment.Stretch;
        border.VerticalAlignment = VerticalAlignment.Stretch;
        border.SetBackgroundKey("Brush.SurfaceTertiary");
        border.SetBorderBrushKey("Brush.Border04");
        border.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);
        border.SetPaddingMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);
        return border;
    }

    /// <summary>
    /// 构建强制升级顶部说明区，固定高度 102px。
    /// </summary>
    private Control BuildMandatoryBody()
    {
        // The fixed height of 102 is header 54 plus description 48, so the footer starts at the
        // same place whatever the text length.
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            Height = MandatoryBodyHeight
        };
        panel.Children.Add(BuildMandatoryHeader());
        panel.Children.Add(BuildMandatoryDescription());
        return panel;
    }

    /// <summary>
    /// 构建强制升级警告图标、标题和当前版本号。
    /// </summary>
    private Control BuildMandatoryHeader()
    {
        // Column 0 sizes to the 24x24 warning icon, and column 1 takes the remaining width for the
        // title and version lines.
        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        grid.SetColumnSpacingMetric(ComponentMetricKeys.GapSm);

        var warningIcon = new GalvaRiaIcon(
            FigmaIconKeys.CommonReport24,
            "Brush.StatusWarning100",
            "Brush.StatusWarning100")
        {
            Width = MandatoryWarningIconSize,
            Height = MandatoryWarningIconSize,
            SizePattern = IconSizePattern.Adaptive,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(warningIcon, 0);
        grid.Children.Add(warningIcon);

        var copy = new FxStackPanel
        {
            Orientation = Orientation.Vertical
        };
        copy.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginXs,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginXs);
        copy.Children.Add(CreateText($"必须升级到 {FormatVersion(_info.package_version)}",
            FontKeys.Big,
            "Brush.TextPrimary",
            FontWeight.Medium,
            lineHeightKey: LineHeightKeys.Height24));
        copy.Children.Add(CreateText($"当前版本 {FormatVersion(_localVersion)}",
            FontKeys.Smaller,
            "Brush.TextTertiary",
            lineHeightKey: LineHeightKeys.Height18));
        Grid.SetColumn(copy, 1);
        grid.Children.Add(copy);

        var border = new FxBorder
        {
            Child = grid,
            Height = MandatoryHeaderHeight
        };
        border.SetPaddingMetrics(
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);
        return border;
    }

    /// <summary>
    /// 构建强制升级正文，最多显示两行。
    /// </summary>
    private Control BuildMandatoryDescription()
    {
        // The mandatory body always shows this fixed text and ignores _info.package_desc.
        const string description = "本次升级包含关键安全与交易稳定性修复，升级完成前，下单、撤单与行情订阅将暂停，请先处理未完成的操作。";

        // Two lines at the 18-high line height give the 36 MaxHeight. Longer text stops at two
        // lines and ends in an ellipsis from CreateText's character trimming.
        var border = new FxBorder
        {
            Height = MandatoryDescriptionHeight,
            Child = CreateText(description,
                FontKeys.Smaller,
                "Brush.TextPrimary",
                wrap: true,
                lineHeightKey: LineHeightKeys.Height18,
                maxHeight: MandatoryDescriptionMaxHeight,
                maxLines: 2)
        };
        // The left padding is the inset number as a culture-invariant string rather than a metric
        // key. The mandatory footer passes the same value.
        border.SetPaddingMetrics(
            MandatoryTextInset.ToString(CultureInfo.InvariantCulture),
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingMd);
        return border;
    }

    /// <summary>
    /// 构建强制升级底部操作区，按钮靠右放置。
    /// </summary>
    private Control BuildMandatoryFooter()
    {
        // The button sits in the last Auto column, and the star column in the middle takes up the
        // free width, which pushes the button to the right edge.
        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };

        var upgrade = BuildUpgradeButton(isMandatory: true);
        Grid.SetColumn(upgrade, 2);
        grid.Children.Add(upgrade);

        var border = new FxBorder
        {
            Height = MandatoryFooterHeight,
            Child = grid
        };
        border.SetPaddingMetrics(
            MandatoryTextInset.ToString(CultureInfo.InvariantCulture),
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingSm);
        return border;
    }

    /// <summary>
    /// 构建常规升级底部操作区，全部按钮整体靠右对齐。
    /// </summary>
    private Control BuildFooter()
    {
        // In normal mode this row holds defer and upgrade and aligns itself to the right inside
        // the dock below.
        var buttonRow = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        buttonRow.SetSpacingMetric(ComponentMetricKeys.GapSm);

        if (!_isMandatory)
        {
            // Skip is a small secondary button with no padding and MinWidth 0, so its width comes
            // from its text and its text starts at the left.
            var skip = new FxButton
            {
                Content = "跳过此版本",
                Variant = GalvaRiaButtonVariant.Secondary,
                Size = GalvaRiaControlSize.Small,
                VerticalAlignment = VerticalAlignment.Center
            };
            skip.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingNone);
            skip.HorizontalContentAlignment = HorizontalAlignment.Left;
            skip.MinWidth = 0;
            // Skip closes with Skipped, which leaves it to the caller to remember the skipped
            // version.
            skip.Click += (_, _) => CloseWith(UpdateDialogOutcome.Skipped);

            var defer = new FxButton
            {
                Content = "下次启动时安装",
                Variant = GalvaRiaButtonVariant.Default,
                Size = GalvaRiaControlSize.Small
            };
            BindFooterButtonCornerRadius(defer);
            // Defer uses the base button surface with no visible border and the active surface for
            // hover and pressed. These colours are reapplied when either token changes.
            defer.BindThemeTokens(() =>
            {
                defer.NormalBackground = Themes.Brushes["Brush.SurfaceButtonBase"];
                defer.NormalBorderBrush = Brushes.Transparent;
                defer.HoverBackground = Themes.Brushes["Brush.SurfaceActive"];
                defer.PressedBackground = Themes.Brushes["Brush.SurfaceActive"];
            }, "Brush.SurfaceButtonBase", "Brush.SurfaceActive");
            // Defer closes with Deferred.
            defer.Click += (_, _) => CloseWith(UpdateDialogOutcome.Deferred);
            buttonRow.Children.Add(defer);
            buttonRow.Children.Add(BuildUpgradeButton());

            // Skip docks left. buttonRow is added last, fills the remaining width and aligns
            // right, so skip and the other two buttons sit at opposite ends of the footer.
            var dock = new FxDockPanel();
            skip.SetValue(DockPanel.DockProperty, Dock.Left);
            dock.Children.Add(skip);
            dock.Children.Add(buttonRow);
            dock.SetMarginMetrics(
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginLg,
                ComponentMetricKeys.MarginLg);
            return dock;
        }

        buttonRow.Children.Add(BuildUpgradeButton());
        buttonRow.SetMarginMetrics(
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginLg,
            ComponentMetricKeys.MarginLg);
        return buttonRow;
    }

    /// <summary>
    /// 构建常规和强制升级底部共用的“立即升级”按钮。
    /// </summary>
    private FxButton BuildUpgradeButton(bool isMandatory = false)
    {
        // MinWidth is 84 for the mandatory button and 96 for the normal one.
        var upgrade = new FxButton
        {
            Content = "立即升级",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = isMandatory ? MandatoryUpgradeButtonWidth : NormalUpgradeButtonMinWidth
        };
        BindFooterButtonCornerRadius(upgrade);
        // The mandatory button is also fixed at exactly 84 wide, while the normal button can grow
        // past its 96 minimum.
        if (isMandatory)
        {
            upgrade.Width = MandatoryUpgradeButtonWidth;
        }

        // This is the only path that yields UpgradeRequested, and it is the only outcome
        // OnDialogClosing lets through in mandatory mode.
        upgrade.Click += (_, _) => CloseWith(UpdateDialogOutcome.UpgradeRequested);
        return upgrade;
    }

    /// <summary>
    /// 将升级弹窗底部按钮统一绑定为主题的 Radius/Sm 圆角。
    /// </summary>
    private static void BindFooterButtonCornerRadius(FxButton button)
    {
        // The callback reads Themes.Doubles for RadiusSm and is tied to that key, so the corner
        // radius follows the theme value.
        button.BindThemeTokens(() => button.CornerRadius =
            new CornerRadius(Themes.Doubles[ComponentMetricKeys.RadiusSm]), ComponentMetricKeys.RadiusSm);
    }

    /// <summary>
    /// 记录用户选择并关闭当前对话框。
    /// </summary>
    /// <param name="outcome">升级对话框返回给调用方的结果。</param>
    private void CloseWith(UpdateDialogOutcome outcome)
    {
        // Outcome must be set before Close. Close raises Closing, and OnDialogClosing reads
        // Outcome to decide whether to cancel.
        Outcome = outcome;
        Close();
    }

    /// <summary>
    /// 判断升级包是否需要客户端强制处理。
    /// </summary>
    /// <param name="strategy">客户端判定出的升级包处理策略。</param>
    private static bool IsMandatoryStrategy(UpdatePackageStrategy strategy) =>
        strategy is UpdatePackageStrategy.Force or UpdatePackageStrategy.Violent;

    /// <summary>
    /// 按变更说明行数估算普通升级弹窗高度，供固定窗口尺寸使用。
    /// </summary>
    /// <param name="info">升级包信息。</param>
    /// <returns>估算出的窗口高度。</returns>
    internal static double EstimateNormalHeight(UpdatePackageInfo info)
    {
        // Sums an approximate row count over all description lines, using the same
        // SplitDescription result the body displays.
        int visualLines = 0;
        foreach (var line in SplitDescription(info.package_desc))
        {
            double units = 0;
            foreach (char ch in line)
            {
                // Characters above U+2E7F, where the CJK and full-width blocks begin, count as one
                // unit and all others as half. Thirty units are treated as one visual row.
                units += ch > '\u2E7F' ? 1.0 : 0.5;
            }

            // Each line takes at least one row. 40 CJK characters give 40 units and ceil(40/30) =
            // 2 rows, while 40 ASCII characters give 20 units and 1 row.
            visualLines += System.Math.Max(1, (int)System.Math.Ceiling(units / 30.0));
        }

        // Rows times 22 plus 16, capped at the 360 change list limit, then plus 24. For example, 2
        // rows give 44 + 16 = 60, then 84.
        double textHeight = System.Math.Min(visualLines * 22 + 16, NormalChangelogMaxHeight) + MandatoryWarningIconSize;
        bool hasSite = !string.IsNullOrWhiteSpace(info.company_site_url);
        // Adds 68 for the version block above the text, plus 28 when the site link will be shown.
        double bodyHeight = 68 + textHeight + (hasSite ? 28 : 0);
        // Adds 68 and 56 around the body and clamps to 220..600. The 2-row example without a link
        // gives 68 + 152 + 56 = 276. A very long list with a link gives 68 + 480 + 56 = 604,
        // clamped to 600.
        return System.Math.Clamp(68 + bodyHeight + 56, 220, NormalHeight);
    }

    /// <summary>
    /// 拦截非按钮触发的关闭请求，保证强制升级流程只能由升级动作结束。
    /// </summary>
    /// <param name="sender">触发关闭校验的窗口。</param>
    /// <param name="e">可取消的窗口关闭事件参数。</param>
    private void OnDialogClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closes from the title bar, system keys or the owner all arrive here without an Upgraded
        // outcome and are cancelled. Only CloseWith(UpgradeRequested) can end a mandatory dialog.
        if (_isMandatory && Outcome != UpdateDialogOutcome.UpgradeRequested)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// 使用系统默认浏览器打开升级包配置的公司官网链接。
    /// </summary>
    private void OpenCompanySite()
    {
        // The address is read from _info at click time and can be null or blank, in which case
        // nothing happens.
        var url = _info.company_site_url;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        // Only a trimmed absolute http or https address passes. Relative paths and other schemes
        // such as file are logged and ignored.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var siteUri)
            || (siteUri.Scheme != Uri.UriSchemeHttp && siteUri.Scheme != Uri.UriSchemeHttps))
        {
            LogHelper.Quote.LogWarn("UpdateDialog open company site failed: unsupported url");
            return;
        }

        try
        {
            // UseShellExecute set to true hands the address to the operating system's default
            // handler. The normalized AbsoluteUri is used, not the raw text.
            Process.Start(new ProcessStartInfo(siteUri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            // A launch failure is logged and not rethrown, so the dialog stays open and its
            // buttons keep working.
            LogHelper.Quote.LogWarn($"UpdateDialog open company site failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 创建绑定语义字号和文本颜色的文本块，确保随字号/主题资源变化同步更新。
    /// </summary>
    /// <param name="text">需要展示的文本内容。</param>
    /// <param name="fontSizeKey">对话框中使用的字号资源键。</param>
    /// <param name="foregroundKey">文本块中使用的前景色资源键。</param>
    /// <param name="weight">文本字重。</param>
    /// <param name="wrap">是否允许文本按容器宽度换行。</param>
    /// <param name="lineHeightKey">可选行高键，用于绑定 Figma 指定行高变量。</param>
    /// <param name="maxHeight">可选最大高度，配合双行裁剪还原 Figma 固定文本盒。</param>
    /// <param name="maxLines">可选最大行数。</param>
    private static FxTextBlock CreateText(string text,
        string fontSizeKey,
        string foregroundKey,
        FontWeight weight = FontWeight.Normal,
        bool wrap = false,
        string? lineHeightKey = null,
        double maxHeight = double.NaN,
        int maxLines = 0)
    {
        // Every block trims with a character ellipsis. A maxLines value of 0 leaves the line count
        // unlimited, which is the default for callers.
        var block = new FxTextBlock
        {
            Text = text,
            FontWeight = weight,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            MaxLines = maxLines
        };
        // NaN means no maximum height, so MaxHeight is set only when a caller passes a number.
        if (!double.IsNaN(maxHeight))
        {
            block.MaxHeight = maxHeight;
        }
        block.SetFontSizeKey(fontSizeKey);
        block.SetForegroundKey(foregroundKey);
        if (!string.IsNullOrWhiteSpace(lineHeightKey))
        {
            // The line height is bound only for a non-blank key. The setter reads Themes.Doubles
            // for that key whenever the token is applied.
            block.BindThemeTokens(() => block.LineHeight = Themes.Doubles[lineHeightKey!], lineHeightKey!);
        }
        return block;
    }

    /// <summary>
    /// 统一变更说明和版本号显示格式，服务端未带 v 前缀时自动补齐。
    /// </summary>
    /// <param name="version">原始版本号。</param>
    private static string FormatVersion(string? version)
    {
        // 统一展示格式，传入版本号可以带或不带 v 前缀。
        var value = (version ?? string.Empty).Trim();
        // For example, "1.2.3" becomes "v1.2.3", " V2.0 " becomes "V2.0", and null becomes "v".
        return value.StartsWith('v') || value.StartsWith('V') ? value : $"v{value}";
    }

    /// <summary>
    /// 将服务端升级说明拆成显示行，同时兼容 CRLF 和 LF 换行格式。
    /// </summary>
    /// <param name="desc">原始升级说明。</param>
    private static string[] SplitDescription(string? desc)
    {
        // A null, empty or whitespace-only description gives the one fallback sentence. Otherwise
        // CRLF is normalized to LF and the text is split, trimmed, and stripped of empty lines, so
        // "a\r\n\r\nb" gives ["a", "b"].
        if (string.IsNullOrWhiteSpace(desc))
        {
            return new[] { "本次更新修复了若干已知问题并优化了体验。" };
        }

        // 同时兼容 Windows CRLF 和 Unix LF 风格的说明文本。
        return desc.Replace("\r\n", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
