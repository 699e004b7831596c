/*
 * Builds a fixed-size modal dialog that lists a Counter's trade gateways and lets the user tick
 * one, measure each gateway's latency and confirm the choice. The outer window works out the
 * starting selection, hosts a private content control and wires the footer: the secondary button
 * runs the content's speed test, and the primary button goes through the content's ConfirmAsync.
 * The content keeps one RowItem per ApiInfo and changes those controls in place when the selection
 * changes or a latency result arrives. A confirmed ApiInfo is raised through ApiComplete just
 * before the window closes, while Escape closes the window without raising it.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl.TradeLogin;

public class TradeGatewayConfigWindow : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// Pixel sizes for the dialog and the table. The fixed grid columns add up to 292
    /// (8+20+8+160+8+72+8+8), and the star column gets whatever row width is left.
    /// </summary>
    private const double DialogWidth = 320;
    private const double DialogHeight = 288;
    private const double DialogPadding = 8;
    private const double LayoutGap = 8;
    private const double ContentSlotHeight = 184;
    private const double TableCornerRadius = 6;
    private const double TableVerticalPadding = 4;
    private const double HeaderRowHeight = 24;
    private const double RowHeight = 36;
    private const double CheckIconSize = 16;
    private const double RowHorizontalPadding = 8;
    private const double RowColumnGap = 8;
    private const double CheckColumnWidth = 20;
    private const double ServerColumnWidth = 160;
    private const double SpeedColumnWidth = 72;
    private const double SpeedChipHeight = 19;
    private const double SpeedDotSize = 8;

    /// <summary>
    /// Each brush is looked up in Themes.Brushes on every read rather than cached, so a row always
    /// gets the current theme entry.
    /// </summary>
    private static IBrush DialogBgBrush => Themes.Brushes["Brush.SurfaceTertiary"];
    private static IBrush ListBgBrush => Themes.Brushes["Brush.SurfaceQuinary"];
    private static IBrush LabelBrush => Themes.Brushes["Brush.TextSecondary"];
    private static IBrush ValueBrush => Themes.Brushes["Brush.TextPrimary"];
    private static IBrush AccentBrush => Themes.Brushes["Brush.SurfaceButtonBrand"];
    private static IBrush SubtleSurfaceBrush => Themes.Brushes["Brush.SurfaceButtonBase"];
    private static IBrush SpeedChipBrush => Themes.Brushes["Brush.SurfaceQuaternary"];
    private static IBrush RowHoverBrush => Themes.Brushes["Brush.SurfaceHover"];
    /// <summary>
    /// Dot colours for latency buckets in RunSpeedTestAsync: the first is for fast results, the
    /// warning colour for middling ones, and the last for slow results or timeouts.
    /// </summary>
    private static IBrush SpeedGreenBrush => Themes.Brushes["Brush.DataFall"];
    private static IBrush SpeedOrangeBrush => Themes.Brushes["Brush.StatusWarning100"];
    private static IBrush SpeedRedBrush => Themes.Brushes["Brush.DataRise"];

    private readonly Counter _counter;
    private readonly ITradeGatewaySpeedTestService _tradeGatewaySpeedTestService;
    /// <summary>
    /// Raised with the gateway chosen through the primary footer action, immediately before the
    /// window closes.
    /// </summary>
    public event Action<ApiInfo>? ApiComplete;

    /// <summary>
    /// Used only to seed the content control, which keeps and changes its own copy; this field is
    /// not updated after construction.
    /// </summary>
    private int _selectedApiId;

    public TradeGatewayConfigWindow(Counter counter, ApiInfo? currentApi, ITradeGatewaySpeedTestService tradeGatewaySpeedTestService)
        : base("交易网关配置", null, width: DialogWidth, height: DialogHeight, canResize: false)
    {
        _counter = counter;
        _tradeGatewaySpeedTestService = tradeGatewaySpeedTestService;
        // With currentApi null and a first list entry whose ApiID is 7, the selection starts at 7.
        // With a null or empty list it is -1, which matches no row.
        _selectedApiId = currentApi?.ApiID ?? (counter?.ApiInfos?.Count > 0 ? counter.ApiInfos[0].ApiID : -1);

        MinWidth = DialogWidth;
        MinHeight = DialogHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Runs from the content's ConfirmAsync. Listeners are notified first and the window closes
        // afterwards, so handlers see the choice while the window is still open.
        var dialogContent = new TradeGatewayDialogContent(counter, _selectedApiId, tradeGatewaySpeedTestService, apiInfo =>
        {
            ApiComplete?.Invoke(apiInfo);
            Close();
        });

        // The secondary action awaits the content's speed test and returns false in every branch.
        // The label callback reads SpeedButtonText, so the button text follows the testing state,
        // and it falls back to the idle label for unexpected content.
        ConfigureStandardDialogContent(
            dialogContent,
            GalvaRiaModalDialogFooterConfig.CreateSecondaryPrimary(
                "测速",
                async dialogContent =>
                {
                    if (dialogContent is not TradeGatewayDialogContent content)
                    {
                        return false;
                    }

                    await content.RunSpeedTestAsync();
                    return false;
                },
                "保存",
                dialogContent => dialogContent is TradeGatewayDialogContent content ? content.SpeedButtonText : "测速",
                58,
                32,
                false),
            dialogContent);
        // Escape is marked handled before the window closes, so other handlers do not act on it;
        // ApiComplete is not raised on this path.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    /// <summary>
    /// The owner is the given window when it is visible, otherwise the visible desktop main window,
    /// and otherwise the given window again, which may be null or hidden.
    /// </summary>
    public async Task ShowAppModalAsync(Window? fallbackOwner)
    {
        var owner = fallbackOwner?.IsVisible == true ? fallbackOwner : ResolveApplicationOwner(fallbackOwner);
        await ShowOwnedDialogAsync(this, owner, fallbackOwner);
    }

    /// <summary>
    /// Returns the main window only for a classic desktop lifetime whose MainWindow is visible;
    /// every other case returns the fallback.
    /// </summary>
    private static Window? ResolveApplicationOwner(Window? fallbackOwner)
    {
        return Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow.IsVisible: true } desktop
            ? desktop.MainWindow
            : fallbackOwner;
    }

    /// <summary>
    /// Adds a vertically centred text cell to column col of g. A default weight becomes Normal, and
    /// a null font key becomes FontKeys.Normal.
    /// </summary>
    private static void Cell(Grid g, string text, int col, HorizontalAlignment align, IBrush brush,
        FontWeight weight = default, string? fontSizeKey = null, double lineHeight = 14, Thickness margin = default)
    {
        var tb = new FxTextBlock
        {
            Text = text,
            FontWeight = weight == default ? FontWeight.Normal : weight,
            LineHeight = lineHeight,
            HorizontalAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = brush,
            Margin = margin
        };
        tb.SetFontSizeKey(fontSizeKey ?? FontKeys.Normal);
        Grid.SetColumn(tb, col);
        g.Children.Add(tb);
    }

    /// <summary>
    /// Holds the controls of one data row so that selection and speed results can be applied in
    /// place without rebuilding the list. IsSelected mirrors the check icon's visibility and also
    /// decides whether hover tinting applies.
    /// </summary>
    private class RowItem
    {
        public ApiInfo ApiInfo;
        public Border RowBorder;
        public TextBlock SpeedText;
        public Border SpeedDot;
        public TextBlock NetworkText;
        public Control CheckIcon;
        public bool IsSelected;
    }

    /// <summary>
    /// Owns the table and the selection and testing state. The window reaches it only through
    /// ConfirmAsync, RunSpeedTestAsync and SpeedButtonText.
    /// </summary>
    private sealed class TradeGatewayDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly Counter _counter;
        private readonly ITradeGatewaySpeedTestService _tradeGatewaySpeedTestService;
        private readonly Action<ApiInfo> _onConfirm;
        /// <summary>
        /// One entry per ApiInfo, in list order. Lookups by ApiID use List.Find, which returns the
        /// first row with that id.
        /// </summary>
        private readonly List<RowItem> _rows = [];
        private StackPanel _listPanel;
        /// <summary>
        /// Prevents overlapping speed tests and selects the footer label; it is only changed on the
        /// UI thread.
        /// </summary>
        private bool _isTesting;
        private int _selectedApiId;

        public TradeGatewayDialogContent(Counter counter, int selectedApiId, ITradeGatewaySpeedTestService tradeGatewaySpeedTestService, Action<ApiInfo> onConfirm)
        {
            _counter = counter;
            _tradeGatewaySpeedTestService = tradeGatewaySpeedTestService;
            _selectedApiId = selectedApiId;
            _onConfirm = onConfirm;
            // The table is built once, so servers added to the counter after construction do not
            // appear.
            Content = BuildListArea();
        }

        /// <summary>
        /// Read by the footer's label callback; it shows the in-progress text while _isTesting is
        /// true.
        /// </summary>
        public string SpeedButtonText => _isTesting ? "测速中..." : "测速";

        /// <summary>
        /// Returns a 184-high slot with 8 padding around a rounded, clipped panel. The panel's
        /// vertical scroller holds the header and data rows, so a long list scrolls while the
        /// dialog height stays fixed.
        /// </summary>
        private Control BuildListArea()
        {
            var innerBorder = new Border
            {
                Background = ListBgBrush,
                Padding = new Thickness(0, TableVerticalPadding),
                CornerRadius = new CornerRadius(TableCornerRadius),
                ClipToBounds = true,
            };

            _listPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Background = Brushes.Transparent,
            };

            // _listPanel has to be assigned before BuildDataRows runs, because that method appends
            // each row to it.
            _listPanel.Children.Add(BuildHeaderRow());
            BuildDataRows();

            innerBorder.Child = new FxScrollViewer
            {
                Content = _listPanel,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Background = Brushes.Transparent,
            };

            return new Border
            {
                Height = ContentSlotHeight,
                Padding = new Thickness(DialogPadding),
                Child = innerBorder
            };
        }

        /// <summary>
        /// A null or empty server list leaves only the header row in the table.
        /// </summary>
        private void BuildDataRows()
        {
            var apiList = _counter?.ApiInfos;
            if (apiList == null || apiList.Count == 0)
            {
                return;
            }

            for (int i = 0; i < apiList.Count; i++)
            {
                var api = apiList[i];
                var row = BuildDataRow(api);
                _rows.Add(row);
                _listPanel.Children.Add(row.RowBorder);
            }
        }

        /// <summary>
        /// Nine columns: 0 and 8 are outer padding and 2, 4 and 6 are gaps, so content goes in 1
        /// (check), 3 (server), 5 (speed) and 7 (star-sized, network). Header and data rows share
        /// this layout so their columns line up.
        /// </summary>
        private static Grid MakeRowGrid(double height)
        {
            var g = new Grid { Height = height };
            g.ColumnDefinitions.Add(new ColumnDefinition(RowHorizontalPadding, GridUnitType.Pixel));
            g.ColumnDefinitions.Add(new ColumnDefinition(CheckColumnWidth, GridUnitType.Pixel));
            g.ColumnDefinitions.Add(new ColumnDefinition(RowColumnGap, GridUnitType.Pixel));
            g.ColumnDefinitions.Add(new ColumnDefinition(ServerColumnWidth, GridUnitType.Pixel));
            g.ColumnDefinitions.Add(new ColumnDefinition(RowColumnGap, GridUnitType.Pixel));
            g.ColumnDefinitions.Add(new ColumnDefinition(SpeedColumnWidth, GridUnitType.Pixel));
            g.ColumnDefinitions.Add(new ColumnDefinition(RowColumnGap, GridUnitType.Pixel));
            g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            g.ColumnDefinitions.Add(new ColumnDefinition(RowHorizontalPadding, GridUnitType.Pixel));
            return g;
        }

        private Control BuildHeaderRow()
        {
            var g = MakeRowGrid(HeaderRowHeight);

            // Header labels sit in the same content columns as the data rows, and each label's
            // alignment matches its column's data.
            Cell(g, "服务器", 3, HorizontalAlignment.Left, LabelBrush, FontWeight.Normal, FontKeys.Smallest, 15);
            Cell(g, "连接速度", 5, HorizontalAlignment.Center, LabelBrush, FontWeight.Normal, FontKeys.Smallest, 15);
            Cell(g, "网络状况", 7, HorizontalAlignment.Right, LabelBrush, FontWeight.Normal, FontKeys.Smallest, 15);

            return new Border
            {
                Child = g
            };
        }

        private RowItem BuildDataRow(ApiInfo api)
        {
            // Initial state only; later changes to the selection go through SelectRow.
            bool isSelected = api.ApiID == _selectedApiId;
            var item = new RowItem { ApiInfo = api, IsSelected = isSelected };

            var g = MakeRowGrid(RowHeight);

            item.CheckIcon = new GalvaRiaIcon(FigmaIconKeys.CommonChecked24, "Brush.IconPrimary", "Brush.IconPrimary")
            {
                Width = CheckIconSize,
                Height = CheckIconSize,
                IsVisible = isSelected,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(item.CheckIcon, 1);

            // The label falls back from ApiName to DisplayIP to TradeIP; for example, with an
            // empty name and an empty display IP, the row shows TradeIP.
            string serverText = !string.IsNullOrEmpty(api.ApiName) ? api.ApiName
                                : !string.IsNullOrEmpty(api.DisplayIP) ? api.DisplayIP : api.TradeIP;
            var serverTb = new FxTextBlock
            {
                Text = serverText,
                LineHeight = 18,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Themes.Brushes["Brush.TextHover"]
            };
            serverTb.SetFontSizeKey(FontKeys.Smaller);
            Grid.SetColumn(serverTb, 3);

            // The chip starts with a placeholder and a neutral dot. BuildSpeedChip stores the dot
            // and the text in item so test results can update them later.
            var speedChip = BuildSpeedChip(item, "--", LabelBrush);
            Grid.SetColumn(speedChip, 5);

            item.NetworkText = new FxTextBlock
            {
                Text = "未知",
                LineHeight = 15,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = ValueBrush
            };
            item.NetworkText.SetFontSizeKey(FontKeys.Smallest);
            Grid.SetColumn(item.NetworkText, 7);

            g.Children.Add(item.CheckIcon);
            g.Children.Add(serverTb);
            g.Children.Add(speedChip);
            g.Children.Add(item.NetworkText);

            item.RowBorder = new Border
            {
                Child = g,
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            // The lambda captures this row's id, so a tap selects exactly this gateway.
            item.RowBorder.Tapped += (_, _) =>
            {
                SelectRow(api.ApiID);
            };

            // Only unselected rows get the hover tint; a selected row keeps the transparent
            // background set by SelectRow.
            item.RowBorder.PointerEntered += (_, _) =>
            {
                if (!item.IsSelected)
                {
                    item.RowBorder.Background = RowHoverBrush;
                }
            };

            item.RowBorder.PointerExited += (_, _) =>
            {
                if (!item.IsSelected)
                {
                    item.RowBorder.Background = Brushes.Transparent;
                }
            };

            return item;
        }

        private Control BuildSpeedChip(RowItem item, string text, IBrush stateBrush)
        {
            // A corner radius of half the 8-pixel size makes the dot a circle, and the chip below
            // uses half its 19-pixel height for rounded ends.
            item.SpeedDot = new Border
            {
                Width = SpeedDotSize,
                Height = SpeedDotSize,
                CornerRadius = new CornerRadius(SpeedDotSize / 2),
                Background = stateBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            item.SpeedText = new FxTextBlock
            {
                Text = text,
                LineHeight = 15,
                Foreground = ValueBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            item.SpeedText.SetFontSizeKey(FontKeys.Smallest);

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            panel.Children.Add(item.SpeedDot);
            panel.Children.Add(item.SpeedText);

            return new Border
            {
                Height = SpeedChipHeight,
                Padding = new Thickness(4, 2, 8, 2),
                CornerRadius = new CornerRadius(SpeedChipHeight / 2),
                Background = SpeedChipBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = panel
            };
        }

        /// <summary>
        /// Every row's background is reset because a hovered row that becomes selected no longer
        /// reacts to PointerExited, and its tint would otherwise stay.
        /// </summary>
        private void SelectRow(int apiId)
        {
            _selectedApiId = apiId;
            foreach (var row in _rows)
            {
                row.IsSelected = row.ApiInfo.ApiID == apiId;
                row.CheckIcon.IsVisible = row.IsSelected;
                row.RowBorder.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Returning true follows _onConfirm, which has already raised ApiComplete and closed the
        /// window.
        /// </summary>
        public override Task<bool> ConfirmAsync()
        {
            // If the stored id matches no server (for example -1), the first server is confirmed
            // instead.
            // With no server at all, nothing is confirmed and the dialog stays open.
            var selectedApi = _counter?.ApiInfos?.Find(a => a.ApiID == _selectedApiId)
                               ?? (_counter?.ApiInfos?.Count > 0 ? _counter.ApiInfos[0] : null);
            if (selectedApi == null)
            {
                return Task.FromResult(false);
            }
            _onConfirm(selectedApi);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Returns at once if a test is already running. Otherwise it resets every row to
        /// placeholders, then gives the counter and a per-result callback to the service. Each
        /// result is applied through the UI dispatcher, so the service may report from any thread.
        /// </summary>
        public async Task RunSpeedTestAsync()
        {
            if (_isTesting) return;
            _isTesting = true;
            // Signals the state change so the footer can pick up the in-progress label before any
            // result arrives.
            NotifyDialogStateChanged();

            foreach (var row in _rows)
            {
                row.SpeedText.Text = "--";
                row.SpeedText.Foreground = ValueBrush;
                row.SpeedDot.Background = LabelBrush;
                row.NetworkText.Text = "未知";
                row.NetworkText.Foreground = LabelBrush;
            }

            // Without a service, the reset placeholders remain and the testing state ends
            // immediately.
            if (_tradeGatewaySpeedTestService == null)
            {
                _isTesting = false;
                NotifyDialogStateChanged();
                return;
            }

            // Callback arguments are the gateway id, the latency in milliseconds (a negative value
            // is shown as a timeout) and whether this is the final result.
            Action<int, int, bool> updateRow = (apiId, ms, isLast) =>
            {
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // A result whose id matches no row changes no row, but its isLast flag is
                    // still honoured below.
                    var row = _rows.Find(r => r.ApiInfo.ApiID == apiId);
                    if (row != null)
                    {
                        IBrush stateBrush;
                        string networkText;

                        // Buckets: negative is a timeout, 0 to 99 is fast, 100 to 499 is middling,
                        // and 500 or more is slow. For example, 120 shows "120ms" with the
                        // warning-coloured dot.
                        if (ms < 0)
                        {
                            stateBrush = SpeedRedBrush;
                            networkText = "拥堵";
                            row.SpeedText.Text = "超时";
                        }
                        else if (ms < 100)
                        {
                            stateBrush = SpeedGreenBrush;
                            networkText = "流畅";
                            row.SpeedText.Text = $"{ms}ms";
                        }
                        else if (ms < 500)
                        {
                            stateBrush = SpeedOrangeBrush;
                            networkText = "一般";
                            row.SpeedText.Text = $"{ms}ms";
                        }
                        else
                        {
                            stateBrush = SpeedRedBrush;
                            networkText = "拥堵";
                            row.SpeedText.Text = $"{ms}ms";
                        }

                        row.SpeedText.Foreground = ValueBrush;
                        row.SpeedDot.Background = stateBrush;
                        row.NetworkText.Text = networkText;
                        row.NetworkText.Foreground = ValueBrush;
                    }

                    // The final result ends the testing state as soon as it is applied, without
                    // waiting for the service task to finish.
                    if (isLast)
                    {
                        _isTesting = false;
                        NotifyDialogStateChanged();
                    }
                });
            };

            // Service failures are logged and not rethrown, so the footer's await completes
            // normally.
            try
            {
                await _tradeGatewaySpeedTestService.TestAsync(_counter, updateRow);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"TradeGatewayConfigWindow speed test failed: {ex}");
            }
            finally
            {
                // Clears the testing state whatever the outcome, including when no result was
                // flagged as last or the service threw.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    _isTesting = false;
                    NotifyDialogStateChanged();
                });
            }
        }
    }
}
