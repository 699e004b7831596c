/*
 * Shows the current period name and security code as a non-interactive label in the chart
 * overlay's top-left corner. The label is built on attach, removed on detach, and refreshed on
 * security, period or viewport events. The display-code formatter returns the raw security code,
 * except for options, where it prefers the option display code. The latest-price reader walks
 * candles, then trend items, from newest to oldest and returns the first price that passes
 * CloudWarnPriceValidation. The lock-state store is a process-wide cache of warn-line lock flags,
 * keyed by market, code and warn id and held per user identity. It is loaded lazily from the
 * config accessor, written back on each change, and every access goes under one lock.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Component.Chart
{
    /// <summary>
    /// 봉차트의 네임라벨
    /// </summary>
    public class CandleTitlePlugin : IChartPlugin
    {
        public ChartPluginType PluginType => ChartPluginType.CandleTitle;
        public IChartDataProvider? DataProvider { get; set; }
        public IChartViewContext? ViewContext { get; set; }
        public IOverlayUIContainer? OverlayUIContainer { get; set; }
        /// <summary>
        /// Renders nothing through DrawingContext; all output is the overlay control built in
        /// OnAttached.
        /// </summary>
        public ChartRenderScope RenderScope => ChartRenderScope.None;
        /// <summary>
        /// ReceiveHostEvent also refreshes on ViewPortChanged whenever that event is delivered.
        /// </summary>
        public IReadOnlyList<ChartEventType> NeededEvents { get; } = [ChartEventType.SecurityChanged, ChartEventType.PeriodChanged];

        private ChartNotifyHostHandler? _notifyHost;
        public event ChartNotifyHostHandler? NotifyHost { add => _notifyHost += value; remove => _notifyHost -= value; }

        private StackPanel? _titlePanel;
        private TextBlock? _periodText;
        private TextBlock? _nameText;
        private bool _isAttached;

        public void OnAttached()
        {
            // Without an overlay container, no controls are created and _isAttached stays false,
            // so later UpdateTitleText calls return early.
            if (OverlayUIContainer is null) return;

            // Not hit-testable, so mouse input passes through the label to the chart beneath it.
            _titlePanel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                IsHitTestVisible = false,
                Margin = new(4, 0, 0, 0)
            };

            _periodText = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            _periodText.SetFontSizeKey(FontKeys.Smallest);
            _periodText.SetForegroundKey("Brush.TextSecondary");

            _nameText = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            _nameText.SetFontSizeKey(FontKeys.Smallest);
            _nameText.SetForegroundKey("Brush.TextSecondary");

            _titlePanel.Children.Add(_periodText);
            _titlePanel.Children.Add(_nameText);
            // Period text comes first and the name follows, 6 px apart, in the top-left overlay
            // slot.
            OverlayUIContainer.AddControl(_titlePanel, OverlayDock.TopLeft);
            _isAttached = true;
            // Fills the text immediately, so the label is correct before the first security or
            // period event arrives.
            UpdateTitleText();
        }

        public void OnDetached()
        {
            // Removes the panel only if OnAttached actually added it to the container.
            if (_isAttached && _titlePanel is not null && OverlayUIContainer is not null)
                OverlayUIContainer.RemoveControl(_titlePanel);
            // Clearing the text blocks turns any UpdateTitleText call that arrives after detach
            // into a no-op.
            _titlePanel = null;
            _periodText = null;
            _nameText = null;
            _isAttached = false;
        }

        public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
        {
            if (type is ChartEventType.SecurityChanged
                     or ChartEventType.PeriodChanged
                     or ChartEventType.ViewPortChanged)
                UpdateTitleText();
        }

        public void Render(DrawingContext dc, ChartRenderContext ctx) { }

        private void UpdateTitleText()
        {
            if (_periodText is null || _nameText is null || DataProvider is null) return;

            Period period = DataProvider.CurrentPeriod;
            // A null period shows an empty period label rather than failing.
            _periodText.Text = period?.name ?? "";

            Security security = DataProvider.CurrentSecurity;
            _nameText.Text = ChartSecurityDisplayFormatter.ResolveDisplayCode(security);
            // Requests a re-layout because the new text can change the panel's width.
            OverlayUIContainer?.UpdateLayout();
        }
    }

    internal static class ChartSecurityDisplayFormatter
    {
        public static string ResolveDisplayCode(Security? security)
        {
            // A null or bad security yields an empty name label.
            if (security is null || Security.IsNullOrBad(security))
                return string.Empty;

            string rawCode = security.Code.ToString();
            if (security.Market.IsOption() == false)
                return rawCode;

            // Do not display padded wire code on chart overlay. Option option no is distinguished only by display code.
            string displayCode = CodeDBManager.GetOptionDisplayCode(security);
            // Falls back to the raw code when the option lookup returns nothing usable.
            return string.IsNullOrWhiteSpace(displayCode) ? rawCode : displayCode;
        }
    }

    /// <summary>
    /// 차트 plugin이 화면에 그리는 실시간 정보의 최신 유효 가격을 읽는다.
    /// price line/warn line은 이 헬퍼가 반환한 현재 표시 데이터를 기준으로만 렌더해야 한다.
    /// </summary>
    internal static class ChartLatestPriceReader
    {
        /// <summary>
        /// Returns the newest valid price, or null. Candle closes are checked first, from the last
        /// candle backwards. Trend prices are used only when the provider is not a candle provider
        /// or no close passes validation. For example, if the last close fails validation and the
        /// previous close passes, the previous close is returned.
        /// </summary>
        internal static double? Read(IChartDataProvider? dataProvider)
        {
            if (dataProvider is ICandleDataProvider candleProvider)
            {
                for (int i = candleProvider.Candles.Count - 1; i >= 0; i--)
                {
                    double close = candleProvider.Candles[i].Close;
                    if (CloudWarnPriceValidation.IsValid(dataProvider?.CurrentSecurity, close))
                        return close;
                }
            }

            if (dataProvider is ITrendDataProvider trendProvider)
            {
                // TP가 추세선을 먼저 보여주며 보강한 다일치선이 있으면 화면 기준선도 같은 데이터를 사용한다.
                IReadOnlyList<TrendItem> items = trendProvider.TrendItems.Count > 0
                    ? trendProvider.TrendItems
                    : trendProvider.GetCombinedMultiDayItems();
                for (int i = items.Count - 1; i >= 0; i--)
                {
                    double price = items[i].Price;
                    if (CloudWarnPriceValidation.IsValid(dataProvider?.CurrentSecurity, price))
                        return price;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// 차트 경고선의 하향 드래그/우클릭 잠금 상태를 사용자 config에 저장한다.
    /// ChartEngine 생성 주기와 WidgetBase UI 설정 유무가 비즈니스 상태를 좌우하지 않도록
    /// Business의 사용자 저장소 접근 기준을 그대로 사용한다.
    /// </summary>
    internal static class CloudWarnLineLockStateStore
    {
        /// <summary>
        /// Guards _loadedIdentity and _lockedStates together so that identity checks, loads and
        /// saves never interleave.
        /// </summary>
        private static readonly object SyncRoot = new();
        private static string? _loadedIdentity;
        /// <summary>
        /// Only key presence matters, because values are always true. The dictionary is never
        /// mutated in place: it is replaced wholesale on load, on identity loss, or after a
        /// successful save.
        /// </summary>
        private static Dictionary<string, bool> _lockedStates = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false for an invalid security or warn id and when no user identity can be
        /// resolved, so unknown states read as unlocked.
        /// </summary>
        public static bool IsLocked(Security? security, string? warnId)
        {
            if (!TryBuildStateKey(security, warnId, out string stateKey))
                return false;

            lock (SyncRoot)
            {
                // Loads on first use and reloads whenever the resolved user identity differs from
                // the cached one.
                if (!EnsureLoadedNoLock())
                    return false;
                return _lockedStates.ContainsKey(stateKey);
            }
        }

        public static bool SetLocked(Security? security, string? warnId, bool isLocked)
        {
            if (!TryBuildStateKey(security, warnId, out string stateKey))
                return false;

            lock (SyncRoot)
            {
                if (!EnsureLoadedNoLock())
                {
                    LogHelper.Quote.LogWarn("[CloudWarn] Drawing warn lock state was not persisted because user identity is unavailable.");
                    return false;
                }

                // Works on a copy, so a failed save leaves the cached states unchanged.
                var next = new Dictionary<string, bool>(_lockedStates, StringComparer.OrdinalIgnoreCase);
                // TryAdd returns false when the key is already locked, and Remove returns false
                // when it is absent. In both cases nothing is saved and the call still reports
                // success.
                bool changed = isLocked
                    ? next.TryAdd(stateKey, true)
                    : next.Remove(stateKey);
                if (!changed)
                    return true;

                if (!SaveNoLock(next))
                    return false;

                _lockedStates = next;
                return true;
            }
        }

        public static bool Remove(Security? security, string? warnId)
        {
            // Removing a lock is the same as setting it to unlocked; the key disappears from both
            // cache and config.
            return SetLocked(security, warnId, false);
        }

        private static bool EnsureLoadedNoLock()
        {
            if (!GalvaRia.Business.Authentication.CurrentUserStorageIdentity.TryResolve(out string? identity))
            {
                // Losing the identity drops the cache, so one user's locks are never reported
                // while no identity is resolved.
                _loadedIdentity = null;
                _lockedStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                return false;
            }

            // Identity comparison ignores case, matching the case-insensitive key dictionaries.
            if (string.Equals(_loadedIdentity, identity, StringComparison.OrdinalIgnoreCase))
                return true;

            var loaded = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var accessor = GetConfigAccessorNoLock();
            // With no accessor yet, the cached identity is left untouched and the load is retried
            // on the next call.
            if (accessor is null)
                return false;
            try
            {
                var config = accessor.Get<GalvaRia.Business.CloudWarn.CloudWarnLineLockStateConfig>();
                // Only entries marked true with non-blank keys are kept; a null dictionary in the
                // config counts as empty.
                foreach (var kv in config.LockedWarnings ?? new Dictionary<string, bool>())
                {
                    string stateKey = kv.Key;
                    bool isLocked = kv.Value;
                    if (isLocked && !string.IsNullOrWhiteSpace(stateKey))
                        loaded[stateKey] = true;
                }
            }
            catch (Exception ex)
            {
                // On a load failure the previous identity and cache stay in place, so the next
                // call tries again.
                LogHelper.Quote.LogError("[CloudWarn] Drawing warn lock state could not be loaded: " + $"error={ex}");
                return false;
            }

            _loadedIdentity = identity;
            _lockedStates = loaded;
            return true;
        }

        private static bool SaveNoLock(Dictionary<string, bool> lockedStates)
        {
            var accessor = GetConfigAccessorNoLock();
            if (accessor is null)
                return false;

            try
            {
                // Saves a separate copy, so the stored config object never shares the dictionary
                // held in the cache.
                accessor.Set(new GalvaRia.Business.CloudWarn.CloudWarnLineLockStateConfig
                {
                    LockedWarnings = new Dictionary<string, bool>(lockedStates, StringComparer.OrdinalIgnoreCase)
                });
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("[CloudWarn] Drawing warn lock state save failed: " + $"error={ex}");
                return false;
            }
        }

        private static GalvaRia.Interface.Configuration.IConfigAccessor? GetConfigAccessorNoLock()
        {
            // A missing IConfigService counts as uninitialized, because the null-conditional
            // result is not true.
            bool initialized = GalvaRia.ServiceBase.Infrastructure.ServiceLocator
                .TryGetService<GalvaRia.Interface.Configuration.IConfigService>()?.IsInitialized == true;
            if (initialized == false)
                return null;

            return GalvaRia.ServiceBase.Infrastructure.ServiceLocator
                .TryGetService<GalvaRia.Interface.Configuration.IConfigAccessor>();
        }

        private static bool TryBuildStateKey(Security? security, string? warnId, out string stateKey)
        {
            stateKey = string.Empty;
            if (security is null || Security.IsNullOrBad(security) || string.IsNullOrWhiteSpace(warnId))
                return false;

            // The warn id is trimmed, so " w1 " and "w1" map to the same key, such as
            // "<market>:<code>:w1"; comparison of keys ignores case.
            stateKey = $"{security.Market}:{security.Code}:{warnId.Trim()}";
            return true;
        }
    }
}
