/*
 * Provides a fixed-size modal dialog for picking up to three securities to overlay on a chart. A
 * left panel lists candidate contracts in collapsible groups: a group of recent codes, the watch
 * list, and futures per exchange. The search box filters those groups and also feeds a KeyboardElf
 * popup. A right panel lists the current overlays with remove buttons. The caller seeds overlays
 * through SetOverlaidSecurities, and SecuritySelected and SecurityRemoved fire as each item is
 * added, removed or cleared. The recent-code list is static and lock-guarded, so every instance
 * shares it and it outlives a closed dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart
{
    public class SecurityOverlayDialog : GalvaRiaModalDialogWindow, CalreVioModalDialogContent
    {
        /// <summary>
        /// Cap on simultaneous overlays. OnContractTapped rejects additions once the list holds
        /// this many, and the right panel header shows the count against it, for example 2/3.
        /// </summary>
        private const int MaxOverlays = 3;
        /// <summary>
        /// Length cap of the shared recent-code list. RememberRecentOverlayCode inserts at the
        /// front and then trims every entry from index 8 onward.
        /// </summary>
        private const int MaxRecentOverlayCodes = 8;
        private const double DialogWidth = 480;
        private const double DialogHeight = 396;
        private const double ContentSlotHeight = 292;
        private const double ListItemHeight = 32;
        private const string RecentGroupName = "最近使用";

        /// <summary>
        /// Backing delegate for the Cancelled event. The Closed handler invokes it unconditionally,
        /// so it fires on every close, whichever button or path closed the window.
        /// </summary>
        private Action? _cancelled;

        /// <summary>
        /// These null-forgiven fields are assigned by BuildLeftPanel and BuildRightPanel while the
        /// constructor runs BuildContent. They are non-null before Loaded or any input handler can
        /// run.
        /// </summary>
        private FxTextBox _searchBox = null!;
        private FxStackPanel _treePanel = null!;
        private FxTextBlock _overlayCountText = null!;
        private FxTextBlock _statusText = null!;
        private FxStackPanel _overlaidItemsPanel = null!;
        private KeyboardElf? _searchPopup;
        /// <summary>
        /// Groups in display order. LoadDataAsync clears and refills this list, and RenderTree
        /// walks it on every render.
        /// </summary>
        private readonly List<TreeGroup> _groups = [];
        /// <summary>
        /// Current overlays in the order added. This list drives the right panel, the Clear
        /// button's canExecute and the MaxOverlays check.
        /// </summary>
        private readonly List<Security> _overlaidItems = [];
        /// <summary>
        /// Display names keyed by Security. Entries come from the watch-list lookup, from taps and
        /// from realtime name queries. ResolveCachedSecurityDisplayName ignores entries that are
        /// blank or that equal the code text.
        /// </summary>
        private readonly Dictionary<Security, string> _securityDisplayNameCache = [];
        /// <summary>
        /// Holds the recent group once one is registered, so RefreshRecentGroup can refill it in
        /// place instead of adding a second group.
        /// </summary>
        private TreeGroup? _recentGroup;
        /// <summary>
        /// Both members are static, so the recent list is shared across dialog instances. Every
        /// read and write of the store takes this lock.
        /// </summary>
        private static readonly object RecentOverlayCodesSync = new();
        private static readonly List<Code_F> RecentOverlayCodesStore = [];

        public event Action<Security>? SecuritySelected;
        public event Action<Security>? SecurityRemoved;
        /// <summary>
        /// The explicit accessors store handlers in _cancelled, which the Closed handler invokes
        /// directly.
        /// </summary>
        public event Action? Cancelled
        {
            add => _cancelled += value;
            remove => _cancelled -= value;
        }

        public event Action? DialogStateChanged;

        /// <summary>
        /// The base receives null content, and the real content is supplied afterwards through
        /// ConfigureStandardDialogContent. BuildContent is an instance method that fills fields,
        /// and the language does not allow it to run inside the base(...) arguments.
        /// </summary>
        public SecurityOverlayDialog() : base(
            title: "叠加品种",
            content: null!,
            width: DialogWidth,
            height: DialogHeight,
            canResize: false,
            closeMode: GalvaRiaWindowCloseMode.Dispose)
        {
            // Setting Min and Max to the same constants, together with canResize false, holds the
            // window at exactly 480 by 396.
            MinWidth = DialogWidth;
            MaxWidth = DialogWidth;
            MinHeight = DialogHeight;
            MaxHeight = DialogHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The clear action runs ClearOverlayItems synchronously and wraps its bool in a
            // completed task. It is enabled only while at least one overlay exists.
            var footerConfig = new GalvaRiaModalDialogFooterConfig(
            [
                new GalvaRiaModalDialogActionConfig(
                    text: "清空",
                    variant: GalvaRiaButtonVariant.TextSecondary,
                    behavior: GalvaRiaModalDialogActionBehavior.Custom,
                    executeAsync: _ => Task.FromResult(ClearOverlayItems()),
                    canExecute: _ => _overlaidItems.Count > 0),
                new GalvaRiaModalDialogActionConfig(
                    text: "保存",
                    variant: GalvaRiaButtonVariant.Primary,
                    behavior: GalvaRiaModalDialogActionBehavior.Custom,
                    isDefault: true)
            ], GalvaRiaModalDialogFooterStyle.Inline);

            // The dialog object itself is passed as contentBehavior; it implements the
            // CalreVioModalDialogContent members declared below.
            ConfigureStandardDialogContent(
                BuildContent(),
                footerConfig,
                contentBehavior: this);

            Loaded += OnLoaded;
            // On close, the search popup is hidden and released from its host window before
            // Cancelled listeners are notified.
            Closed += (_, _) =>
            {
                _searchPopup?.Hide();
                _searchPopup?.ReleaseHostWindow();
                _cancelled?.Invoke();
            };
        }

        // CalreVioModalDialogContent
        public bool CanConfirm => true;
        public bool CanRestoreDefaults => false;
        public bool CloseOnConfirmSuccess => true;

        /// <summary>
        /// Confirmation does no work and always reports success. Overlay changes have already been
        /// reported through SecuritySelected and SecurityRemoved as they happened.
        /// </summary>
        public Task<bool> ConfirmAsync()
        {
            return Task.FromResult(true);
        }

        public void RestoreDefaults()
        {
        }

        protected override Avalonia.CornerRadius GetWindowCornerRadius()
        {
            return new Avalonia.CornerRadius(
                ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusLg));
        }

        /// <summary>
        /// Focusing the search box also raises GotFocus, which tells the popup that its external
        /// input has focus.
        /// </summary>
        public void OnDialogOpened()
        {
            _searchBox.Focus();
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while another caller
        /// edits the store.
        /// </summary>
        internal static IReadOnlyList<Code_F> RecentOverlayCodes
        {
            get
            {
                lock (RecentOverlayCodesSync)
                {
                    return [.. RecentOverlayCodesStore];
                }
            }
        }

        /// <summary>
        /// Removes any entry whose instrument id matches the new code's id, ignoring case, on the
        /// same exchange. It then inserts a new Code_F built from DisplayCode, or from InstrumentId
        /// when DisplayCode is null, at index 0. Finally it cuts the list back to eight. Example:
        /// eight stored entries plus one new non-matching code makes nine, and RemoveRange(8, 1)
        /// drops the oldest.
        /// </summary>
        internal static void RememberRecentOverlayCode(Code_F code)
        {
            // Codes with a null, empty or whitespace instrument id are ignored, so such entries
            // never enter the list.
            if (string.IsNullOrWhiteSpace(code.InstrumentId)) return;

            lock (RecentOverlayCodesSync)
            {
                RecentOverlayCodesStore.RemoveAll(existing => IsSameCode(existing, code));
                RecentOverlayCodesStore.Insert(
                    0,
                    new Code_F(code.DisplayCode ?? code.InstrumentId, code.Exchange));
                if (RecentOverlayCodesStore.Count > MaxRecentOverlayCodes)
                    RecentOverlayCodesStore.RemoveRange(MaxRecentOverlayCodes, RecentOverlayCodesStore.Count - MaxRecentOverlayCodes);
            }
        }

        /// <summary>
        /// Empties the shared store under the lock. Because the store is static, this resets it for
        /// every instance.
        /// </summary>
        internal static void ClearRecentOverlayCodesForTest()
        {
            lock (RecentOverlayCodesSync)
            {
                RecentOverlayCodesStore.Clear();
            }
        }

        /// <summary>
        /// Replaces the overlay list without raising SecuritySelected or SecurityRemoved, so it
        /// seeds state rather than reporting changes; a null argument leaves the list empty. The
        /// panel is redrawn at once with cached or resolved names. A realtime name query then
        /// starts without being awaited and redraws the panel again if it returns any names.
        /// </summary>
        public void SetOverlaidSecurities(IEnumerable<Security> securities)
        {
            _overlaidItems.Clear();
            if (securities != null)
            {
                foreach (var s in securities)
                    _overlaidItems.Add(s);
            }
            RefreshRightPanel();
            _ = RefreshOverlaidSecurityNamesAsync();
        }

        /// <summary>
        /// This is async void because it is an event handler, so any exception has to be caught
        /// here. A load failure is logged and shown in the status line instead of propagating.
        /// </summary>
        private async void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            try
            {
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[Overlay] LoadDataAsync failed: {ex.Message}");
                ShowStatus("叠加品种列表加载失败，请稍后重试。", "Brush.TextTertiary");
            }
        }

        /// <summary>
        /// Builds the groups in a fixed order, skipping any that would be empty: recent codes
        /// first, then the watch list, then one group per exchange in targetExchanges order. Only
        /// after every group exists does it render the unfiltered tree, redraw the right panel and
        /// refresh the overlay names.
        /// </summary>
        private async Task LoadDataAsync()
        {
            _groups.Clear();
            RegisterRecentGroupIfNeeded();

            var watchItems = await TryLoadWatchListAsync();
            if (watchItems.Count > 0)
                RegisterGroup("自选", watchItems);

            // When no contract info is available, only the recent and watch-list groups can
            // appear.
            var contractInfos = QuerySupport.ContractInfosFromQuotes;
            if (contractInfos != null)
            {
                var futures = contractInfos
                    .Where(c => c.ProductClass == ProductClass.Futures)
                    .ToList();
                // Exchanges not in this array get no group, even when they have futures contracts.
                Exchange_F[] targetExchanges = [Exchange_F.CFFEX, Exchange_F.SHFE, Exchange_F.DCE, Exchange_F.CZCE, Exchange_F.INE];
                foreach (var exchange in targetExchanges)
                {
                    // Contracts that QuerySupport reports as inactive are left out. Each item
                    // carries only a Code_F, so its Security is resolved later, when the item is
                    // tapped.
                    var items = futures
                        .Where(c => c.Exchange == exchange)
                        .Where(c => !QuerySupport.IsInactiveContract(c.Symbol))
                        .Select(c => new OverlayContractItem(new Code_F(c.DisplayCode ?? c.Symbol, c.Exchange)))
                        .ToList();
                    if (items.Count > 0)
                        RegisterGroup(exchange.GetEnumDescription(), items);
                }
            }
            RenderTree(string.Empty);
            RefreshRightPanel();
            await RefreshOverlaidSecurityNamesAsync();
        }

        /// <summary>
        /// Because _groups was just cleared, the recent group becomes the first group and starts
        /// expanded. With an empty store nothing is registered and _recentGroup keeps its current
        /// value.
        /// </summary>
        private void RegisterRecentGroupIfNeeded()
        {
            var recentCodes = RecentOverlayCodes;
            if (recentCodes.Count == 0)
                return;

            _recentGroup = RegisterGroup(
                RecentGroupName,
                recentCodes.Select(code => new OverlayContractItem(code)).ToList(),
                isExpanded: true);
        }

        /// <summary>
        /// Returns an empty list in three cases: the watch-list service is not registered, the
        /// query fails or has no securities, or anything throws (the error is logged). For each
        /// security it prefers the realtime name and falls back to the resolver. It also caches the
        /// name, so the overlay row later shows the same text as the tree.
        /// </summary>
        private async Task<List<OverlayContractItem>> TryLoadWatchListAsync()
        {
            var result = new List<OverlayContractItem>();
            var watchService = ServiceLocator.GetService<IWatchListService>();
            if (watchService == null) return result;

            try
            {
                var queryResult = await watchService.QueryAsync();
                if (queryResult.Status == WatchListQueryStatus.Success
                    && queryResult.Securities is { Count: > 0 })
                {
                    var securities = queryResult.Securities.ToList();
                    var displayNameLookup = await SecurityDisplayNameResolver.QueryRealtimeNamesAsync(securities);

                    foreach (var sec in securities)
                    {
                        var displayName = displayNameLookup.TryGetValue(sec, out var name)
                            ? name
                            : SecurityDisplayNameResolver.ResolveSecurityDisplayName(sec);
                        _securityDisplayNameCache[sec] = displayName;
                        // Unlike exchange items, watch-list items carry their Security, so
                        // OnContractTapped uses it directly instead of converting the code.
                        result.Add(new OverlayContractItem(
                            new Code_F(sec.Code.ToString(), sec.Market.ToString()),
                            sec,
                            displayName));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[Overlay] LoadWatchList failed: {ex.Message}");
            }
            return result;
        }

        /// <summary>
        /// Appends to _groups, so call order sets display order. A group starts collapsed unless
        /// isExpanded is passed.
        /// </summary>
        private TreeGroup RegisterGroup(string name, List<OverlayContractItem> items, bool isExpanded = false)
        {
            var group = new TreeGroup
            {
                Name = name,
                IsExpanded = isExpanded
            };
            group.AllItems.AddRange(items);
            _groups.Add(group);
            return group;
        }

        /// <summary>
        /// Discards the old controls and rebuilds the whole tree from _groups on every call. An
        /// empty search shows all items. Otherwise the text is lower-cased once and each item is
        /// matched case-insensitively, and groups with no match are omitted. Expansion state lives
        /// on TreeGroup, so it survives re-renders.
        /// </summary>
        private void RenderTree(string searchText)
        {
            _treePanel.Children.Clear();
            var lower = searchText.ToLowerInvariant();

            foreach (var group in _groups)
            {
                var filteredItems = string.IsNullOrEmpty(lower)
                    ? group.AllItems
                    : group.AllItems.Where(c => MatchSearch(c, lower)).ToList();
                if (filteredItems.Count == 0) continue;

                _treePanel.Children.Add(BuildGroupControl(group, filteredItems));
            }
        }

        /// <summary>
        /// The header is a tappable border holding the group name and an arrow that ignores hit
        /// testing, so taps on the arrow reach the border. A tap flips group.IsExpanded, and
        /// UpdateToggleState then shows or hides the items panel and swaps the arrow icon.
        /// UpdateToggleState also runs once before returning, so the first render matches the
        /// stored state.
        /// </summary>
        private Control BuildGroupControl(TreeGroup group, IReadOnlyList<OverlayContractItem> filteredItems)
        {
            var headerGrid = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Height = 24
            };

            var headerBorder = new FxBorder
            {
                Cursor = new Cursor(StandardCursorType.Hand)
            };

            var itemsPanel = new FxStackPanel { Orientation = Orientation.Vertical };
            itemsPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);

            var toggleButton = CreateGroupToggleButton();

            void UpdateToggleState()
            {
                itemsPanel.IsVisible = group.IsExpanded;
                toggleButton.IconKey = group.IsExpanded
                    ? FigmaIconKeys.CommonArrowUp12
                    : FigmaIconKeys.CommonArrowDown12;
            }

            var nameText = new FxTextBlock
            {
                Text = group.Name,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.SetForegroundKey("Brush.TextTertiary");
            ApplyTextMetrics(nameText, FontKeys.Micro, LineHeightKeys.Height16);
            headerGrid.Children.Add(nameText);

            Grid.SetColumn(toggleButton, 1);
            headerGrid.Children.Add(toggleButton);

            foreach (var item in filteredItems)
            {
                itemsPanel.Children.Add(BuildContractItem(item));
            }

            headerBorder.Child = headerGrid;
            headerBorder.Tapped += (_, _) =>
            {
                group.IsExpanded = !group.IsExpanded;
                UpdateToggleState();
            };

            var container = new FxStackPanel { Orientation = Orientation.Vertical };
            container.SetSpacingMetric(ComponentMetricKeys.GapXs);
            container.Children.Add(headerBorder);
            container.Children.Add(itemsPanel);
            UpdateToggleState();
            return container;
        }

        private static FxButton CreateGroupToggleButton()
        {
            var button = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Icon,
                IconKey = FigmaIconKeys.CommonArrowDown12,
                IconSize = 12,
                Width = 12,
                Height = 12,
                MinWidth = 12,
                MinHeight = 12,
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                Padding = new Avalonia.Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            button.SetForegroundKey("Brush.TextTertiary");
            return button;
        }

        /// <summary>
        /// Expects lower to be lower-cased already. It checks InstrumentId, then DisplayCode, then
        /// the display name (the item's own, or one resolved from the code) and returns on the
        /// first substring hit. Example: search text "b1" matches InstrumentId "AB12", because
        /// "ab12" contains "b1".
        /// </summary>
        private static bool MatchSearch(OverlayContractItem item, string lower)
        {
            var code = item.Code;
            if (code.InstrumentId?.ToLowerInvariant().Contains(lower) == true)
                return true;
            if (code.DisplayCode?.ToLowerInvariant().Contains(lower) == true)
                return true;
            var displayName = item.DisplayName ?? SecurityDisplayNameResolver.ResolveContractDisplayName(code);
            return !string.IsNullOrEmpty(displayName) && displayName.ToLowerInvariant().Contains(lower);
        }

        /// <summary>
        /// Instrument ids are compared ordinally ignoring case, and exchanges must be equal.
        /// </summary>
        private static bool IsSameCode(Code_F left, Code_F right)
        {
            return string.Equals(left.InstrumentId, right.InstrumentId, StringComparison.OrdinalIgnoreCase)
                && left.Exchange == right.Exchange;
        }

        private Control BuildContractItem(OverlayContractItem item)
        {
            var text = BuildOverlayDisplayText(item);
            return BuildListItem(text, FigmaIconKeys.FillAddSquare24, () => OnContractTapped(item));
        }

        /// <summary>
        /// Checks run in a fixed order: the cap first, then duplicates, then whether a usable
        /// security was resolved. Each rejection shows a status and returns false. On success the
        /// overlay is added, its code moved to the front of the recent list, its name cached, and
        /// the tree and right panel rebuilt. SecuritySelected is raised last, after the UI is
        /// updated.
        /// </summary>
        private bool OnContractTapped(OverlayContractItem item)
        {
            var code = item.Code;
            if (_overlaidItems.Count >= MaxOverlays)
            {
                ShowStatus($"最多只能叠加 {MaxOverlays} 个品种，请先移除已有品种。", "Brush.TextTertiary");
                return false;
            }

            Security? security = ResolveSelectedSecurity(code, item.Security);
            // The duplicate check runs only when resolution produced a security; a null result
            // falls through to the next check.
            if (security != null && _overlaidItems.Any(s => Security.Equals(s, security)))
            {
                ShowStatus("该品种已在叠加列表中。", "Brush.TextTertiary");
                return false;
            }

            if (security == null || Security.IsNullOrBad(security))
            {
                ShowStatus("无法识别该品种，请重新选择。", "Brush.TextTertiary");
                return false;
            }

            _overlaidItems.Add(security);
            RememberRecentOverlayCode(code);
            // Prefers the item's own display name, so the overlay row shows the same text as the
            // list row that was tapped.
            _securityDisplayNameCache[security] = item.DisplayName ?? ResolveCachedSecurityDisplayName(security);
            RefreshRecentGroup();
            RefreshRightPanel();
            ShowStatus("已加入 " + BuildOverlayDisplayText(item), "Brush.TextTertiary");
            SecuritySelected?.Invoke(security);
            return true;
        }

        /// <summary>
        /// An attached Security is used when it is non-null and not bad. Otherwise the code's
        /// instrument id and exchange are converted through QuerySupport, and the caller checks the
        /// result.
        /// </summary>
        internal static Security? ResolveSelectedSecurity(Code_F code, Security? sourceSecurity)
        {
            if (sourceSecurity != null && !Security.IsNullOrBad(sourceSecurity))
                return sourceSecurity;

            return QuerySupport.ConvertSymbolToSecurity(code.InstrumentId, code.Exchange);
        }

        /// <summary>
        /// Re-reads the shared recent list after a tap. If no recent group existed yet, one is
        /// registered; because RegisterGroup appends, it sits after the other groups until the next
        /// load. Otherwise its items are replaced in place. The tree is then re-rendered with the
        /// current search text, so the active filter is kept.
        /// </summary>
        private void RefreshRecentGroup()
        {
            var recentCodes = RecentOverlayCodes;
            if (recentCodes.Count == 0)
                return;

            if (_recentGroup == null)
            {
                _recentGroup = RegisterGroup(
                    RecentGroupName,
                    recentCodes.Select(code => new OverlayContractItem(code)).ToList(),
                    isExpanded: true);
            }
            else
            {
                _recentGroup.AllItems.Clear();
                _recentGroup.AllItems.AddRange(recentCodes.Select(code => new OverlayContractItem(code)));
            }

            RenderTree(_searchBox.Text ?? string.Empty);
        }

        /// <summary>
        /// Empty or whitespace text hides the status line. DialogStateChanged is raised on every
        /// call.
        /// </summary>
        private void ShowStatus(string text, string brushKey)
        {
            _statusText.Text = text;
            _statusText.SetForegroundKey(brushKey);
            _statusText.IsVisible = !string.IsNullOrWhiteSpace(text);
            DialogStateChanged?.Invoke();
        }

        /// <summary>
        /// Rebuilds the count header and every overlay row from _overlaidItems, then raises
        /// DialogStateChanged. For example, two overlays make the header end in 2/3.
        /// </summary>
        private void RefreshRightPanel()
        {
            _overlayCountText.Text = $"已叠加品种：{_overlaidItems.Count}/{MaxOverlays}";
            _overlaidItemsPanel.Children.Clear();
            foreach (var item in _overlaidItems)
            {
                _overlaidItemsPanel.Children.Add(BuildOverlayItem(item));
            }
            DialogStateChanged?.Invoke();
        }

        /// <summary>
        /// Queries names for a snapshot, because the list can change while the query is awaited. An
        /// empty lookup leaves the panel as it is; otherwise the names are cached and the panel is
        /// redrawn. Failures are logged and swallowed, which matters because SetOverlaidSecurities
        /// discards this task.
        /// </summary>
        private async Task RefreshOverlaidSecurityNamesAsync()
        {
            try
            {
                var snapshot = _overlaidItems.ToList();
                var lookup = await SecurityDisplayNameResolver.QueryRealtimeNamesAsync(snapshot);
                if (lookup.Count == 0)
                    return;

                foreach (var (security, displayName) in lookup)
                    _securityDisplayNameCache[security] = displayName;

                RefreshRightPanel();
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[Overlay] Refresh overlay security names failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Removing an overlay redraws the panel and clears any status text before raising
        /// SecurityRemoved. The tree is not re-rendered, since it shows no overlay state.
        /// </summary>
        private Control BuildOverlayItem(Security security)
        {
            var displayName = BuildOverlayDisplayText(security);
            return BuildListItem(
                displayName,
                FigmaIconKeys.FillMinusCircle24,
                () =>
                {
                    _overlaidItems.Remove(security);
                    RefreshRightPanel();
                    ShowStatus(string.Empty, "Brush.TextTertiary");
                    SecurityRemoved?.Invoke(security);
                });
        }

        /// <summary>
        /// Each overload picks a name and a fallback code text. ResolveOverlayDisplayText keeps the
        /// name unless it is null or whitespace. An item without a usable name therefore shows its
        /// DisplayCode, then its InstrumentId, then an empty string.
        /// </summary>
        private static string BuildOverlayDisplayText(OverlayContractItem item)
        {
            var code = item.Code.DisplayCode ?? item.Code.InstrumentId ?? string.Empty;
            var displayName = item.DisplayName ?? SecurityDisplayNameResolver.ResolveContractDisplayName(item.Code);
            return ResolveOverlayDisplayText(displayName, code);
        }

        private static string BuildOverlayDisplayText(Code_F code)
        {
            var codeText = code.DisplayCode ?? code.InstrumentId ?? string.Empty;
            var displayName = SecurityDisplayNameResolver.ResolveContractDisplayName(code);
            return ResolveOverlayDisplayText(displayName, codeText);
        }

        private string BuildOverlayDisplayText(Security security)
        {
            var codeText = security.Code.ToString();
            var displayName = ResolveCachedSecurityDisplayName(security);
            return ResolveOverlayDisplayText(displayName, codeText);
        }

        private static string ResolveOverlayDisplayText(string? displayName, string fallbackCode)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return fallbackCode;
            return displayName;
        }

        /// <summary>
        /// A cached name is used only when it is non-blank and differs from the code text, ignoring
        /// case. Otherwise the resolver is asked instead. Example: a cached "AB12" for a security
        /// whose code is AB12 is skipped.
        /// </summary>
        private string ResolveCachedSecurityDisplayName(Security security)
        {
            if (_securityDisplayNameCache.TryGetValue(security, out var cached)
                && !string.IsNullOrWhiteSpace(cached)
                && !string.Equals(cached, security.Code.ToString(), StringComparison.OrdinalIgnoreCase))
                return cached;
            return SecurityDisplayNameResolver.ResolveSecurityDisplayName(security);
        }

        /// <summary>
        /// Builds a row for candidates (add icon) and for overlays (remove icon). Tapping the row
        /// or clicking its icon runs the same onTapped.
        /// </summary>
        private Control BuildListItem(string text, string iconKey, Action onTapped)
        {
            var iconButton = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Icon,
                IconKey = iconKey,
                IconSize = 12,
                Width = 20,
                Height = 20,
                MinWidth = 20,
                MinHeight = 20,
                Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                Padding = new Avalonia.Thickness(4)
            };
            iconButton.SetForegroundKey("Brush.IconSecondary");

            var textBlock = new FxTextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            textBlock.SetForegroundKey("Brush.TextPrimary");
            ApplyTextMetrics(textBlock, FontKeys.Smallest, LineHeightKeys.Height15);

            var textFirstPanel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            textFirstPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);
            textFirstPanel.Children.Add(iconButton);
            textFirstPanel.Children.Add(textBlock);

            var item = new FxBorder
            {
                Height = ListItemHeight,
                CornerRadius = new Avalonia.CornerRadius(
                    ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusSm)),
                Padding = new Avalonia.Thickness(4, 6, 4, 6),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = textFirstPanel
            };
            item.SetBackgroundKey("Brush.SurfaceQuaternary");

            // Stops one press from running onTapped twice when it raises both the icon's Click and
            // the row's Tapped, and blocks re-entrant calls. The flag is cleared through a
            // Background-priority post rather than at once, so input events already queued for the
            // same press still see it set and are dropped.
            var isInvokingAction = false;

            void InvokeAction()
            {
                if (isInvokingAction)
                    return;

                isInvokingAction = true;
                try
                {
                    onTapped();
                }
                finally
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => isInvokingAction = false, Avalonia.Threading.DispatcherPriority.Background);
                }
            }

            // Hover swaps between two surface brushes; the exit handler restores the same brush
            // the row starts with.
            item.PointerEntered += (_, _) => item.SetBackgroundKey("Brush.SurfaceQuaternary2");
            item.PointerExited += (_, _) => item.SetBackgroundKey("Brush.SurfaceQuaternary");
            item.Tapped += (_, e) =>
            {
                InvokeAction();
                e.Handled = true;
            };
            iconButton.Click += (_, e) =>
            {
                InvokeAction();
                e.Handled = true;
            };

            return item;
        }

        /// <summary>
        /// Returns false when there is nothing to clear. The list is copied before clearing, so
        /// SecurityRemoved can be raised for each removed security in its old order after the panel
        /// and status are updated.
        /// </summary>
        private bool ClearOverlayItems()
        {
            if (_overlaidItems.Count == 0)
                return false;

            var removedItems = _overlaidItems.ToList();
            _overlaidItems.Clear();
            RefreshRightPanel();
            ShowStatus("已清空叠加品种。", "Brush.TextTertiary");

            foreach (var item in removedItems)
                SecurityRemoved?.Invoke(item);

            return true;
        }

        /// <summary>
        /// Splits the content slot into two equal star columns with a 0.5-wide divider column
        /// between them. The outer border adds horizontal padding only.
        /// </summary>
        private Control BuildContent()
        {
            var innerContent = new FxBorder
            {
                Height = ContentSlotHeight,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            innerContent.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            innerContent.SetBackgroundKey("Brush.SurfaceQuinary");

            var splitGrid = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,0.5,*")
            };

            var leftPanel = BuildLeftPanel();

            var divider = new FxBorder();
            divider.SetBackgroundKey("Brush.Divider08");
            Grid.SetColumn(divider, 1);

            var rightPanel = BuildRightPanel();
            Grid.SetColumn(rightPanel, 2);

            splitGrid.Children.Add(leftPanel);
            splitGrid.Children.Add(divider);
            splitGrid.Children.Add(rightPanel);

            innerContent.Child = splitGrid;

            var container = new FxBorder
            {
                Child = innerContent,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            container.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingNone);

            return container;
        }

        /// <summary>
        /// Creates the popup before the search box, so the focus and key handlers wired below
        /// always find it. The search text drives both the local tree filter and the popup.
        /// </summary>
        private Control BuildLeftPanel()
        {
            _searchPopup = CreateSearchPopup();

            // A NaN width means automatic sizing, so the stretch alignment lets the box fill its
            // row.
            _searchBox = new FxTextBox
            {
                Variant = FxTextBoxVariant.Search,
                PlaceholderText = "请输入代码/名称/简拼",
                Width = double.NaN,
                Height = 24,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            _searchBox.SetBackgroundKey("Brush.SurfaceQuaternary");
            _searchBox.SetBorderBrushKey("Brush.Border40");
            _searchBox.SetForegroundKey("Brush.TextPrimary");
            _searchBox.SetFontSizeKey(FontKeys.Smallest);
            _searchBox.TextChanged += OnOverlaySearchTextChanged;
            _searchBox.GotFocus += OnOverlaySearchGotFocus;
            _searchBox.LostFocus += OnOverlaySearchLostFocus;
            _searchBox.KeyDown += OnOverlaySearchKeyDown;

            _treePanel = new FxStackPanel { Orientation = Orientation.Vertical };
            _treePanel.SetSpacingMetric(ComponentMetricKeys.GapXs);
            var treeScroll = new Avalonia.Controls.ScrollViewer
            {
                Content = _treePanel,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            };

            var leftLayout = new FxGrid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*")
            };

            var titleText = CreateSectionTitle("可叠加品种");
            titleText.Margin = new Avalonia.Thickness(12, 8, 12, 8);
            leftLayout.Children.Add(titleText);

            var searchRow = new FxBorder
            {
                Child = _searchBox,
                Margin = new Avalonia.Thickness(12, 0, 12, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Grid.SetRow(searchRow, 1);
            leftLayout.Children.Add(searchRow);

            var scrollRow = new FxBorder
            {
                Child = treeScroll,
                Margin = new Avalonia.Thickness(12, 0, 12, 4)
            };
            Grid.SetRow(scrollRow, 2);
            leftLayout.Children.Add(scrollRow);

            return leftLayout;
        }

        /// <summary>
        /// The popup takes its input from the dialog's search box rather than its own, matches its
        /// placement target's width, and passes chosen results to HandleSearchItemSelected.
        /// </summary>
        private KeyboardElf CreateSearchPopup()
        {
            var popup = new KeyboardElf
            {
                ShowFavoriteButton = true,
                ShowHistoryDeleteButton = false
            };
            popup.SetUseExternalSearchInput(true);
            popup.SetMatchPlacementTargetWidth(true);
            popup.SetDataProvider(new FuturesKeyboardElfDataProvider());
            popup.SetServerDataProvider(new ServerKeyboardElfDataProvider());
            popup.OnItemSelected(HandleSearchItemSelected);
            return popup;
        }

        /// <summary>
        /// Every edit re-filters the tree. The popup is shown or updated only while the box has
        /// focus and the text is not blank, so clearing the box after an add does not reopen it.
        /// </summary>
        private void OnOverlaySearchTextChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
        {
            var searchText = _searchBox.Text ?? string.Empty;
            RenderTree(searchText);

            if (_searchBox.IsFocused && !string.IsNullOrWhiteSpace(searchText))
                ShowOrRefreshSearchPopup(searchText);
        }

        private void OnOverlaySearchGotFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _searchPopup?.HandleExternalInputFocusChanged(true);
        }

        private void OnOverlaySearchLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _searchPopup?.HandleExternalInputFocusChanged(false);
        }

        /// <summary>
        /// Escape always hides the popup and is consumed. Down, Up, Enter and Tab first open a
        /// hidden popup with the current text. Every key is then offered to the popup, and the
        /// event is marked handled only when the popup used it.
        /// </summary>
        private void OnOverlaySearchKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                _searchPopup?.Hide();
                e.Handled = true;
                return;
            }

            if (_searchPopup is { IsVisible: false })
            {
                if (e.Key == Avalonia.Input.Key.Down || e.Key == Avalonia.Input.Key.Up || e.Key == Avalonia.Input.Key.Enter || e.Key == Avalonia.Input.Key.Tab)
                    ShowOrRefreshSearchPopup(_searchBox.Text ?? string.Empty);
            }

            if (_searchPopup?.HandleKeyDown(e) == true)
                e.Handled = true;
        }

        /// <summary>
        /// The first call shows the popup anchored to the search box; later calls only push the new
        /// search text.
        /// </summary>
        private void ShowOrRefreshSearchPopup(string searchText)
        {
            if (_searchPopup == null)
                return;

            if (!_searchPopup.IsVisible)
            {
                _searchPopup.Show(_searchBox, searchText);
                return;
            }

            _searchPopup.UpdateExternalSearch(searchText);
        }

        /// <summary>
        /// Returns whether the item was added; a result that does not map to a usable security
        /// shows a status. The box is cleared only after a successful add, and that also restores
        /// the unfiltered tree through TextChanged.
        /// </summary>
        private bool HandleSearchItemSelected(KeyboardElfResultArgs args)
        {
            var selectedItem = args.SelectedItem;
            if (selectedItem == null)
                return false;

            var overlayItem = TryCreateOverlayItemFromSearchResult(selectedItem);
            if (overlayItem == null)
            {
                ShowStatus("无法识别该品种，请重新选择。", "Brush.TextTertiary");
                return false;
            }

            var added = OnContractTapped(overlayItem);
            if (added)
                _searchBox.Text = string.Empty;
            return added;
        }

        /// <summary>
        /// Returns null when the normalized result has no usable security. The code text prefers
        /// the normalized CodeText over the security's code, and the name prefers the normalized
        /// name over the resolver. The exchange comes from the security's market.
        /// </summary>
        private static OverlayContractItem? TryCreateOverlayItemFromSearchResult(KeyboardElfItem selectedItem)
        {
            var normalized = KeyboardElfPresentation.Normalize(selectedItem);
            var security = normalized.Security;
            if (Security.IsNullOrBad(security))
                return null;

            var code = new Code_F(
                !string.IsNullOrWhiteSpace(normalized.CodeText) ? normalized.CodeText : security.Code.ToString(),
                security.Market.ToString());
            var displayName = !string.IsNullOrWhiteSpace(normalized.Name)
                ? normalized.Name
                : SecurityDisplayNameResolver.ResolveSecurityDisplayName(security);

            return new OverlayContractItem(code, security, displayName);
        }

        /// <summary>
        /// The count header starts at zero and is rewritten by RefreshRightPanel. The status line
        /// starts hidden until ShowStatus sets non-blank text.
        /// </summary>
        private Control BuildRightPanel()
        {
            _overlayCountText = CreateSectionTitle($"已叠加品种：0/{MaxOverlays}");
            _overlayCountText.Margin = new Avalonia.Thickness(12, 8, 12, 8);

            _statusText = new FxTextBlock
            {
                IsVisible = false,
                Margin = new Avalonia.Thickness(12, 0, 12, 4)
            };
            _statusText.SetForegroundKey("Brush.TextTertiary");
            ApplyTextMetrics(_statusText, FontKeys.Smallest, LineHeightKeys.Height15);

            _overlaidItemsPanel = new FxStackPanel { Orientation = Orientation.Vertical };
            _overlaidItemsPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);

            var overlayScroll = new Avalonia.Controls.ScrollViewer
            {
                Content = _overlaidItemsPanel,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Margin = new Avalonia.Thickness(12, 0, 12, 4)
            };

            var rightLayout = new FxGrid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*")
            };

            rightLayout.Children.Add(_overlayCountText);

            Grid.SetRow(_statusText, 1);
            rightLayout.Children.Add(_statusText);

            Grid.SetRow(overlayScroll, 2);
            rightLayout.Children.Add(overlayScroll);

            return rightLayout;
        }


        private static FxTextBlock CreateSectionTitle(string text)
        {
            var textBlock = new FxTextBlock
            {
                Text = text,
                VerticalAlignment = VerticalAlignment.Center
            };
            textBlock.SetForegroundKey("Brush.TextPrimary");
            ApplyTextMetrics(textBlock, FontKeys.Smaller, LineHeightKeys.Height18);
            return textBlock;
        }

        /// <summary>
        /// Line height is bound as a dynamic resource, so it follows changes to that resource at
        /// run time.
        /// </summary>
        private static void ApplyTextMetrics(FxTextBlock textBlock, string fontSizeKey, string lineHeightKey)
        {
            textBlock.SetFontSizeKey(fontSizeKey);
            textBlock.Bind(
                Avalonia.Controls.TextBlock.LineHeightProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(lineHeightKey));
        }

        /// <summary>
        /// Code is always set. Watch-list and search items also carry a Security and a DisplayName;
        /// recent and exchange items leave both null and resolve them on demand.
        /// </summary>
        private sealed record OverlayContractItem(
            Code_F Code,
            Security? Security = null,
            string? DisplayName = null);

        /// <summary>
        /// AllItems holds the unfiltered items, and RenderTree filters them anew on each render.
        /// IsExpanded persists across renders because the same TreeGroup is reused.
        /// </summary>
        private sealed class TreeGroup
        {
            public string Name { get; init; } = "";
            public bool IsExpanded { get; set; }
            public List<OverlayContractItem> AllItems { get; } = new();
        }
    }
}
