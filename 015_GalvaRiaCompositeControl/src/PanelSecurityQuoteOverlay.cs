/*
 * Shows a one-line quote header for whatever security an external source currently holds: name,
 * latest price, change amount, change percent and a direction arrow. While the control is attached
 * to the visual tree, a timer polls the source every half second. When the security changes, the
 * old feed is stopped, a snapshot is requested, and a realtime push subscription is registered
 * through the widget feed scope. Pushes are merged into a shared field dictionary, turned into an
 * immutable QuoteLine and applied to the child controls on the UI thread. A version counter
 * discards snapshot results and subscriptions that finish after a newer restart or stop.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl
{
    public sealed partial class PanelSecurityQuoteOverlay : StackPanel
    {
        private const string RealtimeFeedKey = "panel-security-quote-overlay:realtime";
        /// <summary>
        /// These fields are requested by both the snapshot and the push subscription; BuildLine and
        /// ResolveName read only these.
        /// </summary>
        private static readonly IReadOnlyList<QuoteField> RequestFields =
        [
            QuoteFields.security_name,
            QuoteFields.latest,
            QuoteFields.prev_close,
            QuoteFields.pre_settlement,
            QuoteFields.rise_amount,
            QuoteFields.rise_percentage,
        ];

        private static readonly TimeSpan SecurityPollInterval = TimeSpan.FromMilliseconds(500);

        private readonly IQuoteDataCore _quoteDataCore;
        private readonly ISecuritySettable _securitySource;
        private readonly FxTextBlock _nameBlock;
        private readonly FxTextBlock _latestBlock;
        private readonly FxTextBlock _riseAmountBlock;
        private readonly FxTextBlock _risePercentageBlock;
        private readonly GalvaRiaIcon _riseDirectionIcon;
        private readonly WidgetFeedScope _feedScope;

        /// <summary>
        /// Created on first attach and reused afterwards; its Tick handler is added on each attach
        /// and removed on detach, so handlers never pile up.
        /// </summary>
        private DispatcherTimer? _securityPollTimer;
        /// <summary>
        /// Latest known values for _security, replaced by each snapshot and updated in place by
        /// pushes; null means no data yet.
        /// </summary>
        private Dictionary<QuoteField, object?>? _fields;
        private Security _security = Security.BadSecurity;
        /// <summary>
        /// Bumped on every restart and stop; an async continuation that sees a different value
        /// knows it is stale.
        /// </summary>
        private int _requestVersion;

        public PanelSecurityQuoteOverlay(ISecuritySettable securitySource)
        {
            _securitySource = securitySource;
            _quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();
            _feedScope = new WidgetFeedScope(this);

            Orientation = Orientation.Horizontal;
            Spacing = 8;
            VerticalAlignment = VerticalAlignment.Center;
            HorizontalAlignment = HorizontalAlignment.Left;
            // Hit testing is off so pointer input reaches whatever lies beneath this display-only
            // overlay.
            IsHitTestVisible = false;

            _nameBlock = CreateBlock();
            _latestBlock = CreateBlock();
            _riseAmountBlock = CreateBlock();
            _risePercentageBlock = CreateBlock();
            _riseDirectionIcon = new GalvaRiaIcon(FigmaIconKeys.FillArrowUp24, "Brush.TextSecondary", "Brush.TextSecondary")
            {
                SizePattern = IconSizePattern.P24,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false,
                IsHitTestVisible = false
            };

            Children.Add(_nameBlock);
            Children.Add(_latestBlock);
            Children.Add(_riseAmountBlock);
            Children.Add(_risePercentageBlock);
            Children.Add(_riseDirectionIcon);

            // Starts with the placeholder line, so the controls show dashes before any attach.
            Apply(BuildLine(null));
            AttachedToVisualTree += (_, _) => OnAttached();
            DetachedFromVisualTree += (_, _) => OnDetached();
        }

        private static FxTextBlock CreateBlock()
        {
            var block = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap
            };
            block.SetFontSizeKey(FontKeys.Normal);
            block.SetForegroundKey("Brush.TextSecondary");

            return block;
        }

        private void OnAttached()
        {
            // Syncs immediately rather than waiting for the first tick, so the header updates on
            // attach without a half-second delay.
            SyncSecurity();
            _securityPollTimer ??= new DispatcherTimer
            {
                Interval = SecurityPollInterval
            };
            _securityPollTimer.Tick += OnSecurityPollTick;
            _securityPollTimer.Start();
        }

        private void OnDetached()
        {
            if (_securityPollTimer != null)
            {
                _securityPollTimer.Tick -= OnSecurityPollTick;
                _securityPollTimer.Stop();
            }

            StopSubscription();
            // Cleared so the next attach sees a change and subscribes again, even for the same
            // security.
            _security = Security.BadSecurity;
        }

        private void OnSecurityPollTick(object? sender, EventArgs e)
        {
            SyncSecurity();
        }

        private void SyncSecurity()
        {
            // Only a changed security restarts the feed; polling an unchanged source does nothing.
            var security = _securitySource.security;
            if (security == _security)
            {
                return;
            }

            _security = security;
            RestartSubscription(security);
        }

        private async void RestartSubscription(Security security)
        {
            StopSubscription();
            _fields = null;
            // Captured after StopSubscription has already bumped the counter, so this token is
            // newer than any earlier request.
            var requestVersion = ++_requestVersion;

            // With no quote service or no valid security, the placeholder line is shown and no
            // request is made.
            if (_quoteDataCore == null || Security.IsNullOrBad(security))
            {
                Apply(BuildLine(null));
                return;
            }

            try
            {
                var response = await _quoteDataCore.RequestRealtimeV2(security, RequestFields);
                // The await may resume after another restart or a detach; a mismatch in either the
                // version or the security drops this result.
                if (requestVersion != _requestVersion || security != _security)
                {
                    return;
                }

                response.data.TryGetValue(security, out var fields);
                // Copied so later pushes can change the dictionary without touching the response's
                // own data; a missing entry leaves _fields null.
                _fields = fields == null ? null : new Dictionary<QuoteField, object?>(fields);
                Apply(BuildLine(_fields));

                var pushJob = _quoteDataCore.SubscribeRealtimeV2(security, RequestFields);
                // A stale job is stopped here because it has not yet been handed to the feed
                // scope, which would otherwise be the one to stop it.
                if (requestVersion != _requestVersion || security != _security)
                {
                    pushJob.Stop();
                    return;
                }

                // Handing the job to the feed scope lets StopSubscription end it through StopAll.
                _feedScope.TryRegisterPushJob(RealtimeFeedKey, security, pushJob, OnRealtimePushed);
            }
            catch (Exception ex)
            {
                // Failures from superseded requests are dropped silently; only the current request
                // logs.
                if (requestVersion != _requestVersion)
                {
                    return;
                }

                LogHelper.Quote.LogError($"[PanelSecurityQuoteOverlay] 行情标题初始化失败: {ex}");
            }
        }

        private void StopSubscription()
        {
            // Bumping the version first invalidates any snapshot still being awaited, before the
            // registered push jobs are stopped.
            _requestVersion++;
            _feedScope.StopAll();
        }

        private void OnRealtimePushed(IPushJob<IRealTimePushData> pushJob, IRealTimePushData pushData)
        {
            // Reads _security once, so the whole push is handled against one security even if it
            // changes during handling.
            var security = _security;
            if (Security.IsNullOrBad(security))
            {
                return;
            }

            try
            {
                var pushedFields = pushData.FindDataBySecurity(security);
                if (pushedFields == null || pushedFields.Count == 0)
                {
                    return;
                }

                // A push that arrives before any snapshot starts the dictionary; later pushes
                // overwrite only the fields they carry, e.g. a push with only latest keeps the
                // previous rise_amount.
                if (_fields == null)
                {
                    _fields = new Dictionary<QuoteField, object?>(pushedFields);
                }
                else
                {
                    foreach (var pair in pushedFields)
                    {
                        _fields[pair.Key] = pair.Value;
                    }
                }

                // The line is built where the push arrives, and only the control updates are
                // posted to the UI thread at render priority.
                var line = BuildLine(_fields);
                Dispatcher.UIThread.Post(() => Apply(line), DispatcherPriority.Render);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[PanelSecurityQuoteOverlay] 行情标题推送处理失败: {ex}");
            }
        }

        private QuoteLine BuildLine(Dictionary<QuoteField, object?>? fields)
        {
            var name = ResolveName(fields);
            if (fields == null)
            {
                // With no data the name is still resolved, latest shows dashes, the change texts
                // are blank, all colors are secondary, and direction 0 hides the arrow.
                return new QuoteLine(name, "--", "Brush.TextSecondary", string.Empty, "Brush.TextSecondary", string.Empty, "Brush.TextSecondary", 0);
            }

            // Each value is formatted first and its text is passed to the color lookup, so the
            // color follows the shown text; latest uses nominal coloring and the two change fields
            // use common coloring.
            var latestText = FieldTextConverter.Convert(_security, QuoteFields.latest, fields, FieldValueFormat.Normal);
            var latestKey = ResolveColorKey(QuoteFields.latest, fields, FieldValueColor.Nominal, latestText);
            var riseAmountText = FieldTextConverter.Convert(_security, QuoteFields.rise_amount, fields, FieldValueFormat.Dynamic);
            var riseAmountKey = ResolveColorKey(QuoteFields.rise_amount, fields, FieldValueColor.CommonColor, riseAmountText);
            var risePercentageText = FieldTextConverter.Convert(_security, QuoteFields.rise_percentage, fields, FieldValueFormat.Percent);
            var risePercentageKey = ResolveColorKey(QuoteFields.rise_percentage, fields, FieldValueColor.CommonColor, risePercentageText);

            return new QuoteLine(
                name,
                latestText,
                latestKey,
                riseAmountText,
                riseAmountKey,
                risePercentageText,
                risePercentageKey,
                ResolveDirection(riseAmountText));
        }

        private void Apply(QuoteLine line)
        {
            _nameBlock.Text = line.Name;

            _latestBlock.Text = line.Latest;
            _latestBlock.SetForegroundKey(line.LatestKey);

            _riseAmountBlock.Text = line.RiseAmount;
            _riseAmountBlock.SetForegroundKey(line.RiseAmountKey);

            _risePercentageBlock.Text = line.RisePercentage;
            _risePercentageBlock.SetForegroundKey(line.RisePercentageKey);

            // Direction 0 hides the arrow; a positive value shows the up arrow and a negative one
            // the down arrow, tinted with the change-amount brush key.
            if (line.Direction == 0)
            {
                _riseDirectionIcon.IsVisible = false;
                return;
            }

            _riseDirectionIcon.IsVisible = true;
            _riseDirectionIcon.IconKey = line.Direction > 0
                ? FigmaIconKeys.FillArrowUp24
                : FigmaIconKeys.FillArrowDown24;
            _riseDirectionIcon.FillColorKey = line.RiseAmountKey;
        }

        /// <summary>
        /// The name falls back from the quote's security_name, skipping blank values or "--", to
        /// the code catalog name, then to the raw code; an invalid security shows "--".
        /// </summary>
        private string ResolveName(Dictionary<QuoteField, object?>? fields)
        {
            if (Security.IsNullOrBad(_security))
            {
                return "--";
            }

            if (fields != null &&
                fields.TryGetValue(QuoteFields.security_name, out var raw) &&
                raw != null)
            {
                var value = raw.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(value) && value != "--")
                {
                    return value;
                }
            }

            var catalogName = CodeDBManager.GetSecurityName(_security.Code.ToString(), _security.Market);
            if (!string.IsNullOrWhiteSpace(catalogName))
            {
                return catalogName;
            }

            return _security.Code.ToString();
        }

        private string ResolveColorKey(QuoteField field, Dictionary<QuoteField, object?>? fields, FieldValueColor mode, string displayText)
        {
            try
            {
                // Any exception from the converter falls back to the secondary text brush instead
                // of breaking the line.
                return FieldColorKeyConverter.Convert(_security, field, fields, mode, displayText, false);
            }
            catch
            {
                return "Brush.TextSecondary";
            }
        }

        /// <summary>
        /// Immutable bundle of every text, brush key and direction Apply writes, letting a push
        /// build it once and post it as a single value.
        /// </summary>
        private readonly record struct QuoteLine(
            string Name,
            string Latest,
            string LatestKey,
            string RiseAmount,
            string RiseAmountKey,
            string RisePercentage,
            string RisePercentageKey,
            int Direction);
    }
}
