/*
 * Builds margin-based cost and leverage text for a quote header, for the given security, its
 * latest price and the current trading account. Update supplies the security and price.
 * SyncContext spots a change of security or account, and Invalidate then clears results and bumps
 * a version counter, so CalculateAsync drops results from an older context. TryRequest starts a
 * calculation unless one is pending, the price was already requested, or a 15-second back-off is
 * running. A one-second DispatcherTimer keeps retrying while the latest price is unrequested.
 * Account events are handled on the UI thread, and _changed is raised whenever the shown text may
 * differ.
 */
using System.Globalization;
using Avalonia.Threading;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.Header;

internal sealed class SecurityHeaderTradeFields : IDisposable
{
    private readonly Action _changed;
    /// <summary>
    /// When either service is missing, Update returns at once, so the object never activates and
    /// GetText always returns "--".
    /// </summary>
    private readonly ITradeCallerManager? _accounts = ServiceLocator.GetService<ITradeCallerManager>();
    private readonly IMarginService? _margin = ServiceLocator.GetService<IMarginService>();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private Security _security = Security.BadSecurity;
    private BrokerAccount? _account;
    /// <summary>
    /// _price is the latest quote price and _requestedPrice is the price of the last request
    /// started; NaN means none, and equal values mean no new request is needed.
    /// </summary>
    private double _price = double.NaN;
    private double _requestedPrice = double.NaN;
    private MarginInfo _result;
    private double _leverage = double.NaN;
    /// <summary>
    /// CalculateAsync captures this value and discards its result if Invalidate has incremented it
    /// since.
    /// </summary>
    private int _contextVersion;
    private bool _active;
    private bool _pending;
    /// <summary>
    /// UTC time before which TryRequest will not start a request; the default value means no wait.
    /// </summary>
    private DateTime _retryAfter;

    public SecurityHeaderTradeFields(Action changed)
    {
        _changed = changed;
        _timer.Tick += OnTimerTick;
    }

    /// <summary>
    /// The first call subscribes to account events. If the price changes but the context stays the
    /// same, no request starts here; UpdateTimer starts the timer, and the next tick requests
    /// within about a second.
    /// </summary>
    public void Update(Security security, double price)
    {
        if (_accounts is null || _margin is null)
        {
            return;
        }
        if (!_active)
        {
            _active = true;
            _accounts.CurrentAccountChanged += OnCurrentAccountChanged;
            _accounts.AccountLoginChanged += OnLoginChanged;
        }
        _price = price;
        if (SyncContext(security))
        {
            TryRequest();
        }
        else if (!IsValid(price) && IsValid(_requestedPrice))
        {
            // The new price is invalid but an earlier price was requested: drop that result and
            // any calculation still running.
            Invalidate();
        }
        UpdateTimer();
    }

    /// <summary>
    /// Returns "--" unless the cached context still matches the arguments, the account is still
    /// current and the price is valid. The default _result holds zero margins, which Amount also
    /// shows as "--".
    /// </summary>
    public string GetText(QuoteHeaderFieldSource source, Security security)
    {
        if (!_active || _security != security || _account is null || _accounts is null || !Equals(_account, _accounts.CurrentAccount) || !IsValid(_price))
        {
            return "--";
        }
        return source switch
        {
            QuoteHeaderFieldSource.ShortCost => security.Market.IsOption() ? Amount(_result.MarginShort) : FuturesMarginText(_result),
            QuoteHeaderFieldSource.ApproxCost => Amount(_result.MarginLong),
            QuoteHeaderFieldSource.Leverage => Amount(_leverage),
            _ => "--"
        };
    }

    /// <summary>
    /// The next Update reactivates and resubscribes; Invalidate makes any running calculation
    /// discard its result.
    /// </summary>
    public void Reset()
    {
        if (!_active)
        {
            return;
        }
        _active = false;
        if (_accounts is not null)
        {
            _accounts.CurrentAccountChanged -= OnCurrentAccountChanged;
            _accounts.AccountLoginChanged -= OnLoginChanged;
        }
        _timer.Stop();
        _security = Security.BadSecurity;
        _account = null;
        _price = double.NaN;
        Invalidate();
    }

    public void Dispose()
    {
        Reset();
        _timer.Tick -= OnTimerTick;
    }

    /// <summary>
    /// An account that the manager no longer reports as existing counts as null. Returns true,
    /// after invalidating, only when the security or account changed.
    /// </summary>
    private bool SyncContext(Security security)
    {
        var account = _accounts?.CurrentAccount;
        if (account is not null && _accounts?.Exists(account) != true)
        {
            account = null;
        }
        if (_security == security && Equals(_account, account))
        {
            return false;
        }
        _security = security;
        _account = account;
        Invalidate();
        return true;
    }

    private void Invalidate()
    {
        _contextVersion++;
        _pending = false;
        _requestedPrice = double.NaN;
        _result = default;
        _leverage = double.NaN;
        _retryAfter = default;
    }

    /// <summary>
    /// Passing null means the change concerns whatever account is tracked.
    /// </summary>
    private void OnCurrentAccountChanged(BrokerAccount account) => DispatchAccountChange(null);

    /// <summary>
    /// Passing the account lets ApplyAccountChange ignore login changes of other accounts.
    /// </summary>
    private void OnLoginChanged(BrokerAccount account, bool loggedIn) => DispatchAccountChange(account);

    /// <summary>
    /// State and the DispatcherTimer belong to the UI thread, so handling off that thread is posted
    /// there.
    /// </summary>
    private void DispatchAccountChange(BrokerAccount? affected)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyAccountChange(affected);
            return;
        }
        Dispatcher.UIThread.Post(() => ApplyAccountChange(affected));
    }

    private void ApplyAccountChange(BrokerAccount? affected)
    {
        if (!_active)
        {
            return;
        }
        // When the context is unchanged, only a login change of the tracked account, or a
        // current-account change, clears the result so margin is fetched again.
        if (!SyncContext(_security))
        {
            if (affected is not null && !Equals(_account, affected))
            {
                return;
            }
            Invalidate();
        }
        _changed();
        TryRequest();
        UpdateTimer();
    }

    private void OnTimerTick(object? sender, EventArgs e)
    {
        TryRequest();
        UpdateTimer();
    }

    /// <summary>
    /// Runs only while a valid price has not been requested; TryRequest may still decline because
    /// of pending or back-off, so the ticks keep retrying.
    /// </summary>
    private void UpdateTimer()
    {
        if (_active && _account is not null && IsValid(_price) && !_requestedPrice.Equals(_price))
        {
            _timer.Start();
            return;
        }
        _timer.Stop();
    }

    private void TryRequest()
    {
        if (!_active || _account is not { } account || _margin is null || !IsValid(_price) || _pending || _requestedPrice.Equals(_price) || DateTime.UtcNow < _retryAfter)
        {
            return;
        }
        // Mark the price as requested before starting, so later ticks with the same price do not
        // duplicate the call; the task is not awaited.
        _requestedPrice = _price;
        _pending = true;
        _ = CalculateAsync(account, _security, _price, _contextVersion);
    }

    /// <summary>
    /// Options need an order code from a helper, and futures use the security code. Context is
    /// rechecked after each await. A bad code returns without RetryLater, so the same price is not
    /// retried.
    /// </summary>
    private async Task CalculateAsync(BrokerAccount account, Security security, double price, int version)
    {
        try
        {
            var orderCode = security.Market.IsOption()
                ? await TradeOrderCodeHelper.GetOrderCodeAsync(security)
                : security.Code.ToString();
            if (!IsCurrent(account, version) || string.IsNullOrWhiteSpace(orderCode))
            {
                return;
            }

            var code = new Code_F(orderCode, security.Market);
            if (code.IsBad)
            {
                return;
            }

            var margin = await _margin!.GetMarginAsync(account, code.InstrumentId, code.Exchange, price);
            if (!IsCurrent(account, version))
            {
                return;
            }
            _result = margin;
            // Leverage = price × trade coefficient ÷ the larger margin, e.g. 4000 × 10 ÷ 4400 ≈
            // 9.09. Options get NaN.
            var requiredMargin = Math.Max(margin.MarginLong, margin.MarginShort);
            _leverage = !security.Market.IsOption() && IsValid(requiredMargin)
                ? price * VarietyManager.GetTradeCoefficient(code) / requiredMargin
                : double.NaN;
            // Neither margin is usable: keep the result but back off before asking again.
            if (!IsValid(margin.MarginLong) && !IsValid(margin.MarginShort))
            {
                RetryLater();
            }
            _changed();
        }
        catch (Exception ex)
        {
            // A failure for an outdated context is dropped silently; otherwise results are
            // cleared, a back-off is set, and only the exception type is logged.
            if (!IsCurrent(account, version))
            {
                return;
            }
            _result = default;
            _leverage = double.NaN;
            RetryLater();
            _changed();
            LogHelper.Trade.LogWarn("[SecurityHeaderTradeFields] 盘口成本查询失败: " + ex.GetType().Name);
        }
        finally
        {
            // A newer context owns _pending, so only the matching version clears it and
            // re-evaluates the timer.
            if (version == _contextVersion)
            {
                _pending = false;
                UpdateTimer();
            }
        }
    }

    /// <summary>
    /// NaN makes the same price eligible again, but only after 15 seconds.
    /// </summary>
    private void RetryLater()
    {
        _requestedPrice = double.NaN;
        _retryAfter = DateTime.UtcNow.AddSeconds(15);
    }

    private bool IsCurrent(BrokerAccount account, int version)
    {
        return _active &&
               version == _contextVersion &&
               _accounts is not null &&
               Equals(_accounts.CurrentAccount, account) &&
               _accounts.Exists(account);
    }

    private static string FuturesMarginText(MarginInfo margin)
    {
        // Shows one amount when long and short margins are equal, otherwise both, labelled.
        return margin.MarginLong == margin.MarginShort ? Amount(margin.MarginLong) : $"多 {Amount(margin.MarginLong)} / 空 {Amount(margin.MarginShort)}";
    }

    /// <summary>
    /// Zero, negatives, NaN and infinities are all treated as no value.
    /// </summary>
    private static bool IsValid(double value) => double.IsFinite(value) && value > 0;

    /// <summary>
    /// For example, 12345.678 becomes "12,345.68" under en-US.
    /// </summary>
    private static string Amount(double value) => IsValid(value) ? value.ToString("#,0.##", CultureInfo.CurrentCulture) : "--";
}
