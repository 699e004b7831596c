/*
 * A developer window with one button that alternates between a simulated market close and a
 * simulated open. A close raises the Offlined delegate of the quote reconnect notification
 * service. An open raises Onlined and then calls PublishMarketInitial once for each prefix in
 * SimulatedMarkets. Both reach non-public members of the concrete services through reflection, and
 * they log every failure instead of throwing it. _isClosed is the only state; it starts false, so
 * the first click simulates a close.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.UI;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Interface.Quote;

namespace GalvaRia.Product.Shell;

/// <summary>
/// 开发者调试用：手动切换"模拟停盘 / 模拟开盘"，触发组件的盘口初始化逻辑。
/// 停盘 → Offlined 事件；开盘 → Onlined + 补发当日市场初始化，均驱动各组件的隔日逻辑。
/// </summary>
internal sealed class MarketSessionSimulatorWindow : GalvaRiaWindow
{
    // 模拟开盘时补发市场初始化的市场前缀清单
    private static readonly string[] SimulatedMarkets =
    [
        "IF", "CF", "ZC", "DE", "DL", "ZF", "DF", "CV", "SG", "RF", "GF", "GA", "CM",
        "FX", "FI", "CX", "CT", "ME", "NX", "SH", "SZ"
    ];

    /// <summary>
    /// The size is fixed because the window is built with canResize set to false.
    /// </summary>
    private const double WindowWidthValue = 300d;
    private const double WindowHeightValue = 220d;

    private readonly TextBlock _statusText;
    private readonly Button _toggleButton;
    /// <summary>
    /// False at construction, which matches the initial "open" status text; only Toggle changes it.
    /// </summary>
    private bool _isClosed;

    public MarketSessionSimulatorWindow()
        : base(
            "盘口模拟(调试)",
            null,
            width: WindowWidthValue,
            height: WindowHeightValue,
            canResize: false,
            closeMode: GalvaRiaWindowCloseMode.Dispose
        )
    {
        ShowMinimizeButton = false;

        _statusText = new TextBlock
        {
            Text = "当前：开盘中",
            HorizontalAlignment = HorizontalAlignment.Center
        };

        _toggleButton = new FxButton
        {
            Content = "① 模拟停盘",
            Variant = GalvaRiaButtonVariant.Primary,
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Avalonia.Thickness(20, 8)
        };
        _toggleButton.Click += (_, _) => Toggle();

        var hint = new FxTextBlock
        {
            Text = "停盘→开盘 触发 Onlined + MarketInitial，驱动各组件的隔日逻辑。",
            Opacity = 0.6,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        hint.SetFontSizeKey(FontKeys.Smaller);

        var stack = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(_statusText);
        stack.Children.Add(_toggleButton);
        stack.Children.Add(hint);

        WindowContent = stack;
    }

    /// <summary>
    /// The simulate methods log and swallow their own errors. The flag and labels therefore still
    /// flip when a service is missing or a raise fails.
    /// </summary>
    private void Toggle()
    {
        if (!_isClosed)
        {
            SimulateClose();
            _isClosed = true;
            _statusText.Text = "当前：已停盘";
            _toggleButton.Content = "② 模拟开盘";
        }
        else
        {
            SimulateOpen();
            _isClosed = false;
            _statusText.Text = "当前：开盘中";
            _toggleButton.Content = "① 模拟停盘";
        }
    }

    // 模拟停盘：只 raise Offlined（仅通知组件"已停盘"）
    private static void SimulateClose()
    {
        LogHelper.Quote.LogInfo("[MarketSessionSimulator] 模拟停盘：raise Offlined");
        // nameof yields the plain member name "Offlined", which is the private field name that the
        // lookup below searches for.
        RaiseReconnectEvent(nameof(IQuoteReconnectNotificationService.Offlined));
    }

    // 模拟开盘：raise Onlined + 补发当日市场初始化，驱动组件的隔日逻辑
    private static void SimulateOpen()
    {
        LogHelper.Quote.LogInfo("[MarketSessionSimulator] 模拟开盘：raise Onlined + 收口 MarketInitial");
        RaiseReconnectEvent(nameof(IQuoteReconnectNotificationService.Onlined));
        // Onlined is raised before the market initials are published, so subscribers see the
        // session come back first.
        PublishMarketInitials();
    }

    // 通过反射取事件委托触发
    private static void RaiseReconnectEvent(string eventName)
    {
        try
        {
            // This returns null while the service is not registered, and the method then only
            // warns.
            var service = ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();
            if (service == null)
            {
                LogHelper.Quote.LogWarn("[MarketSessionSimulator] 重连通知服务未就绪（尚未登录/连接？）");
                return;
            }
            // A field-like event keeps its delegate in a private instance field with the event's
            // name. GetType gives the concrete type, and GetField does not find private fields
            // declared on a base class.
            var field = service.GetType().GetField(eventName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // A null field, a null delegate (no subscribers) or a delegate that is not an Action
            // all fall to the warning. Calling the handler runs every subscriber in order; an
            // exception from one subscriber skips the rest and is logged below.
            if (field?.GetValue(service) is Action handler)
            {
                handler();
                LogHelper.Quote.LogInfo($"[MarketSessionSimulator] 已触发 {eventName}");
            }
            else
            {
                LogHelper.Quote.LogWarn($"[MarketSessionSimulator] {eventName} 当前无订阅者（无可见 Widget？）");
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MarketSessionSimulator] raise {eventName} 失败: {ex}");
        }
    }

    // 对各市场前缀调用 PublishMarketInitial，收口当日市场初始化
    private static void PublishMarketInitials()
    {
        try
        {
            var service = ServiceLocator.TryGetService<IQuoteMarketInitialNotificationService>();
            if (service == null)
            {
                LogHelper.Quote.LogWarn("[MarketSessionSimulator] 市场初始化服务未就绪");
                return;
            }
            // If several non-public overloads share this name, GetMethod throws an ambiguity
            // exception, which the catch below logs.
            var method = service.GetType().GetMethod("PublishMarketInitial",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (method == null)
            {
                LogHelper.Quote.LogWarn("[MarketSessionSimulator] 未找到 PublishMarketInitial 方法");
                return;
            }
            // The 21 prefixes are published in array order. An exception from Invoke stops the
            // remaining prefixes and skips the count log.
            foreach (var prefix in SimulatedMarkets)
            {
                method.Invoke(service, new object[] { prefix });
            }
            LogHelper.Quote.LogInfo($"[MarketSessionSimulator] 已收口 MarketInitial，市场数={SimulatedMarkets.Length}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MarketSessionSimulator] PublishMarketInitial 失败: {ex}");
        }
    }
}
