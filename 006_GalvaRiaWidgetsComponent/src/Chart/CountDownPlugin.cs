/*
 * Draws a badge in the bottom-right corner of the main chart panel that counts down to the close
 * of the current candle, using server time. A one-second dispatcher timer runs only while the
 * candle-countdown display setting is on. Each tick recomputes the close time and asks the host
 * for a full replot. Host events for loaded data or pushed candles also recompute and replot,
 * while replot and viewport events clear the cached close time. The close time is worked out from
 * the provider's last raw candle time, the security's trade sessions and a period length that is
 * non-zero only for second and minute periods. The next boundary steps forward in whole periods
 * and is capped at the session stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart
{
    public class CountDownPlugin : IChartPlugin
    {
        private const double CountdownMargin = 8d;
        private const double CountdownPaddingX = 8d;
        private const double CountdownPaddingY = 4d;
        private const double CountdownCornerRadius = 4d;
        private static readonly TimeSpan TimerInterval = TimeSpan.FromSeconds(1);
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Cached close time of the running candle; DateTime.MinValue together with a false
        /// _hasVisibleCountdown means no countdown can be shown.
        /// </summary>
        private DateTime _currentCloseTime;
        private bool _hasVisibleCountdown;

        public CountDownPlugin()
        {
            _timer = new DispatcherTimer { Interval = TimerInterval };
            _timer.Tick += OnTimerTick;
        }

        public ChartPluginType PluginType => ChartPluginType.CountDown;

        public IChartDataProvider DataProvider { get; set; }

        public IChartViewContext ViewContext { get; set; }

        public event ChartNotifyHostHandler NotifyHost;

        public IOverlayUIContainer OverlayUIContainer { get; set; }

        public ChartRenderScope RenderScope => ChartRenderScope.MainPanel;

        public IReadOnlyList<ChartEventType> NeededEvents { get; } = [ChartEventType.DataLoaded, ChartEventType.CandlePushed, ChartEventType.ViewPortChanged];

        /// <summary>
        /// Subscribes to the static settings event and starts or stops the timer to match the
        /// current setting; OnDetached undoes both and clears the cached countdown.
        /// </summary>
        public void OnAttached()
        {
            ChartDisplaySettings.Changed += OnChartDisplaySettingsChanged;
            UpdateTimerState();
        }

        public void OnDetached()
        {
            ChartDisplaySettings.Changed -= OnChartDisplaySettingsChanged;
            _timer.Stop();
            ResetCountdown();
        }

        public void ReceiveHostEvent(ChartEventType type, ChartEventArgs args)
        {
            // New candle data can move the close time, so it is recomputed at once instead of
            // waiting for the next tick.
            if (type == ChartEventType.DataLoaded || type == ChartEventType.CandlePushed)
            {
                RefreshCloseTime(DateTimeService.ServerTime);
                RequestReplot();
                return;
            }

            // Only the cached state is cleared here; Render recomputes the close time itself
            // before drawing.
            if (type == ChartEventType.ReplotAll || type == ChartEventType.ViewPortChanged)
            {
                ResetCountdown();
                UpdateTimerState();
                RequestReplot();
            }
        }

        private void OnChartDisplaySettingsChanged()
        {
            UpdateTimerState();
            RequestReplot();
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            if (!ChartDisplaySettings.Instance.ShowCandleCountdown)
            {
                _timer.Stop();
                ResetCountdown();
                RequestReplot();
                return;
            }

            // Comparing the state before and after the refresh gives one last replot when a badge
            // has just disappeared. It also avoids replotting every second while none is shown.
            var hadVisibleCountdown = _hasVisibleCountdown;
            RefreshCloseTime(DateTimeService.ServerTime);
            if (_hasVisibleCountdown || hadVisibleCountdown)
                RequestReplot();
        }

        private void UpdateTimerState()
        {
            if (ChartDisplaySettings.Instance.ShowCandleCountdown)
            {
                // The timer is started only when it is not already running; turning the setting
                // off also clears the cached countdown.
                if (!_timer.IsEnabled)
                    _timer.Start();
            }
            else
            {
                _timer.Stop();
                ResetCountdown();
            }
        }

        private void RequestReplot()
        {
            // A ReplotAll notification with empty arguments is the only way this plugin asks the
            // host to redraw.
            NotifyHost?.Invoke(this, ChartEventType.ReplotAll, new ChartEventArgs());
        }

        private void ResetCountdown()
        {
            _currentCloseTime = DateTime.MinValue;
            _hasVisibleCountdown = false;
        }

        private void RefreshCloseTime(DateTime now)
        {
            if (TryResolveCurrentCloseTime(now, out var closeTime))
            {
                _currentCloseTime = closeTime;
                _hasVisibleCountdown = true;
                return;
            }

            ResetCountdown();
        }

        private bool TryResolveCurrentCloseTime(DateTime now, out DateTime closeTime)
        {
            closeTime = DateTime.MinValue;

            var candleProvider = DataProvider as ICandleDataProvider;
            // The provider must implement both ICandleDataProvider and
            // IChartFeatureProviderAccessor, and must expose a countdown feature provider;
            // otherwise no countdown is shown.
            if (candleProvider == null || !(DataProvider is IChartFeatureProviderAccessor accessor))
                return false;

            var countdownProvider = accessor.GetFeatureProvider<ICandleCountdownDataProvider>();
            if (countdownProvider == null)
                return false;

            var security = DataProvider.CurrentSecurity;
            var period = DataProvider.CurrentPeriod;
            var candleCount = candleProvider.Candles.Count;
            // The period-seconds value is 0 whenever the period is missing or not a second or
            // minute period, so the checks below reject it.
            var periodSeconds = period != null ? GetIntradayPeriodSeconds(period) : 0;

            if (security == null || period == null)
                return false;

            if (candleCount == 0)
                return false;

            if (periodSeconds <= 0)
                return false;

            return TryResolveCloseTimeFromLastCandle(now, countdownProvider.LastRawCandleTime, security, periodSeconds, out closeTime);
        }

        /// <summary>
        /// Converts a period to its length in seconds, for example a 5-minute period gives 300;
        /// every other period type gives 0, which disables the countdown.
        /// </summary>
        internal static int GetIntradayPeriodSeconds(Period period)
        {
            switch (period.PeriodType)
            {
                case PeriodTypes.Second:
                    return period.GetCount();
                case PeriodTypes.Minute:
                    return period.GetCount() * 60;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Hours come from TotalHours, so they are not wrapped at 24: 26 hours gives "26:00:00", 1h
        /// 2m 3s gives "1:02:03", and zero or negative gives "0:00:00".
        /// </summary>
        internal static string FormatCountdownText(TimeSpan remaining)
        {
            if (remaining <= TimeSpan.Zero)
                return "0:00:00";

            var hours = (int)Math.Floor(remaining.TotalHours);
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, remaining.Minutes, remaining.Seconds);
        }

        internal static bool TryResolveCloseTimeFromLastCandle(DateTime now, DateTime lastCandleTime, Security security, int periodSeconds, out DateTime closeTime)
        {
            closeTime = DateTime.MinValue;
            if (periodSeconds <= 0 || lastCandleTime == DateTime.MinValue)
                return false;

            var tradeTimeSpans = SecurityTradeTimeManager.GetCurrentSecurityTradeTime(security, 0);
            if (tradeTimeSpans.Count == 0)
                return false;

            // The current time must fall inside a session, with start inclusive and stop
            // exclusive, or there is no countdown.
            var currentSessionIndex = FindCurrentTradeSession(now, tradeTimeSpans);
            if (currentSessionIndex < 0)
                return false;

            if (!TryResolveEffectiveLastCandleTime(lastCandleTime, currentSessionIndex, tradeTimeSpans, out var effectiveLastCandleTime))
                return false;

            var currentSession = tradeTimeSpans[currentSessionIndex];
            // Walks the sessions up to the current one and skips those that ended before the
            // effective last candle time. The first session that yields a boundary after now gives
            // the close time.
            for (var sessionIndex = 0; sessionIndex <= currentSessionIndex; sessionIndex++)
            {
                var session = tradeTimeSpans[sessionIndex];
                if (effectiveLastCandleTime > session.stop)
                    continue;

                // A candle time equal to a session stop counts only in the current session and
                // only while it is still in the future; otherwise the walk moves on.
                if (effectiveLastCandleTime == session.stop)
                {
                    if (sessionIndex == currentSessionIndex && effectiveLastCandleTime > now)
                    {
                        closeTime = effectiveLastCandleTime;
                        return true;
                    }

                    continue;
                }

                var rawAnchor = effectiveLastCandleTime < session.start ? session.start : effectiveLastCandleTime;
                // A last candle time that is already in the future and inside the session is used
                // directly as the close time. Otherwise the next period boundary after now is
                // computed from the later of the session start and the candle time.
                var nextBoundary = effectiveLastCandleTime > now && effectiveLastCandleTime < session.stop
                    ? effectiveLastCandleTime
                    : (TryResolveNextBoundaryInSession(rawAnchor, now, session, periodSeconds, out var resolvedNextBoundary)
                        ? resolvedNextBoundary
                        : DateTime.MinValue);

                if (nextBoundary == DateTime.MinValue)
                    continue;

                // A boundary beyond the current session's stop cannot be a close inside trading
                // hours, so no countdown is shown.
                if (nextBoundary > currentSession.stop)
                    return false;

                closeTime = nextBoundary;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A time inside a session at or before the current one is kept unchanged, and a time
        /// inside a later session is rejected. A time between sessions is replaced by the current
        /// session's start, unless it lies past the current stop and at or after the next session's
        /// start.
        /// </summary>
        private static bool TryResolveEffectiveLastCandleTime(DateTime lastCandleTime, int currentSessionIndex, TradeTimeSpanCollection tradeTimeSpans, out DateTime effectiveLastCandleTime)
        {
            effectiveLastCandleTime = lastCandleTime;
            if (lastCandleTime == DateTime.MinValue || lastCandleTime == DateTime.MaxValue)
                return false;

            var sessionIndex = FindSessionContainingTime(lastCandleTime, tradeTimeSpans);
            if (sessionIndex > currentSessionIndex)
                return false;

            if (sessionIndex >= 0)
                return true;

            var currentSession = tradeTimeSpans[currentSessionIndex];
            if (lastCandleTime > currentSession.stop &&
                currentSessionIndex + 1 < tradeTimeSpans.Count &&
                lastCandleTime >= tradeTimeSpans[currentSessionIndex + 1].start)
            {
                return false;
            }

            effectiveLastCandleTime = currentSession.start;
            return true;
        }

        private static int FindSessionContainingTime(DateTime time, TradeTimeSpanCollection tradeTimeSpans)
        {
            for (var i = 0; i < tradeTimeSpans.Count; i++)
            {
                var session = tradeTimeSpans[i];
                // Session stop is inclusive here, unlike FindCurrentTradeSession, so a candle
                // stamped exactly at a session stop still belongs to that session.
                if (time >= session.start && time <= session.stop)
                    return i;
            }

            return -1;
        }

        private static int FindCurrentTradeSession(DateTime now, TradeTimeSpanCollection tradeTimeSpans)
        {
            for (var i = 0; i < tradeTimeSpans.Count; i++)
            {
                var session = tradeTimeSpans[i];
                if (now >= session.start && now < session.stop)
                    return i;
            }

            return -1;
        }

        private static bool TryResolveNextBoundaryInSession(DateTime anchor, DateTime now, TradeDateSpan session, int periodSeconds, out DateTime nextBoundary)
        {
            nextBoundary = DateTime.MinValue;
            var periodTicks = TimeSpan.FromSeconds(periodSeconds).Ticks;
            var effectiveAnchor = anchor < session.start ? session.start : anchor;

            // When the anchor is still ahead of now, the first boundary is one full period after
            // it, capped at the session stop.
            if (effectiveAnchor > now)
            {
                var firstCandidate = effectiveAnchor.AddTicks(periodTicks);
                nextBoundary = firstCandidate <= session.stop ? firstCandidate : session.stop;
                return nextBoundary > now;
            }

            var elapsedTicks = (now - effectiveAnchor).Ticks;
            // The +1 moves to the first boundary strictly after now. For example, anchor 09:30,
            // period 300 s and now 09:47:10 give 1030 s / 300 = 3, +1 = 4, so 09:50. At now 09:45
            // exactly it gives 09:50, not 09:45.
            var passedCount = elapsedTicks / periodTicks + 1;
            var candidate = effectiveAnchor.AddTicks(passedCount * periodTicks);

            // The last candle of a session is shortened to end at the session stop, so the
            // countdown never runs past it.
            nextBoundary = candidate <= session.stop ? candidate : session.stop;
            return nextBoundary > now;
        }

        public void Render(DrawingContext dc, ChartRenderContext ctx)
        {
            if (!ctx.IsMainChart || ViewContext == null)
                return;

            if (!ChartDisplaySettings.Instance.ShowCandleCountdown)
                return;

            // The same server time drives both the refresh and the remaining time, so the text
            // matches the close time just computed.
            var now = DateTimeService.ServerTime;
            RefreshCloseTime(now);
            if (!_hasVisibleCountdown)
                return;

            var text = FormatCountdownText(_currentCloseTime - now);
            var typeface = new Typeface(Themes.Fonts.JALSAVANJinRongTi);
            var textBrush = Themes.Brushes["Brush.TextPrimary"];
            var fillBrush = Themes.Brushes["Brush.Chart.FloatBackground"];
            var borderBrush = Themes.Brushes["Brush.Border04"];

            var formattedText = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                Themes.Fonts[FontKeys.Smallest],
                textBrush);

            // The badge size is the measured text plus padding on each side; it is placed
            // CountdownMargin in from the plot area's right and bottom edges.
            var width = formattedText.Width + (CountdownPaddingX * 2);
            var height = formattedText.Height + (CountdownPaddingY * 2);
            var x = ctx.PlotArea.Right - width - CountdownMargin;
            var y = ctx.PlotArea.Bottom - height - CountdownMargin;
            var rect = new Rect(x, y, width, height);

            dc.DrawRectangle(fillBrush, new Pen(borderBrush, 1), rect, CountdownCornerRadius, CountdownCornerRadius);
            dc.DrawText(formattedText, new Point(x + CountdownPaddingX, y + CountdownPaddingY));
        }
    }
}
