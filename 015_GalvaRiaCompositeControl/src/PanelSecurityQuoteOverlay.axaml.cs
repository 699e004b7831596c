/*
 * Shows the name, latest price, change, change percentage and direction arrow for whichever
 * security an ISecuritySettable currently holds. The source is polled every 500 ms while the panel
 * is attached; when SyncSecurity sees a different security, it restarts. A restart makes a
 * one-shot realtime request to fill the line, then registers a push subscription whose fields are
 * merged into _fields. _requestVersion is bumped by every stop and start. Together with
 * _isAttached and _security, it lets late responses and posted pushes detect that they are stale
 * and drop out. Every display update goes through BuildLine and then Apply.
 */
using Avalonia.Controls;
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
using System;
using System.Collections.Generic;
using System.Text;

namespace GalvaRia.CompositeControl;

public sealed partial class PanelSecurityQuoteOverlay : StackPanel
{
    /// <summary>
    /// Single key under which the push job is held in the feed scope.
    /// </summary>
    private const string RealtimeFeedKey = "panel-security-quote-overlay:realtime";
    /// <summary>
    /// Null when the locator supplies no service; RestartSubscription then leaves only the
    /// placeholder line.
    /// </summary>
    private readonly IQuoteDataCore? _quoteDataCore;
    private readonly ISecuritySettable _securitySource;
    private readonly FxTextBlock _nameBlock;
    private readonly FxTextBlock _latestBlock;
    private readonly FxTextBlock _riseAmountBlock;
    private readonly FxTextBlock _risePercentageBlock;
    private readonly GalvaRiaIcon _riseDirectionIcon;
    private readonly WidgetFeedScope _feedScope;
    private Avalonia.Threading.DispatcherTimer? _securityPollTimer;
    /// <summary>
    /// Same field list for the initial request and the push subscription.
    /// </summary>
    private static readonly IReadOnlyList<QuoteField> RequestFields =
    [
        QuoteFields.security_name,
        QuoteFields.latest,
        QuoteFields.prev_close,
        QuoteFields.pre_settlement,
        QuoteFields.rise_amount,
        QuoteFields.rise_percentage
    ];
    private static readonly TimeSpan SecurityPollInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Merged latest values; null makes BuildLine show placeholders.
    /// </summary>
    private Dictionary<QuoteField, object?>? _fields;
    /// <summary>
    /// Generation counter that async work compares against to detect that it is stale.
    /// </summary>
    private int _requestVersion;
    private bool _isAttached;
    /// <summary>
    /// Sentinel start value; reset on detach so the next attach sees a change and subscribes again.
    /// </summary>
    private Security _security = Security.BadSecurity;

    public PanelSecurityQuoteOverlay(ISecuritySettable securitySource)
    {
        _securitySource = securitySource;
        _quoteDataCore = ServiceLocator.GetService<IQuoteDataCore>();
        _feedScope = new WidgetFeedScope(this);

        Orientation = Avalonia.Layout.Orientation.Horizontal;
        Spacing = 8;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        // The overlay receives no pointer input.
        IsHitTestVisible = false;

        _nameBlock = CreateBlock();
        _latestBlock = CreateBlock();
        _riseAmountBlock = CreateBlock();
        _risePercentageBlock = CreateBlock();
        _riseDirectionIcon = new GalvaRiaIcon(IconKeys.FillArrowUp, "Brush.TextSecondary", "Brush.TextSecondary")
        {
            SizePattern = IconSizePattern.DialogPrompt,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsVisible = false,
            IsHitTestVisible = false
        };

        Children.Add(_nameBlock);
        Children.Add(_latestBlock);
        Children.Add(_riseAmountBlock);
        Children.Add(_risePercentageBlock);
        Children.Add(_riseDirectionIcon);

        // _security is still BadSecurity here, so this shows "--" everywhere.
        Apply(BuildLine(null));
        AttachedToVisualTree += (_, _) => OnAttached();
        DetachedFromVisualTree += (_, _) => OnDetached();
    }

    private static FxTextBlock CreateBlock()
    {
        var block = new FxTextBlock
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            TextWrapping = Avalonia.Media.TextWrapping.NoWrap
        };
        TextBlockExtension.SetFontSizeKey(block, FontKeys.Normal);
        TextBlockExtension.SetForegroundKey(block, "Brush.TextSecondary");
        return block;
    }

    private void OnAttached()
    {
        _isAttached = true;
        SyncSecurity();
        // The timer is reused across attach cycles; Tick is added here and removed on detach, so
        // each attach leaves one handler.
        _securityPollTimer ??= new Avalonia.Threading.DispatcherTimer
        {
            Interval = SecurityPollInterval
        };
        _securityPollTimer.Tick += OnSecurityPollTick;
        _securityPollTimer.Start();
    }

    private void OnDetached()
    {
        // Clearing the flag first makes in-flight awaits and posted updates bail out.
        _isAttached = false;
        if (_securityPollTimer is not null)
        {
            _securityPollTimer.Tick -= OnSecurityPollTick;
            _securityPollTimer.Stop();
        }
        StopSubscription();
        _security = Security.BadSecurity;
        _fields = null;
    }

    private void OnSecurityPollTick(object? sender, EventArgs e)
    {
        SyncSecurity();
    }

    private void SyncSecurity()
    {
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
        // StopSubscription already bumps the version and this bumps it again. For example, 4 goes
        // to 5 and then 6, so this run owns 6, and any later restart makes it stale.
        StopSubscription();
        _fields = null;

        var requestVersion = ++_requestVersion;
        // Blanks the previous security's values while the request is pending.
        Apply(BuildLine(null));

        if (_quoteDataCore is null || Security.IsNullOrBad(security))
        {
            Apply(BuildLine(null));
            return;
        }

        try
        {
            var response = await _quoteDataCore.RequestRealtimeV2(security, RequestFields);
            // Awaiting yields to the UI thread, so detach or a security change may have happened
            // meanwhile.
            if (!_isAttached || requestVersion != _requestVersion || security != _security)
            {
                return;
            }

            // No entry for the security leaves _fields null and the line on placeholders.
            response.data.TryGetValue(security, out var initial);
            // Copying gives pushes a dictionary of their own to merge into.
            _fields = initial is null ? null : new Dictionary<QuoteField, object?>(initial);
            Apply(BuildLine(_fields));

            var pushJob = _quoteDataCore.SubscribeRealtimeV2(security, RequestFields);
            if (!_isAttached || requestVersion != _requestVersion || security != _security)
            {
                // A stale job is stopped here because nothing else will own it.
                pushJob.Stop();
                return;
            }

            _feedScope.TryRegisterPushJob(RealtimeFeedKey, security, pushJob, OnRealtimePushed);
        }
        catch (Exception ex)
        {
            // Failures of a superseded request are dropped silently.
            if (requestVersion != _requestVersion)
            {
                return;
            }
            LogHelper.Quote.LogError($"[PanelSecurityQuoteOverlay] 行情标题初始化失败: {ex}");
        }
    }

    private void StopSubscription()
    {
        // unchecked lets the counter wrap at int.MaxValue instead of throwing; equality checks
        // still work after wrapping.
        unchecked
        {
            _requestVersion++;
        }
        _feedScope.StopAll();
    }

    /// <summary>
    /// Captures security and version on arrival; changes to the controls happen only in the closure
    /// posted to the UI thread.
    /// </summary>
    private void OnRealtimePushed(IPushJob<IRealTimePushData> pushJob, IRealTimePushData pushData)
    {
        var requestSecurity = _security;
        var requestVersion = _requestVersion;
        if (Security.IsNullOrBad(requestSecurity))
        {
            return;
        }

        try
        {
            var fields = pushData.FindDataBySecurity(requestSecurity);
            if (fields is null || fields.Count == 0)
            {
                return;
            }

            // Snapshot taken before posting so the closure does not read the push data later.
            var snapshot = new Dictionary<QuoteField, object?>(fields);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Rechecked on the UI thread, where a restart or detach may have run since the
                // push arrived.
                if (!_isAttached || requestVersion != _requestVersion || requestSecurity != _security)
                {
                    return;
                }

                // Merge, not replace: a push carrying only latest keeps the earlier name and
                // change values.
                _fields ??= new Dictionary<QuoteField, object?>();
                foreach (var (field, value) in snapshot)
                {
                    _fields[field] = value;
                }
                Apply(BuildLine(_fields));
            }, Avalonia.Threading.DispatcherPriority.Render);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[PanelSecurityQuoteOverlay] 行情标题推送处理失败: {ex}");
        }
    }

    private QuoteLine BuildLine(Dictionary<QuoteField, object?>? fields)
    {
        var name = ResolveName(fields);

        // Without data, the line shows the name and "--" with empty change texts, neutral colour
        // and no arrow.
        if (fields is null)
        {
            return new QuoteLine(name, "--", "Brush.TextSecondary", string.Empty, "Brush.TextSecondary", string.Empty, "Brush.TextSecondary", 0);
        }

        var latestText = FieldTextConverter.Convert(_security, QuoteFields.latest, fields, FieldValueFormat.market_precise);
        var latestKey = ResolveColorKey(QuoteFields.latest, fields, FieldValueColor.rise_fall_by_preclose, latestText);

        var changeText = FieldTextConverter.Convert(_security, QuoteFields.rise_amount, fields, FieldValueFormat.ChangeWithPrefix);
        var changeKey = ResolveColorKey(QuoteFields.rise_amount, fields, FieldValueColor.rise_fall_by_zero, changeText);

        var rateText = FieldTextConverter.Convert(_security, QuoteFields.rise_percentage, fields, FieldValueFormat.percentage);
        var rateKey = ResolveColorKey(QuoteFields.rise_percentage, fields, FieldValueColor.rise_fall_by_zero, rateText);

        // Taken from the formatted text so the arrow agrees with what is displayed.
        var direction = ResolveDirection(changeText);
        return new QuoteLine(name, latestText, latestKey, changeText, changeKey, rateText, rateKey, direction);
    }

    private void Apply(QuoteLine line)
    {
        _nameBlock.Text = line.Name;
        _latestBlock.Text = line.Latest;
        TextBlockExtension.SetForegroundKey(_latestBlock, line.LatestKey);
        _riseAmountBlock.Text = line.RiseAmount;
        TextBlockExtension.SetForegroundKey(_riseAmountBlock, line.RiseAmountKey);
        _risePercentageBlock.Text = line.RisePercentage;
        TextBlockExtension.SetForegroundKey(_risePercentageBlock, line.RisePercentageKey);

        if (line.Direction == 0)
        {
            _riseDirectionIcon.IsVisible = false;
            return;
        }

        _riseDirectionIcon.IsVisible = true;
        _riseDirectionIcon.IconKey = line.Direction > 0 ? IconKeys.FillArrowUp : IconKeys.FillArrowDown;
        // The arrow takes the same colour key as the change amount.
        _riseDirectionIcon.FillColorKey = line.RiseAmountKey;
    }

    /// <summary>
    /// Picks in order: "--" for a bad security, a pushed name unless it is blank or "--", the local
    /// code database name, and finally the raw code.
    /// </summary>
    private string ResolveName(Dictionary<QuoteField, object?>? fields)
    {
        if (Security.IsNullOrBad(_security))
        {
            return "--";
        }

        if (fields is not null
            && fields.TryGetValue(QuoteFields.security_name, out var value)
            && value is not null)
        {
            var text = value.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(text) && text != "--")
            {
                return text;
            }
        }

        var localName = CodeDBManager.GetSecurityName(_security.Code.ToString(), _security.Market);
        if (!string.IsNullOrWhiteSpace(localName))
        {
            return localName;
        }

        return _security.Code.ToString();
    }

    /// <summary>
    /// Reads the sign of the displayed change: 1 for a rise, -1 for a fall, 0 for no change or
    /// a placeholder such as "--", which hides the arrow.
    /// </summary>
    private static int ResolveDirection(string changeText)
    {
        if (string.IsNullOrWhiteSpace(changeText)
            || !double.TryParse(changeText.Trim().TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double change))
        {
            return 0;
        }

        return Math.Sign(change);
    }

    /// <summary>
    /// Any colour lookup failure falls back to the neutral brush rather than escaping from
    /// BuildLine.
    /// </summary>
    private string ResolveColorKey(QuoteField field, Dictionary<QuoteField, object?>? fields, FieldValueColor mode, string displayText)
    {
        try
        {
            return FieldColorKeyConverter.Convert(_security, field, fields, mode, displayText, false);
        }
        catch
        {
            return "Brush.TextSecondary";
        }
    }

    /// <summary>
    /// Every text and brush key needed for one render, so Apply updates all blocks together.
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
