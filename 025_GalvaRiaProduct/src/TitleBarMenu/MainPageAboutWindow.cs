using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Update;
using GalvaRia.Product.Shell;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;
using System.IO;

namespace GalvaRia.Product.TitleBarMenu;

/// <summary>
/// Uses close mode `Dispose`, so each opening needs a new instance.
/// </summary>
internal sealed class MainPageAboutWindow : GalvaRiaWindow
{
    private const double DialogWidth = 390;
    private const double DialogHeight = 356;
    private const double LogoSize = 64;
    private const double BodyContentMinHeight = 238;
    private const double ProductNameLineHeight = 32;
    private const double ProductNameMinHeight = 34;
    private const double VersionMinHeight = 22;
    private const string ProductDisplayName = "慧投AI";
    /// <summary>
    /// `{0}` is filled with the year of `DateTimeService.ServerTime` each time the content is
    /// built, not with the local clock.
    /// </summary>
    private const string CopyrightNoticeTemplate = "Copyright © {0}年 Contoso Fintech Co., Ltd.\nAll rights reserved.";

    public MainPageAboutWindow()
        : base("关于", null, DialogWidth, DialogHeight, false, GalvaRiaWindowCloseMode.Dispose, false)
    {
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        // Setting the minimum equal to the maximum in each dimension pins the window to 390×356
        // and blocks resizing.
        MinWidth = MaxWidth = DialogWidth;
        MinHeight = MaxHeight = DialogHeight;
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        WindowContent = BuildContent();
    }

    private Control BuildContent()
    {
        var root = new Grid();
        root.SetBackgroundKey("Brush.SurfaceTertiary");

        var body = new Border
        {
            Margin = new Thickness(22, 0, 22, 18),
            Padding = new Thickness(14, 8, 14, 14),
            Child = BuildBodyContent()
        };
        body.SetBackgroundKey("Brush.Transparent");
        body.BorderThickness = new Thickness(0);

        root.Children.Add(body);
        return root;
    }

    private Control BuildBodyContent()
    {
        var appIcon = AppIconProvider.CreateTitleBarImage(LogoSize, LogoSize);
        appIcon.Margin = new Thickness(0, 0, 0, 10);

        var productName = CreateCenteredText(ProductDisplayName, FontKeys.Biggest, FontWeight.Bold, "Brush.TextPrimary");
        productName.LineHeight = ProductNameLineHeight;
        productName.MinHeight = ProductNameMinHeight;
        productName.TextWrapping = TextWrapping.NoWrap;
        productName.Margin = new Thickness(0, 0, 0, 4);

        // `Assembly.GetEntryAssembly()` can return null, for example when the entry point is
        // unmanaged, so the executing assembly is used instead. `TryGetService` may yield no
        // policy, and its result is passed through unchanged.
        var versionInfo = AiAppVersionInfo.Resolve(System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly(), ServiceLocator.TryGetService<IUpdatePolicy>(), null);
        var version = CreateCenteredText(versionInfo.Version, FontKeys.Big, FontWeight.Medium, "Brush.TextSecondary");
        version.MinHeight = VersionMinHeight;
        version.Margin = new Thickness(0, 0, 0, 2);

        // The build line receives the display name mapped from the raw channel, which can be null
        // for development builds.
        var buildInfo = CreateCenteredText(versionInfo.FormatBuildLine(GetChannelDisplayName(versionInfo.Channel)), FontKeys.Smaller, FontWeight.Medium, "Brush.TextSecondary");
        buildInfo.Margin = new Thickness(0, 0, 0, 12);

        var frameworkInfo = CreateCenteredText("本软件使用 AvaloniaUI 12.0.4", FontKeys.Smaller, FontWeight.Medium, "Brush.TextSecondary");
        frameworkInfo.VerticalAlignment = VerticalAlignment.Center;

        var openLicense = new FxButton
        {
            Content = "查看",
            Variant = GalvaRiaButtonVariant.TextPrimary,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsEnabled = File.Exists(AppPaths.GetAvaloniaLicensePath())
        };
        openLicense.VerticalAlignment = VerticalAlignment.Center;
        openLicense.Click += OnOpenAvaloniaLicenseClick;

        var frameworkActions = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12)
        };
        frameworkActions.Children.Add(frameworkInfo);
        frameworkActions.Children.Add(openLicense);

        // `TextWrapping.Wrap` together with `MaxWidth` of 340 lets the two-line notice wrap inside
        // the narrow dialog instead of widening the stack.
        var copyright = CreateCenteredText(string.Format(CopyrightNoticeTemplate, DateTimeService.ServerTime.Year), FontKeys.Smaller, FontWeight.Medium, "Brush.TextSecondary");
        copyright.TextWrapping = TextWrapping.Wrap;
        copyright.MaxWidth = 340;

        var content = new FxStackPanel
        {
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = BodyContentMinHeight,
            Margin = new Thickness(4, 0)
        };
        content.Children.Add(appIcon);
        content.Children.Add(productName);
        content.Children.Add(version);
        content.Children.Add(buildInfo);
        content.Children.Add(frameworkActions);
        content.Children.Add(copyright);
        return content;
    }

    /// <summary>
    /// Maps known channel identifiers to display text. "Development" maps to null, and any other
    /// value passes through unchanged; for example, "Beta" stays "Beta".
    /// </summary>
    private static string? GetChannelDisplayName(string channel) => channel switch
    {
        "DeveloperId" => "站外版",
        "MacAppStore" => "App Store 版",
        "Development" => null,
        _ => channel
    };

    /// <summary>
    /// Shared factory for the centred lines. Colour and size are set through resource keys rather
    /// than literal values.
    /// </summary>
    private static TextBlock CreateCenteredText(string text, string fontSizeKey, FontWeight fontWeight, string foregroundKey)
    {
        var line = new FxTextBlock
        {
            Text = text,
            FontWeight = fontWeight,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        line.SetForegroundKey(foregroundKey);
        line.SetFontSizeKey(fontSizeKey);
        return line;
    }

    /// <summary>
    /// Sends the local license file path to `ExplorerHelper.OpenUrl` without checking again whether
    /// the file exists.
    /// </summary>
    private static void OnOpenAvaloniaLicenseClick(object? sender, RoutedEventArgs e) => ExplorerHelper.OpenUrl(AppPaths.GetAvaloniaLicensePath());
}
