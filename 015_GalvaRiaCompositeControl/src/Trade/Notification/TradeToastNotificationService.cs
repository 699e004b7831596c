/*
 * Turns trading events into bottom-right toast windows and a trade sound. The constructor
 * subscribes to order and fill events from the trade data center, and to failure events from the
 * counter caller and two cloud order services found through the service locator. Failure events
 * become error toasts with no throttling. Order events can become success toasts and, like fill
 * events, can trigger the sound, both gated by user settings. The success-toast and sound paths
 * share mutable fields holding the last signature and time, which drop repeats inside short
 * windows.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace GalvaRia.CompositeControl.Trade.Notification;

public sealed class TradeToastNotificationService : ITradeToastNotificationService
{
    private readonly ITrade _trade;
    private readonly ITradeSettingsAccessor _tradeSettingsAccessor;
    /// <summary>
    /// Filled by the service locator during construction; null when that service is not registered.
    /// </summary>
    private ICondiOrderOpService? _condiOrderOpService;
    private IStopOrderOpService? _stopOrderOpService;
    private ITradeCallerService? _tradeCallerService;
    private const string TradeSoundRelativeDirectory = "video";
    private const string TradeSoundFileName = "345db-xu5zd.wav";
    /// <summary>
    /// Window in milliseconds in which an identical toast or sound signature is dropped.
    /// </summary>
    private const int DuplicateSuppressMs = 1200;
    /// <summary>
    /// Window in milliseconds after any played sound in which every further sound is dropped,
    /// whatever its signature.
    /// </summary>
    private const int DoubleSoundSuppressMs = 250;

    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool MessageBeep(uint uType);

    /// <summary>
    /// SetLastError is needed so Marshal.GetLastWin32Error reports why a PlaySound call failed.
    /// </summary>
    [DllImport("winmm.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? pszSound, nint hmod, SoundFlags fdwSound);

    [Flags]
    private enum SoundFlags : uint
    {
        Async = 0x0001,
        FileName = 0x00020000,
    }

    /// <summary>
    /// Only the latest signature is kept, so interleaved events A, B, A each still pass the check.
    /// </summary>
    private string _lastToastSignature = string.Empty;
    private DateTime _lastToastAt = DateTime.MinValue;
    private string _lastTradeSoundSignature = string.Empty;
    private DateTime _lastTradeSoundAt = DateTime.MinValue;
    private DateTime _lastAnyTradeSoundAt = DateTime.MinValue;

    public TradeToastNotificationService(
        ITrade trade,
        ITradeSettingsAccessor tradeSettingsAccessor,
        ITradeCallerService? tradeCallerService = null)
    {
        _trade = trade;
        _tradeSettingsAccessor = tradeSettingsAccessor;
        // The callers service from the constructor has priority, because
        // SubscribeCounterOrderFailures only looks one up when this field is null.
        _tradeCallerService = tradeCallerService;
        if (_trade is not null)
        {
            _trade.OrderDataCenter.OrderDataChanged += OnOrderDataChanged;
            _trade.OrderDataCenter.TransactionOrderDataChanged += OnTransactionOrderDataChanged;
        }
        SubscribeCloudOrderFailures();
        SubscribeCounterOrderFailures();
    }

    private void SubscribeCounterOrderFailures()
    {
        // The ??= keeps an injected service and only asks the locator when none was given.
        _tradeCallerService ??= GalvaRia.ServiceBase.Infrastructure.ServiceLocator.TryGetService<ITradeCallerService>();
        if (_tradeCallerService is not null)
        {
            _tradeCallerService.OnOrderChanged += OnCounterOrderChanged;
        }
    }

    private void OnCounterOrderChanged(BrokerAccount account, OrderInfo order)
    {
        if (order is null || account is null)
        {
            return;
        }

        // A rejection with no reason is logged but not shown, so the user never sees a toast
        // without a cause.
        if (!TryBuildFailureNotification(order, out var title, out var detail))
        {
            if (order.Status == OrderStatus.Rejected || order.Status == OrderStatus.OrderCancelFailed)
            {
                LogHelper.Trade.LogWarn($"[TradeToastNotificationService] 拒单回报没有原因，跳过弹窗：account={account.AccountID} symbol={order.Symbol} status={order.Status}");
            }
            return;
        }

        NotifyFailure(title, detail, account.AccountID);
    }

    /// <summary>
    /// Succeeds only for Rejected or OrderCancelFailed orders with a non-blank Note, e.g. Rejected
    /// with Note "X" gives title "委托失败" and detail "原因：X". Any other status or a blank note returns
    /// false with both outputs null.
    /// </summary>
    internal static bool TryBuildFailureNotification(OrderInfo? order, out string? title, out string? detail)
    {
        title = null;
        detail = null;
        if (order is null)
        {
            return false;
        }

        title = order.Status switch
        {
            OrderStatus.Rejected => "委托失败",
            OrderStatus.OrderCancelFailed => "撤单失败",
            _ => null
        };

        if (title is null || string.IsNullOrWhiteSpace(order.Note))
        {
            // The title is cleared here because the switch may already have set it before the Note
            // check failed.
            title = null;
            return false;
        }

        detail = $"原因：{order.Note}";
        return true;
    }

    private void SubscribeCloudOrderFailures()
    {
        _condiOrderOpService = ServiceLocator.TryGetService<ICondiOrderOpService>();
        if (_condiOrderOpService is not null)
        {
            _condiOrderOpService.OrderChanged += OnCondiOrderChanged;
        }

        _stopOrderOpService = ServiceLocator.TryGetService<IStopOrderOpService>();
        if (_stopOrderOpService is not null)
        {
            _stopOrderOpService.StopOrderChanged += OnStopOrderChanged;
        }
    }

    private void OnCondiOrderChanged(BrokerAccount account, CondiOrderInfo order)
    {
        if (order is null || account is null)
        {
            return;
        }
        // Error status wins, and the return keeps an order that also has OrderFailed set from
        // producing a second toast.
        if (order.Status == ConditionStatus.Error)
        {
            ShowCloudOrderError("云条件单设置错误", order.Symbol, order.Message, account);
            return;
        }
        if (order.OrderFailed)
        {
            ShowCloudOrderError("云条件单委托失败", order.Symbol, order.Message, account);
        }
    }

    private void OnStopOrderChanged(BrokerAccount account, StopOrderInfo order)
    {
        if (order is null || account is null)
        {
            return;
        }
        if (order.Status == ConditionStatus.Error)
        {
            ShowCloudOrderError("止损止盈设置错误", order.Symbol, order.Message, account);
            return;
        }
        if (order.OrderFailed)
        {
            ShowCloudOrderError("止损止盈委托失败", order.Symbol, order.Message, account);
        }
    }

    private void ShowCloudOrderError(string title, string symbol, string message, BrokerAccount account)
    {
        // A blank message leaves only the symbol, e.g. symbol "A" gives detail "A"; otherwise it
        // becomes "A message".
        string detail = string.IsNullOrWhiteSpace(message)
            ? symbol
            : $"{symbol} {message}";
        NotifyFailure(title, detail, account.AccountID);
    }

    /// <summary>
    /// Failure toasts are always shown for a non-blank title, with none of the duplicate
    /// suppression used for success toasts.
    /// </summary>
    public void NotifyFailure(string title, string detail, string accountTag)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return;
        }

        LogHelper.Trade.LogError($"[TradeToastNotificationService] {title}：{detail}, account={accountTag}");
        TradeToastWindow.Show(title, detail, isSuccess: false, accountTag: accountTag);
    }

    public void EnsureInitialized()
    {
    }

    private void OnTransactionOrderDataChanged(BrokerAccount account, OrderInfo? order, TransactionInfo trade)
    {
        if (trade is null || account is null || _trade is null || _tradeSettingsAccessor is null)
        {
            return;
        }

        if (!_tradeSettingsAccessor.EnableTradeSound)
        {
            return;
        }

        // The execution ID alone is enough to identify a fill; without one, order ID, round-trip
        // time, volume and price together stand in for it.
        string soundSignature = !string.IsNullOrWhiteSpace(trade.ExecutionID)
            ? $"{account.AccountID}|{trade.ExecutionID}"
            : $"{account.AccountID}|{trade.OrderID}|{trade.ExecutionTime:O}|{trade.Volume}|{trade.Price}";

        TryPlayTradeSoundOnce(soundSignature);
    }

    private void OnOrderDataChanged(BrokerAccount account, OrderInfo order)
    {
        if (order is null || account is null ||
            _trade is null ||
            _tradeSettingsAccessor is null) return;

        // The sound depends only on EnableTradeSound, so it plays even when bottom-right prompts
        // are off.
        if (_tradeSettingsAccessor.EnableTradeSound && (order.Status == OrderStatus.Filled || order.Status == OrderStatus.PartialFilled))
        {
            // Including Filled makes each partial fill a new signature, so every increase in the
            // filled quantity can sound.
            TryPlayTradeSoundOnce($"{account.AccountID}|{order.OrderID}|{order.Status}|{order.Filled}");
        }

        if (!_tradeSettingsAccessor.ShowTradePromptAtBottomRight) return;

        (string title, string detail) = order.Status switch
        {
            OrderStatus.Submitted =>
                (order.Offset == Offset.Open ? "委托已提交" : "平仓委托已提交",
                 $"{order.Symbol},{order.OrderSide.GetEnumDescription()}{order.Offset.GetEnumDescription()},{order.Price:G},{order.Quantity}手"),
            OrderStatus.Filled =>
                ("交易成功",
                 $"{order.Symbol},{order.OrderSide.GetEnumDescription()}{order.Offset.GetEnumDescription()},{order.Price:G},{order.Quantity}手,交易成功"),

            _ => (string.Empty, string.Empty)
        };

        if (string.IsNullOrEmpty(title)) return;

        // Note is part of the signature, so the same order and status with a changed note counts
        // as a new toast.
        string toastSignature = $"{account.AccountID}|{order.OrderID}|{order.Status}|{order.Filled}|{order.Note}";
        DateTime now = DateTime.UtcNow;
        // UtcNow keeps the window free of local clock shifts. An identical event at 500 ms is
        // dropped; at 1300 ms it is shown again.
        if (string.Equals(_lastToastSignature, toastSignature, StringComparison.Ordinal) && (now - _lastToastAt).TotalMilliseconds < DuplicateSuppressMs)
        {
            return;
        }

        _lastToastSignature = toastSignature;
        _lastToastAt = now;

        string linkAccountTag = account.AccountID;
        TradeToastWindow.Show(title, detail, isSuccess: true, accountTag: linkAccountTag);
    }

    private void TryPlayTradeSoundOnce(string soundSignature)
    {
        DateTime now = DateTime.UtcNow;
        // For one fill, the order path and the transaction path build different signatures, so
        // only the 250 ms gate below can merge their sounds.
        if (string.Equals(_lastTradeSoundSignature, soundSignature, StringComparison.Ordinal) &&
            (now - _lastTradeSoundAt).TotalMilliseconds < DuplicateSuppressMs)
        {
            return;
        }

        if ((now - _lastAnyTradeSoundAt).TotalMilliseconds < DoubleSoundSuppressMs)
        {
            return;
        }

        // Timestamps move only when a sound actually plays, so dropped events do not extend either
        // window.
        _lastTradeSoundSignature = soundSignature;
        _lastTradeSoundAt = now;
        _lastAnyTradeSoundAt = now;
        TryPlayTradeSound();
    }

    private static void TryPlayTradeSound()
    {
        // Exceptions are caught and logged so sound trouble never escapes into the event handlers
        // that call this.
        try
        {
            string soundPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "res",
                TradeSoundRelativeDirectory,
                TradeSoundFileName);
            bool soundExists = File.Exists(soundPath);

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (soundExists)
                {
                    // Async makes the call return at once, and FileName tells winmm to read
                    // soundPath as a file path.
                    bool playResult = PlaySound(soundPath, nint.Zero, SoundFlags.Async | SoundFlags.FileName);
                    if (playResult)
                    {
                        return;
                    }

                    int errorCode = Marshal.GetLastWin32Error();
                    LogHelper.Trade.LogError($"[TradeToastNotificationService] PlaySound failed, errorCode={errorCode}, soundPath={soundPath}");
                }

                // Falls back to a system beep when the file is missing or PlaySound fails, so
                // Windows users still get audio feedback.
                MessageBeep(0x00000040);
                return;
            }

            // On macOS a missing file means no sound; other platforms get no sound at all.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && soundExists)
            {
                StartDetachedSoundProcess("afplay", soundPath);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[TradeToastNotificationService] Play trade sound failed: " + ex);
        }
    }

    private static void StartDetachedSoundProcess(string fileName, string argument)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes the path as one argument, so spaces in it need no quoting.
        startInfo.ArgumentList.Add(argument);
        // Disposing releases the process handle without waiting, and the player keeps running on
        // its own.
        Process.Start(startInfo)?.Dispose();
    }
}
