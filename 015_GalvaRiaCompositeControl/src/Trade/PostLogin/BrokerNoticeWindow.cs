/*
 * Modal dialog that pages through a list of broker notices one at a time. _currentIndex is the
 * only navigation state: SwitchPage moves it within range, and RefreshPage redraws the page
 * counter, date, text and both buttons from it. On the last notice the next button becomes the
 * close button, and an empty list shows a placeholder with only that close button. The text blocks
 * and buttons are created before BuildContent places them, and RefreshPage runs last so the first
 * notice is visible when the dialog opens.
 */
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.CompositeControl.Trade.PostLogin.Internal;
using GalvaRia.Model;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalvaRia.CompositeControl.Trade.PostLogin;

/// <summary>
/// 交易柜台公告弹窗：逐条翻看登录后新收到的柜台公告，最后一条的按钮关闭弹窗。
/// BrokerNoticeHandler shows it after login; 025's dialog preview builds it directly.
/// </summary>
public sealed class BrokerNoticeWindow : GalvaRiaModalDialogWindow
{
    private const double DialogWidth = 640;
    private const double DialogHeight = 460;

    private readonly IReadOnlyList<Notice> _notices;
    private readonly FxTextBlock _pageText;
    private readonly FxTextBlock _dateBlock;
    private readonly FxTextBlock _contentBlock;
    private readonly FxButton _previousButton;
    private readonly FxButton _nextButton;
    private int _currentIndex;

    /// <summary>A null list is treated as empty; the dialog then shows a placeholder.</summary>
    public BrokerNoticeWindow(IReadOnlyList<Notice> notices, BrokerAccount account)
        : base(title: "交易柜台公告", content: null!, width: DialogWidth, height: DialogHeight, canResize: true)
    {
        MinWidth = 520;
        MinHeight = 380;
        _notices = notices ?? Array.Empty<Notice>();

        _pageText = NoticePresentationFactory.CreatePageText();
        _contentBlock = NoticePresentationFactory.CreateContentText();
        _dateBlock = new FxTextBlock { Margin = new Avalonia.Thickness(0, 0, 0, 12) };
        _dateBlock.SetForegroundKey("Brush.TextSecondary");
        _dateBlock.SetFontSizeKey(FontKeys.Small);
        _previousButton = NoticePresentationFactory.CreateNavigationButton("上一条");
        _nextButton = NoticePresentationFactory.CreateNavigationButton("下一条");
        _previousButton.Click += (_, _) => SwitchPage(-1);
        _nextButton.Click += (_, _) =>
        {
            // On the last notice this closes the dialog instead of paging. With an empty list
            // Count - 1 is -1, so index 0 also closes.
            if (_currentIndex >= _notices.Count - 1)
            {
                Close();
                return;
            }
            SwitchPage(1);
        };

        var content = new BrokerNoticeContent { Content = BuildContent(account) };
        ConfigureStandardDialogContent(content, GalvaRiaModalDialogFooterConfig.CreateNone(), content);
        RefreshPage();
    }

    /// <summary>
    /// "yyyyMMdd" becomes "yyyy-MM-dd"; anything else is shown as stored, and blank as 日期未知.
    /// </summary>
    internal static string FormatNoticeDate(string? noticeDate)
    {
        // Only a trimmed value that exactly matches yyyyMMdd and is a real calendar day is
        // reformatted. Anything else, for example month 13 or a different layout, is returned
        // trimmed as stored.
        if (string.IsNullOrWhiteSpace(noticeDate))
            return "日期未知";
        string trimmed = noticeDate.Trim();
        return DateTime.TryParseExact(trimmed, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : trimmed;
    }

    private Control BuildContent(BrokerAccount account)
    {
        var headerText = new FxTextBlock
        {
            Text = NoticePresentationFactory.BuildHeader(account),
            Margin = new Avalonia.Thickness(0, 0, 0, 8)
        };
        headerText.SetForegroundKey("Brush.TextSecondary");
        headerText.SetFontSizeKey(FontKeys.Normal);

        var scrollViewer = new FxScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel { Children = { _dateBlock, _contentBlock } }
        };

        var noticeBody = new FxBorder
        {
            Padding = new Avalonia.Thickness(16),
            CornerRadius = new Avalonia.CornerRadius(8),
            BorderThickness = new Avalonia.Thickness(1),
            Child = scrollViewer
        };
        noticeBody.SetBackgroundKey("Brush.SurfaceSecondary");
        noticeBody.SetBorderBrushKey("Brush.Border04");

        var footerGrid = new FxGrid
        {
            Margin = new Avalonia.Thickness(0, 20, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12,
            Children = { _pageText, _previousButton, _nextButton }
        };
        Grid.SetColumn(_pageText, 0);
        Grid.SetColumn(_previousButton, 1);
        Grid.SetColumn(_nextButton, 2);

        Grid.SetRow(headerText, 0);
        Grid.SetRow(noticeBody, 1);
        Grid.SetRow(footerGrid, 2);
        return new FxGrid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children = { headerText, noticeBody, footerGrid }
        };
    }

    private void SwitchPage(int step)
    {
        // Returns early on an empty list, where Math.Clamp would throw because the maximum -1 is
        // below the minimum 0.
        if (_notices.Count == 0)
            return;
        // Clamping keeps the index in range, so a previous click on the first notice stays at
        // index 0.
        _currentIndex = Math.Clamp(_currentIndex + step, 0, _notices.Count - 1);
        RefreshPage();
    }

    private void RefreshPage()
    {
        // Empty list: only the close button remains usable.
        if (_notices.Count == 0)
        {
            _pageText.Text = string.Empty;
            _dateBlock.Text = string.Empty;
            _contentBlock.Text = "暂无柜台公告";
            _previousButton.IsEnabled = false;
            _nextButton.Content = "关闭";
            NoticePresentationFactory.ApplyNavigationButtonStyle(_nextButton, isPrimary: true);
            return;
        }

        // A null entry is tolerated; its date is shown as 日期未知.
        Notice current = _notices[_currentIndex];
        // The counter is one-based: index 2 of 5 notices shows 第 3/5 条.
        _pageText.Text = $"第 {_currentIndex + 1}/{_notices.Count} 条";
        _dateBlock.Text = FormatNoticeDate(current?.NoticeDate);
        _contentBlock.Text = NoticeTextNormalizer.ToPlainText(current?.Content);
        _previousButton.IsEnabled = _currentIndex > 0;
        // The primary style marks the button once it has turned into 关闭.
        bool isLastPage = _currentIndex >= _notices.Count - 1;
        _nextButton.Content = isLastPage ? "关闭" : "下一条";
        NoticePresentationFactory.ApplyNavigationButtonStyle(_nextButton, isPrimary: isLastPage);
    }

    /// <summary>Plain content host: no restore, and the footer is empty.</summary>
    private sealed class BrokerNoticeContent : GalvaRiaModalDialogContentBase
    {
    }
}
