/*
 * Builds and drives the sector-rotation panel of the Hushenjing lists page: a toolbar of span,
 * metric and side combo boxes plus search and a more-menu, a status row with a retry button, and a
 * host that RenderRotation fills. Toolbar changes update the shared _rotation* fields and persist
 * them, then either re-render the data already held or restart loading through StartRotationLoad.
 * StartRotationLoad clears the cached results and launches LoadRotationAsync under a fresh version
 * number; the load reads an official rotation snapshot or, for sector kinds without one, a paged
 * block catalog plus per-sector daily values, and results from a superseded version, a cancelled
 * token or a disposed page are dropped. BuildRotation must run before any load, since the load
 * path dereferences the host and status controls it creates.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using GalvaRia.UI;
using GalvaRia.Logging;
using GalvaRia.Interface.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;
using GalvaRia.Workspace;
using IOPath = System.IO.Path;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Events;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Product.Pages
{
    internal sealed partial class HushenjingListsPage : UserControl, IDisposable, IMarketNavigationPage
    {
        /// <summary>
        /// Resets every cached rotation result and the search filter, then puts the filter controls
        /// into _rotationToolbar and returns a dock panel. The panel's bottom row holds the status
        /// text and retry button, and the host that rendered tables go into fills the rest.
        /// </summary>
        private Control BuildRotation()
        {
            _rotationData = null;
            _rotationRatioCounts = null;
            _rotationDailyRanks = null;
            _rotationSectors = new Dictionary<string, Security>(StringComparer.Ordinal);
            _rotationFilter = string.Empty;
            _rotationNoMatches = false;
            var root = new FxDockPanel { };
            // The span box starts on the index of _rotationDays within RotationDayChoices. A value
            // not in that list gives -1, which leaves nothing selected until the user picks a
            // span.
            var span = CreateRotationFilter(HushenjingListModel.RotationSpanOptions,
                Array.IndexOf(HushenjingListModel.RotationDayChoices, _rotationDays), null, widthFollowsSelection: true);
            var metric = CreateRotationFilter(HushenjingListModel.RotationMetricOptions, _rotationMetricIndex, null, widthFollowsSelection: true);
            var side = CreateRotationFilter(HushenjingListModel.RotationSideOptions, _rotationAscending ? 1 : 0, null, widthFollowsSelection: true);
            // Changing the span never reloads. It re-renders from the data already held, which the
            // fallback load sizes for the largest span choice.
            span.SelectionChanged += (_, _) =>
            {
                if (span.SelectedIndex < 0)
                {
                    return;
                }
                _rotationDays = HushenjingListModel.RotationDayChoices[span.SelectedIndex];
                PersistRotationState();
                RenderRotation();
            };
            metric.SelectionChanged += (_, _) =>
            {
                // Reselecting the current metric is ignored, so only a real change triggers a
                // reload. A reload is needed because the metric picks which field is read.
                if (metric.SelectedIndex < 0 || metric.SelectedIndex == _rotationMetricIndex)
                {
                    return;
                }
                _rotationMetricIndex = metric.SelectedIndex;
                PersistRotationState();
                StartRotationLoad();
            };
            side.SelectionChanged += (_, _) =>
            {
                if (side.SelectedIndex < 0)
                {
                    return;
                }
                // Index 1 means ascending, matching how the box was initialised from
                // _rotationAscending.
                _rotationAscending = side.SelectedIndex == 1;
                PersistRotationState();
                // 官方轮动来源切换上/下榜需重新读取；其余来源本地重排即可。
                if (HushenjingRotationSource.TypeFor(_sectorKind) != null)
                {
                    StartRotationLoad();
                }
                else
                {
                    RenderRotation();
                }
            };
            // Clicking retry goes through StartRotationLoad, which takes a new version, so any
            // earlier load still running is discarded when it finishes.
            var retry = new FxButton { Content = "重试", IsVisible = false };
            _rotationRetry = retry;
            retry.Click += (_, _) => StartRotationLoad();
            _rotationStatus = new FxTextBlock { Text = "正在读取板块行情…", FontSize = 12, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            _rotationStatus.SetForegroundKey("Brush.TextTertiary");
            var rotationSearchBox = new FxTextBox
            {
                Width = 120,
                PlaceholderText = "名称/代码",
                IsVisible = false,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            Avalonia.Automation.AutomationProperties.SetName(rotationSearchBox, "轮动板块名称或代码搜索");
            _rotationSearchBox = rotationSearchBox;
            // Every text change stores the trimmed filter and re-renders locally; null text counts
            // as empty.
            rotationSearchBox.TextChanged += (_, _) =>
            {
                _rotationFilter = rotationSearchBox.Text?.Trim() ?? string.Empty;
                RenderRotation();
            };
            var searchButton = CreateRotationIconButton(IconKeys.CommonSearch, "搜索板块");
            searchButton.Click += (_, _) =>
            {
                // Hiding the box also clears its text, which raises TextChanged and so drops the
                // filter and re-renders the full list.
                rotationSearchBox.IsVisible = !rotationSearchBox.IsVisible;
                if (rotationSearchBox.IsVisible)
                {
                    rotationSearchBox.Focus();
                }
                else
                {
                    rotationSearchBox.Text = string.Empty;
                }
            };
            var more = CreateRotationIconButton(IconKeys.CommonEllipsis, "更多");
            var moreMenu = new FxContextMenu { Variant = FxContextMenuVariant.Default, Placement = PlacementMode.BottomEdgeAlignedRight };
            // On macOS, once the menu is attached and its parent popup exists, that popup is
            // switched to the overlay layer.
            if (OperatingSystem.IsMacOS())
            {
                moreMenu.AttachedToLogicalTree += (_, _) =>
                {
                    if (moreMenu.Parent is Popup popup)
                    {
                        popup.ShouldUseOverlayLayer = true;
                    }
                };
            }
            var showConstituents = new FxMenuItem { Header = "显示成分股列表", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _showConstituents };
            showConstituents.Click += (_, _) =>
            {
                // Only the visibility flag changes here; the loaded rotation data is kept.
                _showConstituents = showConstituents.IsChecked;
                ApplyConstituentsVisibility();
            };
            var refreshItem = new FxMenuItem { Header = "刷新" };
            refreshItem.Click += (_, _) => StartRotationLoad();
            var expandItem = new FxMenuItem { Header = "最大化" };
            expandItem.Click += (_, _) =>
            {
                // The menu is closed first, then the table panel is maximized.
                moreMenu.Close();
                _body.MaximizeTablePanel();
            };
            moreMenu.Items.Add(showConstituents);
            moreMenu.Items.Add(refreshItem);
            moreMenu.Items.Add(expandItem);
            more.ContextMenu = moreMenu;
            more.Click += (_, _) => moreMenu.Open(more);
            var controls = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(8, 4, 8, 4),
                Children =
                {
                    span,
                    CreateRotationFilterSeparator(),
                    metric,
                    CreateRotationFilterSeparator(),
                    side,
                    CreateRotationFilterSeparator(),
                    searchButton,
                    rotationSearchBox,
                    more,
                },
            };
            // The filters go into the shared toolbar control, not into the returned panel.
            _rotationToolbar.Content = controls;
            // DockPanel lays out children in the order they are added. The bottom status row and
            // its right-docked retry button therefore go in before _rotationHost, which is added
            // last and fills the remaining space.
            DockPanel.SetDock(retry, Dock.Right);
            var statusRow = new FxDockPanel { };
            statusRow.Children.Add(retry);
            statusRow.Children.Add(_rotationStatus);
            DockPanel.SetDock(statusRow, Dock.Bottom);
            root.Children.Add(statusRow);
            _rotationHost = new FxContentControl { Padding = new Thickness(0) };
            root.Children.Add(_rotationHost);
            // This must come after _rotationHost and _rotationStatus are assigned, because
            // StartRotationLoad dereferences the host with a null-forgiving operator.
            StartRotationLoad();
            return root;
        }

        /// <summary>
        /// Builds a compact auto-width combo box over the given option strings. A null fontKey
        /// falls back to FontKeys.Smaller for both the item font and the selection font resource.
        /// </summary>
        private static FxComboBox CreateRotationFilter(IReadOnlyList<string> options, int selectedIndex,
            string fontKey = null, bool widthFollowsSelection = false)
        {
            var filter = new FxComboBox
            {
                Variant = FxComboBoxVariant.TextMedium,
                ItemVariant = FxItemVariant.Default,
                ItemsSource = options,
                SelectedIndex = selectedIndex,
                Width = double.NaN,
                MinWidth = 32,
                ExpandSelectionContentIntoGlyphColumn = true,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Padding = new Thickness(4, 0),
                ItemConfig = new FxItemConfig { FontSizeKey = fontKey ?? FontKeys.Smaller, PaddingXKey = ComponentMetricKeys.PaddingMd },
            };
            // The selection box shows the selected option itself in a text block, bound through
            // the "." path.
            filter.SelectionBoxItemTemplate = new FuncDataTemplate<object>((_, _) =>
            {
                var text = new FxTextBlock
                {
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                };
                text.Bind(FxTextBlock.TextProperty, new Avalonia.Data.Binding("."));
                return text;
            });
            // These resource overrides shrink the glyph, padding and radius and set the theme's
            // minimum width to zero. Together with Width NaN, this lets the box size to its
            // content, down to MinWidth 32.
            filter.Resources[FxComponentThemeTokens.MetricKey("avalonia.datetime.comboBox.text.medium", "IconSize")] = 8d;
            filter.Resources[FxComponentThemeTokens.MetricKey("avalonia.datetime.comboBox.text.medium", "FontSize")] = Themes.Fonts[fontKey ?? FontKeys.Smaller];
            filter.Resources[FxComponentThemeTokens.MetricKey("avalonia.datetime.comboBox.text.medium", "Padding.X")] = 4.0;
            filter.Resources[FxComponentThemeTokens.MetricKey("avalonia.datetime.comboBox.text.medium", "Radius.Medium")] = 4.0;
            filter.Resources["ComboBoxThemeMinWidth"] = 0d;

            filter.Classes.Add("rotation-filter");
            // This style targets only the drop-down glyph in this box's template. It fixes the
            // glyph at 8 by 8 and takes its margin from the RotationFilter.GlyphMargin resource.
            filter.Styles.Add(new Avalonia.Styling.Style(selector => selector
                .OfType<ComboBox>()
                .Class("fx-combobox")
                .Class("rotation-filter")
                .Template()
                .OfType<PathIcon>()
                .Name("DropDownGlyph"))
            {
                Setters =
                {
                    new Avalonia.Styling.Setter(Avalonia.Layout.Layoutable.MarginProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("RotationFilter.GlyphMargin")),
                    new Avalonia.Styling.Setter(Avalonia.Layout.Layoutable.WidthProperty, 8d),
                    new Avalonia.Styling.Setter(Avalonia.Layout.Layoutable.HeightProperty, 8d),
                },
            });

            filter.SelectionChanged += (_, _) => { };
            // The drop-down brushes are registered with BindThemeTokens and also set directly
            // below, so they apply to the new box at once.
            filter.BindThemeTokens(() =>
            {
                filter.SetDropDownBackgroundKey("Brush.SurfaceTertiary");
                filter.SetDropDownBorderBrushKey("Brush.Border12");
                filter.SetDropDownBorderThicknessMetric(ComponentMetricKeys.BorderSm);
            });
            filter.SetDropDownBackgroundKey("Brush.SurfaceTertiary");
            filter.SetDropDownBorderBrushKey("Brush.Border12");
            filter.SetDropDownBorderThicknessMetric(ComponentMetricKeys.BorderSm);
            return filter;
        }

        /// <summary>
        /// A 1 by 12 divider placed between toolbar filters.
        /// </summary>
        private static Control CreateRotationFilterSeparator()
        {
            var separator = new FxBorder
            {
                Width = 1,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            separator.SetBackgroundKey("Brush.Divider12");
            return separator;
        }

        /// <summary>
        /// A borderless 24 by 24 ghost button with a 16-pixel icon and the given tooltip, used for
        /// the search and more buttons.
        /// </summary>
        private static FxButton CreateRotationIconButton(string iconKey, string tip)
        {
            var button = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Ghost,
                IconKey = iconKey,
                Width = 24,
                MinWidth = 24,
                Height = 24,
                MinHeight = 24,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                IconSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(button, tip);
            return button;
        }

        /// <summary>
        /// Adds the linked sector to the stock watch list. The field is copied to a local first, so
        /// the check and the add use the same sector. A null or bad sector, or a missing watch-list
        /// service, returns without doing anything, and any failure is logged instead of thrown.
        /// </summary>
        private async Task AddLinkedSectorToWatchListAsync()
        {
            var sector = _linkedSector;
            if (Security.IsNullOrBad(sector))
            {
                return;
            }
            try
            {
                var watch = GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<GalvaRia.Interface.WatchList.IWatchListService>();
                if (watch is null)
                {
                    return;
                }
                await watch.AddAsync(sector, GalvaRia.Interface.WatchList.WatchListType.StockWatchList, true);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[{nameof(HushenjingListsPage)}] 板块加自选失败: {ex}");
            }
        }

        /// <summary>
        /// Clears the cached name cells, the host content and every cached rotation result,
        /// refreshes the trading date and member list, and shows the loading text. It then launches
        /// LoadRotationAsync without awaiting it.
        /// </summary>
        private void StartRotationLoad()
        {
            _rotationNameCells.Clear();
            _rotationHost!.Content = null;
            _rotationData = null;
            _rotationRatioCounts = null;
            _rotationDailyRanks = null;
            _rotationError = string.Empty;
            _rotationDates = Array.Empty<DateTime>();
            _rotationNoMatches = false;
            UpdateRotationTradingDate();
            RefreshRotationMembers();
            if (_rotationStatus is not null)
            {
                _rotationStatus.Text = "正在读取板块行情…";
            }
            // _rotationVersion.Next() gives this load a new version, so any older load still in
            // flight fails its IsCurrent check and leaves the fields alone. The token comes from
            // _linkCts, so cancelling that source also stops the load.
            _ = LoadRotationAsync(_linkCts.Token, _rotationVersion.Next());
        }

        /// <summary>
        /// Loads rotation data for the current metric and side. It assigns the _rotation* fields
        /// and calls RenderRotation only if the page is not disposed, the token is not cancelled
        /// and the version is still current.
        /// </summary>
        private async Task LoadRotationAsync(CancellationToken token, long version)
        {
            // The metric index selects the quote field that both load paths use.
            string field = HushenjingListModel.RotationMetricFields[_rotationMetricIndex];
            string officialType = HushenjingRotationSource.TypeFor(_sectorKind);
            // Kinds with an official rotation type read one snapshot carrying values, ratio
            // counts, daily ranks and sectors together. This path reports zero failed sectors and
            // a complete catalog.
            if (officialType != null)
            {
                try
                {
                    var snap = await HushenjingRotationSource.ReadAsync(officialType, field, _rotationAscending, token);
                    if (_disposed || token.IsCancellationRequested || !_rotationVersion.IsCurrent(version))
                    {
                        return;
                    }
                    _rotationDailyRanks = snap.DailyRanks;
                    _rotationData = snap.Values;
                    _rotationRatioCounts = snap.RatioCounts;
                    _rotationSectors = snap.Sectors;
                    _rotationFailed = 0;
                    _rotationTotal = snap.Sectors.Count;
                    _rotationCatalogComplete = true;
                    RenderRotation();
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    if (_disposed || token.IsCancellationRequested || !_rotationVersion.IsCurrent(version))
                    {
                        return;
                    }
                    _rotationStatus!.Text = "板块轮动数据读取失败：" + ex.Message + "，可点击重试";
                }
                return;
            }
            var quote = _hooks.QuoteCore();
            // A sector kind with no mapped block falls back to the jalsavan_hszs_bk catalog.
            var catalogBlock = HushenjingListModel.SectorKindBlock(_sectorKind) ?? Blocks.jalsavan_hszs_bk;
            var daily = new Dictionary<string, IReadOnlyDictionary<string, double>>(StringComparer.Ordinal);
            var sectorsByName = new Dictionary<string, Security>(StringComparer.Ordinal);
            int failed = 0;
            int total = 0;
            bool catalogComplete = true;
            string error = string.Empty;
            try
            {
                // A missing quote service is thrown here so the general catch below turns it into
                // error text.
                if (quote is null)
                {
                    throw new InvalidOperationException("行情服务不可用");
                }
                // The catalog is read in pages of CatalogPageSize; each page asks MarketBoardProbe
                // for count sectors of the block from offset begin, sorted ascending by full code.
                // catalogFinished records whether every page was read.
                var (outcome, list, catalogFinished) = await HushenjingListModel.ReadCatalogAsync(async (begin, count) =>
                    await MarketBoardProbe.RunAsync(
                        catalogBlock,
                        count,
                        QuoteFields.full_code,
                        SortOrder.Ascending,
                        begin),
                    HushenjingListModel.CatalogPageSize);
                catalogComplete = catalogFinished;
                // An empty catalog is not thrown. Its outcome is turned into error text, and the
                // empty result is still posted.
                if (list.Count == 0)
                {
                    error = MarketBoardStateView.ResolveText("板块", outcome);
                }
                total = list.Count;
                // At most six sectors are fetched at the same time.
                using var gate = new SemaphoreSlim(6);
                // 逐日板块值固定按轮动天数选项中的最大值取数，切换时长复用同一行情窗口。
                int bars = HushenjingListModel.RotationDayChoices.Max() + 1;
                await Task.WhenAll(list.Select(async sector =>
                {
                    // The wait sits outside the try. A wait cancelled before a slot is taken never
                    // reaches the finally, so it never releases a slot it does not hold.
                    await gate.WaitAsync(token);
                    try
                    {
                        // A sector whose name lookup yields null is keyed by its code text.
                        string name = await SectorSnapshot.NameAsync(quote, sector) ?? sector.Code.ToString();
                        var values = await SectorSnapshot.DailyRotationValuesAsync(quote, sector, bars, field);
                        // The lock guards both dictionaries and the failure count, which all
                        // parallel tasks share. Sectors are keyed by name, so two sectors with the
                        // same name keep only the last one written. A sector that returns no
                        // values counts as failed.
                        lock (daily)
                        {
                            if (values.Count > 0)
                            {
                                daily[name] = values;
                                sectorsByName[name] = sector;
                            }
                            else
                            {
                                failed++;
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so that Task.WhenAll faults with it and the
                        // outer catch returns without posting anything.
                        throw;
                    }
                    catch (Exception)
                    {
                        // Any other per-sector error only adds to the failure count, and the
                        // remaining sectors continue.
                        lock (daily)
                        {
                            failed++;
                        }
                    }
                    finally
                    {
                        gate.Release();
                    }
                }));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Errors from the quote check or the catalog read land here. Per-sector errors
                // were already absorbed above, so the result posted with this message is empty.
                error = "板块轮动数据读取失败：" + ex.Message;
            }
            if (token.IsCancellationRequested)
            {
                return;
            }
            // Results are applied on the UI thread. The disposed, cancelled and version checks run
            // again there, because any of them may have changed while the post was queued.
            Dispatcher.UIThread.Post(() =>
            {
                if (_disposed || token.IsCancellationRequested || !_rotationVersion.IsCurrent(version))
                {
                    return;
                }
                // The dictionaries built above are assigned directly to the fields.
                _rotationData = daily;
                _rotationSectors = sectorsByName;
                _rotationFailed = failed;
                _rotationTotal = total;
                _rotationCatalogComplete = catalogComplete;
                _rotationError = error;
                RenderRotation();
            });
        }
    }
}
