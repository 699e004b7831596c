/*
 * Shows a list of company notices one at a time in a resizable modal window that has its own pager
 * instead of a standard footer. The outer window fixes the start size, the minimum size and
 * dispose-on-close behaviour, then hands the notices, the account and its default close action to
 * a nested content class. That content builds a three-row layout of account header, scrollable
 * notice body and pager row, and keeps a current index into the notice list. After each move,
 * RefreshPage rewrites every text and button state from that index. The next button doubles as the
 * close button on the last notice or when the list is empty.
 */
using Avalonia.Controls;
using Avalonia.Media;
using GalvaRia.Model;
using GalvaRia.UI;
using System.Collections.Generic;

namespace GalvaRia.CompositeControl.Trade.PostLogin.Internal;

/// <summary>期商消息通知弹窗</summary>
internal sealed class CompanyNoticeDialog : GalvaRiaModalDialogWindow
{
    private const double DialogWidth = 800;
    private const double DialogHeight = 560;

    public CompanyNoticeDialog(IReadOnlyList<CompanyNotice> notices, BrokerAccount account)
        : base(title: "期商消息通知", content: null, width: DialogWidth, height: DialogHeight, canResize: true, closeMode: GalvaRiaWindowCloseMode.Dispose)
    {
        // The minimum size keeps the header, body and pager usable when the window is shrunk below
        // its 800 by 560 start size.
        MinWidth = 620;
        MinHeight = 460;
        // A null list becomes an empty array so the content can rely on a non-null list and show
        // its empty state; CloseByDefault is passed in so the content's last-page button can close
        // the window.
        CompanyNoticeDialogContent content = new CompanyNoticeDialogContent(notices ?? Array.Empty<CompanyNotice>(), account, CloseByDefault);
        // The footer config is empty because navigation lives in the content's own pager row.
        ConfigureStandardDialogContent(
            content,
            GalvaRiaModalDialogFooterConfig.CreateNone(),
            content);
    }

    /// <summary>
    /// Holds the pager state: _currentIndex stays between 0 and Count - 1 when there are notices,
    /// and stays 0 when there are none.
    /// </summary>
    private sealed class CompanyNoticeDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly IReadOnlyList<CompanyNotice> _notices;
        private readonly Action _closeDialog;
        private readonly FxTextBlock _pageText;
        private readonly FxTextBlock _noticeTitleBlock;
        private readonly FxTextBlock _timeBlock;
        private readonly FxTextBlock _contentBlock;
        private readonly FxButton _previousButton;
        private readonly FxButton _nextButton;

        private int _currentIndex;

        public CompanyNoticeDialogContent(IReadOnlyList<CompanyNotice> notices, BrokerAccount account, Action closeDialog)
        {
            _notices = notices;
            _closeDialog = closeDialog;

            _pageText = CreatePageText();
            _noticeTitleBlock = CreateTitleText();
            _timeBlock = CreateTimeText();
            _contentBlock = CreateContentText();
            // The next button's label and look set here are replaced by RefreshPage, which
            // restyles it on every page change.
            _previousButton = CreateNavigationButton("上一条");
            _nextButton = CreateNavigationButton("下一条");

            _previousButton.Click += (_, _) => SwitchPage(-1);
            // On the last notice the next button closes the dialog instead of paging; with an
            // empty list Count - 1 is -1, so index 0 also takes the close path.
            _nextButton.Click += (_, _) =>
            {
                if (_currentIndex >= _notices.Count - 1)
                {
                    _closeDialog();
                    return;
                }
                SwitchPage(1);
            };

            Content = BuildContent(account);
            // Called once here so the first notice, or the empty state, is in place before the
            // window opens.
            RefreshPage();
        }

        private Control BuildContent(BrokerAccount account)
        {
            FxTextBlock headerText = new FxTextBlock
            {
                Text = BuildHeader(account),
                Margin = new Avalonia.Thickness(0, 0, 0, 8)
            };
            headerText.SetForegroundKey("Brush.TextSecondary");
            headerText.SetFontSizeKey(GalvaRia.UI.FontKeys.Normal);

            // Horizontal scrolling is disabled so the title, time and content are measured against
            // the viewport width and scroll only vertically.
            FxScrollViewer scrollViewer = new FxScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = new Avalonia.Controls.StackPanel
                {
                    Children =
                    {
                        _noticeTitleBlock,
                        _timeBlock,
                        _contentBlock
                    }
                }
            };

            FxBorder noticeBody = new FxBorder
            {
                Padding = new Avalonia.Thickness(16),
                CornerRadius = new Avalonia.CornerRadius(8),
                BorderThickness = new Avalonia.Thickness(1),
                Child = scrollViewer
            };
            noticeBody.SetBackgroundKey("Brush.SurfaceSecondary");
            noticeBody.SetBorderBrushKey("Brush.Border04");

            // The page text sits in the star column and takes the remaining width, which pushes
            // both buttons to the right edge.
            Grid footerGrid = new FxGrid
            {
                Margin = new Avalonia.Thickness(0, 20, 0, 0),
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 12,
                Children =
                {
                    _pageText,
                    _previousButton,
                    _nextButton
                }
            };

            Grid.SetColumn(_pageText, 0);
            Grid.SetColumn(_previousButton, 1);
            Grid.SetColumn(_nextButton, 2);

            Grid.SetRow(headerText, 0);
            Grid.SetRow(noticeBody, 1);
            Grid.SetRow(footerGrid, 2);

            // Rows Auto, star, Auto give the header and pager their natural heights and leave all
            // remaining height, including after a resize, to the notice body.
            return new FxGrid
            {
                Margin = new Avalonia.Thickness(0),
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children =
                {
                    headerText,
                    noticeBody,
                    footerGrid
                }
            };
        }

        private static string BuildHeader(BrokerAccount account)
        {
            return NoticePresentationFactory.BuildHeader(account);
        }

        private void SwitchPage(int step)
        {
            // With no notices the upper bound would be -1, below the lower bound of 0, which
            // Math.Clamp rejects, so the call is skipped.
            if (_notices.Count == 0)
                return;

            // Clamping leaves the index in place for previous on the first notice and next past
            // the end; with 5 notices, index 4 plus 1 stays 4.
            _currentIndex = Math.Clamp(_currentIndex + step, 0, _notices.Count - 1);
            RefreshPage();
        }

        private void RefreshPage()
        {
            // The empty state disables previous and turns next into the primary close button,
            // which the click handler routes to closing the dialog.
            if (_notices.Count == 0)
            {
                _noticeTitleBlock.Text = "暂无期商通知";
                _pageText.Text = string.Empty;
                _timeBlock.Text = string.Empty;
                _contentBlock.Text = string.Empty;
                _previousButton.IsEnabled = false;
                _nextButton.Content = "关闭";
                _nextButton.Variant = GalvaRiaButtonVariant.Primary;
                ApplyNavigationButtonStyle(_nextButton, isPrimary: true);
                return;
            }

            CompanyNotice current = _notices[_currentIndex];
            // The position is shown 1-based: index 2 of 5 notices displays 3/5.
            _pageText.Text = $"第 {_currentIndex + 1}/{_notices.Count} 条";
            // The title and content go through the same plain-text normalizer used for broker
            // notices; a blank title falls back to a generic title and a blank time to an
            // unknown-time label.
            string displayTitle = NoticeTextNormalizer.ToPlainText(current.Title);
            _noticeTitleBlock.Text = string.IsNullOrWhiteSpace(displayTitle) ? "期商通知" : displayTitle;
            _timeBlock.Text = string.IsNullOrWhiteSpace(current.CTime) ? "发布时间未知" : current.CTime;
            _contentBlock.Text = NoticeTextNormalizer.ToPlainText(current.Content);
            _previousButton.IsEnabled = _currentIndex > 0;

            // Each refresh resets both the label and the style of the next button, so moving back
            // from the last notice restores its ordinary look.
            bool isLastPage = _currentIndex >= _notices.Count - 1;
            _nextButton.Content = isLastPage ? "关闭" : "下一条";
            _nextButton.Variant = isLastPage ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Default;
            ApplyNavigationButtonStyle(_nextButton, isPrimary: isLastPage);
        }

        private static FxTextBlock CreatePageText()
        {
            return NoticePresentationFactory.CreatePageText();
        }

        private static FxTextBlock CreateTitleText()
        {
            FxTextBlock textBlock = new FxTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(0, 0, 0, 8)
            };
            textBlock.SetForegroundKey("Brush.TextPrimary");
            textBlock.SetFontSizeKey(GalvaRia.UI.FontKeys.Normal);
            textBlock.FontWeight = FontWeight.SemiBold;
            return textBlock;
        }

        private static FxTextBlock CreateTimeText()
        {
            FxTextBlock textBlock = new FxTextBlock
            {
                Margin = new Avalonia.Thickness(0, 0, 0, 12)
            };
            textBlock.SetForegroundKey("Brush.TextSecondary");
            textBlock.SetFontSizeKey(GalvaRia.UI.FontKeys.Small);
            return textBlock;
        }

        private static FxTextBlock CreateContentText()
        {
            return NoticePresentationFactory.CreateContentText();
        }

        private static FxButton CreateNavigationButton(string text)
        {
            return NoticePresentationFactory.CreateNavigationButton(text);
        }

        private static void ApplyNavigationButtonStyle(FxButton button, bool isPrimary)
        {
            NoticePresentationFactory.ApplyNavigationButtonStyle(button, isPrimary);
        }
    }
}
