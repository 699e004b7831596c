/*
 * A debug window whose one button alternates between simulating a quote market close and a market
 * open. A close raises the reconnect service's Offlined event. An open raises Onlined, then calls
 * the market-initial service's PublishMarketInitial once for each code in SimulatedMarkets. Both
 * services are looked up through ServiceLocator at click time and reached by reflection into their
 * non-public members. The _isClosed flag alone decides which step the next click runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.UI.Contracts;
using System;
using System.Reflection;

namespace GalvaRia.Product.Shell;

/// <summary>
/// Quote 隔日（停盘/开盘）信号模拟器（调试窗口）。
/// 一个切换按钮：
///   ① 模拟停盘 → raise Offlined
///   ② 模拟开盘 → raise Onlined + PublishMarketInitial（驱动隔日逻辑）
/// </summary>
internal sealed class MarketSessionSimulatorWindow : GalvaRiaWindow
{
    private readonly TextBlock _statusText;
    private readonly Button _toggleButton;
    /// <summary>
    /// False means the next click simulates a close; it starts false to match the initial "open"
    /// status text.
    /// </summary>
    private bool _isClosed;

    // 模拟的市场代码，用于收口 MarketInitial
    private static readonly string[] SimulatedMarkets =
        ["IF", "CF", "ZC", "DE", "DL", "ZF", "DF", "CV", "SG", "RF", "GF", "GA", "CM", "FX", "FI", "CX", "CT", "ME", "NX", "SH", "SZ"];

    private const double WindowWidthValue = 300;
    private const double WindowHeightValue = 220;

    public MarketSessionSimulatorWindow()
        : base("盘口模拟(调试)", width: WindowWidthValue, height: WindowHeightValue, centerOnOwner: false)
    {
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
            Padding = new Thickness(20, 8)
        };

        _toggleButton.Click += (_, _) => Toggle();

        var hintText = new FxTextBlock
        {
            Text = "停盘→开盘 触发 Onlined + MarketInitial，驱动各组件的隔日逻辑。",
            Opacity = 0.6,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        TextBlockExtension.SetFontSizeKey(hintText, FontKeys.Smaller);

        var panel = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };

        panel.Children.Add(_statusText);
        panel.Children.Add(_toggleButton);
        panel.Children.Add(hintText);

        WindowContent = panel;
    }

    /// <summary>
    /// The flag and labels flip even when the step only logged a warning or error, because both
    /// simulate helpers catch their own exceptions.
    /// </summary>
    private void Toggle()
    {
        if (!_isClosed)
        {
            // ① 模拟停盘
            SimulateClose();
            _isClosed = true;
            _statusText.Text = "当前：已停盘";
            _toggleButton.Content = "② 模拟开盘";
        }
        else
        {
            // ② 模拟开盘（隔日）
            SimulateOpen();
            _isClosed = false;
            _statusText.Text = "当前：开盘中";
            _toggleButton.Content = "① 模拟停盘";
        }
    }

    private static void SimulateClose()
    {
        LogHelper.Quote.LogInfo("[MarketSessionSimulator] 模拟停盘：raise Offlined");
        RaiseReconnectEvent("Offlined");
    }

    private static void SimulateOpen()
    {
        LogHelper.Quote.LogInfo("[MarketSessionSimulator] 模拟开盘：raise Onlined + 收口 MarketInitial");
        // Onlined is raised first, so subscribers see the session come back online before the
        // per-market initial notices arrive.
        RaiseReconnectEvent("Onlined");
        PublishMarketInitials();
    }

    /// <summary>
    /// A field-like event stores its delegate in a private instance field of the same name, so
    /// reading and invoking that field raises the event from outside the service.
    /// </summary>
    private static void RaiseReconnectEvent(string eventName)
    {
        try
        {
            var service = ServiceLocator.TryGetService<IQuoteReconnectNotificationService>();
            if (service is null)
            {
                LogHelper.Quote.LogWarn("[MarketSessionSimulator] 重连通知服务未就绪（尚未登录/连接？）");
                return;
            }

            // A null field value, meaning the event has no subscribers, takes the else branch; so
            // does a missing field or a delegate that is not an Action.
            if (service.GetType()
                    .GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.GetValue(service) is Action action)
            {
                action();
                LogHelper.Quote.LogInfo($"[MarketSessionSimulator] 已触发 {eventName}");
            }
            else
            {
                LogHelper.Quote.LogWarn($"[MarketSessionSimulator] {eventName} 当前无订阅者（无可见 Widget？）");
            }
        }
        catch (Exception ex)
        {
            // If one subscriber throws, the multicast invocation stops there, so later subscribers
            // are not called.
            LogHelper.Quote.LogError($"[MarketSessionSimulator] raise {eventName} 失败: {ex}");
        }
    }

    private static void PublishMarketInitials()
    {
        try
        {
            var service = ServiceLocator.TryGetService<IQuoteMarketInitialNotificationService>();
            if (service is null)
            {
                LogHelper.Quote.LogWarn("[MarketSessionSimulator] 市场初始化服务未就绪");
                return;
            }

            // Looked up by name as a non-public instance method; each call passes one market code
            // as its only argument, e.g. "IF" on the first pass.
            var method = service.GetType().GetMethod("PublishMarketInitial", BindingFlags.Instance | BindingFlags.NonPublic);
            if (method is null)
            {
                LogHelper.Quote.LogWarn("[MarketSessionSimulator] 未找到 PublishMarketInitial 方法");
                return;
            }

            // 为每个模拟市场收口初始化
            foreach (var item in SimulatedMarkets)
            {
                // An exception for one market ends the loop, so later markets get no call and the
                // summary log below is skipped.
                method.Invoke(service, [item]);
            }

            LogHelper.Quote.LogInfo($"[MarketSessionSimulator] 已收口 MarketInitial，市场数={SimulatedMarkets.Length}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[MarketSessionSimulator] PublishMarketInitial 失败: {ex}");
        }
    }
}
