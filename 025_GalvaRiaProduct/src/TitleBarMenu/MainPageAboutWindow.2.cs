using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.Paths;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.TitleBarMenu;

/// <summary>
/// 关于窗口
/// </summary>
internal sealed class MainPageAboutWindow : GalvaRiaWindow
{
    /// <summary>
    /// 窗口宽度常量
    /// </summary>
    private const double DialogWidth = 390d;

    /// <summary>
    /// 窗口高度常量
    /// </summary>
    private const double DialogHeight = 338d;

    /// <summary>
    /// 标识图标尺寸常量
    /// </summary>
    private const double LogoSize = 64d;

    /// <summary>
    /// 正文区最小高度
    /// </summary>
    private const double BodyContentMinHeight = 238d;

    /// <summary>
    /// 产品名称行高
    /// </summary>
    private const double ProductNameLineHeight = 32d;

    /// <summary>
    /// 产品名称最小高度
    /// </summary>
    private const double ProductNameMinHeight = 34d;

    /// <summary>
    /// 版本号最小高度
    /// </summary>
    private const double VersionMinHeight = 22d;

    /// <summary>
    /// 产品名称展示文案
    /// </summary>
    private const string ProductDisplayName = "星河期货通";

    /// <summary>
    /// 版权声明模板
    /// </summary>
    private const string CopyrightNoticeTemplate = "Copyright © {0}年 Contoso Information\nNetwork co.ltd. All rights reserved.";

    /// <summary>
    /// 初始化关于窗口
    /// </summary>
    public MainPageAboutWindow() : base("关于", null, DialogWidth, DialogHeight)
    {
        SetWindowBackgroundKey("Brush.SurfaceTertiary");
        // Equal min and max sizes keep the window at 390 by 338, and the minimize and maximize
        // buttons are hidden to match.
        MinWidth = DialogWidth;
        MaxWidth = DialogWidth;
        MinHeight = DialogHeight;
        MaxHeight = DialogHeight;
        ShowMaximizeButton = false;
        ShowMinimizeButton = false;
        WindowContent = this.BuildContent();
    }

    /// <summary>
    /// 构建关于窗口内容
    /// </summary>
    /// <returns>关于窗口内容</returns>
    private Control BuildContent()
    {
        Grid root = new();
        root.SetBackgroundKey("Brush.SurfaceTertiary");

        Border body = new()
        {
            Margin = new Thickness(22d, 0d, 22d, 18d),
            Padding = new Thickness(14d, 8d, 14d, 14d),
            BorderThickness = new Thickness(0),
            Child = this.BuildBodyContent(),
        };
        body.SetBackgroundKey("Brush.Transparent");

        root.Children.Add(body);
        return root;
    }

    /// <summary>
    /// 构建正文区
    /// </summary>
    /// <returns>正文区控件</returns>
    private Control BuildBodyContent()
    {
        // Uses AppIconProvider's cached title bar bitmap; if the icon file was missing, the 64 by
        // 64 box stays empty and the text below keeps its position.
        Image logoImage = AppIconProvider.CreateTitleBarImage(LogoSize, LogoSize);
        logoImage.Margin = new Thickness(0d, 0d, 0d, 10d);

        TextBlock productNameText = CreateCenteredText(ProductDisplayName, FontKeys.Biggest, FontWeight.Bold, "Brush.TextPrimary");
        productNameText.LineHeight = ProductNameLineHeight;
        productNameText.MinHeight = ProductNameMinHeight;
        // NoWrap, plus a minimum height slightly above the 32-pixel line height, keeps the product
        // name on one line at a stable height.
        productNameText.TextWrapping = TextWrapping.NoWrap;
        productNameText.Margin = new Thickness(0d, 0d, 0d, 4d);

        TextBlock versionText = CreateCenteredText(ApplicationHelper.GetExeVersion(), FontKeys.Big, FontWeight.Medium, "Brush.TextSecondary");
        versionText.MinHeight = VersionMinHeight;
        versionText.Margin = new Thickness(0d, 0d, 0d, 14d);

        TextBlock infoText = CreateCenteredText("本软件使用 AvaloniaUI 12.0.4", FontKeys.Smaller, FontWeight.Medium, "Brush.TextSecondary");
        infoText.VerticalAlignment = VerticalAlignment.Center;

        // The button is enabled only if the license file existed when the window was built; the
        // check is not repeated, so a file added or removed while the window is open does not
        // change it.
        FxButton viewButton = new()
        {
            Content = "查看",
            Variant = GalvaRiaButtonVariant.Link,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsEnabled = File.Exists(AppPaths.GetAvaloniaLicensePath()),
        };
        viewButton.VerticalAlignment = VerticalAlignment.Center;
        viewButton.Click += OnOpenAvaloniaLicenseClick;

        FxStackPanel licenseRow = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 4d,
            Margin = new Thickness(0d, 0d, 0d, 12d),
        };
        licenseRow.Children.Add(infoText);
        licenseRow.Children.Add(viewButton);

        // The year is filled in from DateTimeService.ServerTime rather than the local clock. The
        // template already contains a newline, and wrapping with MaxWidth 340 keeps any longer
        // line within bounds.
        TextBlock copyrightText = CreateCenteredText(string.Format(CopyrightNoticeTemplate, DateTimeService.ServerTime.Year), FontKeys.Smaller, FontWeight.Medium, "Brush.TextSecondary");
        copyrightText.TextWrapping = TextWrapping.Wrap;
        copyrightText.MaxWidth = 340d;

        // Vertical centering with a minimum height of 238 keeps the column in the middle of the
        // body area even when its content is shorter.
        FxStackPanel container = new()
        {
            Spacing = 0d,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = BodyContentMinHeight,
            Margin = new Thickness(4d, 0d),
        };
        container.Children.Add(logoImage);
        container.Children.Add(productNameText);
        container.Children.Add(versionText);
        container.Children.Add(licenseRow);
        container.Children.Add(copyrightText);
        return container;
    }

    /// <summary>
    /// 创建居中文本控件
    /// </summary>
    /// <param name="text">文本</param>
    /// <param name="fontSizeKey">字号键</param>
    /// <param name="fontWeight">字重</param>
    /// <param name="foregroundKey">前景色键</param>
    /// <returns>居中文本控件</returns>
    private static TextBlock CreateCenteredText(string text, string fontSizeKey, FontWeight fontWeight, string foregroundKey)
    {
        FxTextBlock textBlock = new()
        {
            Text = text,
            FontWeight = fontWeight,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        textBlock.SetForegroundKey(foregroundKey);
        textBlock.SetFontSizeKey(fontSizeKey);
        return textBlock;
    }

    /// <summary>
    /// 打开授权文件
    /// </summary>
    /// <param name="sender">按钮发送者</param>
    /// <param name="e">点击事件参数</param>
    private static void OnOpenAvaloniaLicenseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Passes the license file path to ExplorerHelper.OpenUrl; the button is disabled when the
        // file was absent at build time.
        ExplorerHelper.OpenUrl(AppPaths.GetAvaloniaLicensePath());
    }
}
