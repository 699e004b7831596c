/*
 * Provides a pinned month-section header that can be shown over the top of a scrolling option T
 * board. Through UpdateFrom it mirrors whichever MonthGroupPanel it is given. The mirrored state
 * covers the expiry text, badges, expansion arrow and background, and the call and put side
 * labels. A left click toggles that panel's expansion and repaints the header to match. The header
 * stays hidden until a caller sets IsVisible, and clicks do nothing until UpdateFrom has supplied
 * a panel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Widgets.OptionT
{
    internal sealed class StickySectionHeader : Border
    {
        private readonly GalvaRiaIcon _arrowIcon;
        private readonly TextBlock _expiryDateText;
        private readonly StackPanel _monthStateBadgeHost;
        private readonly TextBlock _daysLeftText;
        private readonly TextBlock _historyVolatilityText;
        private readonly TextBlock _callSideLabel;
        private readonly TextBlock _putSideLabel;
        /// <summary>
        /// Sits beneath the content in a shared grid cell. It carries the expansion-dependent brush
        /// and ignores hit testing, so presses reach the header.
        /// </summary>
        private readonly Border _backgroundOverlay;
        /// <summary>
        /// Panel last passed to UpdateFrom. It stays null until the first UpdateFrom call, and
        /// every click acts on it.
        /// </summary>
        private MonthGroupPanel? _currentPanel;

        public StickySectionHeader()
        {
            Height = 28;
            this.BindBackgroundBrush("Brush.SurfaceSecondary");
            Cursor = new Cursor(StandardCursorType.Hand);

            _backgroundOverlay = new Border
            {
                IsHitTestVisible = false
            };

            _arrowIcon = new GalvaRiaIcon(
                FigmaIconKeys.CommonArrowDown12,
                "Brush.IconSecondary",
                "Brush.IconActive")
            {
                VerticalAlignment = VerticalAlignment.Center,
                SizePattern = IconSizePattern.Middle,
                IsHitTestVisible = false
            };

            _expiryDateText = OptionTSectionHeaderVisuals.CreateHeaderTitleText(string.Empty);
            _monthStateBadgeHost = OptionTSectionHeaderVisuals.CreateMonthStateBadgeHost();
            _daysLeftText = OptionTSectionHeaderVisuals.CreateBadgeText();
            var daysLeftBadge = OptionTSectionHeaderVisuals.CreateBadge(_daysLeftText);
            _historyVolatilityText = OptionTSectionHeaderVisuals.CreateBadgeText();
            var historyVolatilityBadge = OptionTSectionHeaderVisuals.CreateBadge(_historyVolatilityText);

            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            stack.SetSpacingMetric(ComponentMetricKeys.GapXs);
            stack.BindThemeTokens(() =>
            {
                stack.Height = Themes.Fonts[LineHeightKeys.Height18];
            }, LineHeightKeys.Height18);

            stack.Children.Add(_arrowIcon);
            stack.Children.Add(_expiryDateText);
            stack.Children.Add(daysLeftBadge);
            stack.Children.Add(historyVolatilityBadge);
            stack.Children.Add(_monthStateBadgeHost);

            _callSideLabel = OptionTSectionHeaderVisuals.CreateSideHeaderLabel("认购(C)", HorizontalAlignment.Right);
            _putSideLabel = OptionTSectionHeaderVisuals.CreateSideHeaderLabel("认沽(P)", HorizontalAlignment.Left);

            var grid = OptionTSectionHeaderVisuals.CreateHeaderGrid(stack, _callSideLabel, _putSideLabel);
            Child = CreateLayeredHeaderContent(grid);
            // Starts hidden and drawn at a raised ZIndex. Showing it and placing it over sibling
            // content is left to the owner.
            IsVisible = false;
            ZIndex = 10;
            VerticalAlignment = VerticalAlignment.Top;
            HorizontalAlignment = HorizontalAlignment.Stretch;

            // Registered in the tunnel phase, so the header sees the press before any child
            // element.
            AddHandler(PointerPressedEvent, OnStickyPressed, RoutingStrategies.Tunnel);
        }

        /// <summary>
        /// Copies the section texts and badge flags from the panel. In single-month mode the expand
        /// arrow is hidden and the cursor becomes a plain arrow. The up arrow, the expanded
        /// background and the side labels all appear only while the group is expanded.
        /// </summary>
        public void UpdateFrom(MonthGroupPanel panel)
        {
            var isSingleMonthMode = panel.IsSingleMonthMode;
            _arrowIcon.IsVisible = !isSingleMonthMode;
            _arrowIcon.IconKey = panel.IsGroupExpanded
                ? FigmaIconKeys.CommonArrowUp12
                : FigmaIconKeys.CommonArrowDown12;
            _expiryDateText.Text = panel.SectionExpiryDateText;
            _daysLeftText.Text = panel.SectionDaysLeftText;
            _historyVolatilityText.Text = panel.SectionHistoryVolatilityText;
            OptionTSectionHeaderVisuals.RefreshMonthStateBadges(
                _monthStateBadgeHost,
                panel.SectionHasSerialMonthBadge,
                panel.SectionHasMainMonthBadge);
            _currentPanel = panel;
            ApplyHeaderBackground(panel.IsGroupExpanded);
            ApplySideLabels(panel.IsGroupExpanded);
            Cursor = new Cursor(isSingleMonthMode ? StandardCursorType.Arrow : StandardCursorType.Hand);
        }

        private void OnStickyPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button toggles; other buttons pass through unhandled.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // Toggles first, then reads IsGroupExpanded back from the panel. The arrow, background
            // and labels therefore show the panel's new state instead of assuming a flip.
            _currentPanel?.ToggleExpansion();

            if (_currentPanel != null)
            {
                _arrowIcon.IconKey = _currentPanel.IsGroupExpanded
                    ? FigmaIconKeys.CommonArrowUp12
                    : FigmaIconKeys.CommonArrowDown12;
                ApplyHeaderBackground(_currentPanel.IsGroupExpanded);
                ApplySideLabels(_currentPanel.IsGroupExpanded);
            }

            // Marked handled even when no panel is set, so the press is not routed further.
            e.Handled = true;
        }

        private void ApplyHeaderBackground(bool isExpanded)
        {
            _backgroundOverlay.BindBackgroundBrush(isExpanded
                ? "Brush.SurfaceTertiary2"
                : "Brush.SurfaceQuaternary");
        }

        private void ApplySideLabels(bool isExpanded)
        {
            _callSideLabel.IsVisible = isExpanded;
            _putSideLabel.IsVisible = isExpanded;
        }

        private Grid CreateLayeredHeaderContent(Control content)
        {
            var contentHost = new Border { Child = content };
            contentHost.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm);

            // Overlay is added before the padded content, so it renders underneath it. Both fill
            // the same single cell.
            var root = new Grid();
            root.Children.Add(_backgroundOverlay);
            root.Children.Add(contentHost);

            return root;
        }
    }
}
