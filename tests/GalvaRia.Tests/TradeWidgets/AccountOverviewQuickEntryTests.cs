using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using GalvaRia.CompositeControl.KeyboardElf;
using GalvaRia.CompositeControl.TradeLogin;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Tests.UI;
using GalvaRia.Trade.Widgets.AccountOverview;
using GalvaRia.UI;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GalvaRia.Tests.TradeWidgets;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class AccountOverviewQuickEntryTests
{
    /// <summary>Answers every call with its type's default; the trade service hands out its asset centre.</summary>
    public class DefaultProxy : DispatchProxy
    {
        private Func<MethodInfo, object?[], object?> _answer = (_, _) => null;

        public static T Create<T>(Func<MethodInfo, object?>? answer = null) where T : class =>
            Create<T>(answer == null ? null : (method, _) => answer(method));

        public static T Create<T>(Func<MethodInfo, object?[], object?>? answer) where T : class
        {
            var proxy = Create<T, DefaultProxy>();
            if (answer != null) ((DefaultProxy)(object)proxy)._answer = answer;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            _answer(method!, args ?? []) ?? (method!.ReturnType.IsValueType && method.ReturnType != typeof(void)
                ? Activator.CreateInstance(method.ReturnType)
                : null);
    }

    [Fact]
    public void BankTransferEntryOpensTheTransferWindowForTheWidgetsAccount()
    {
        var account = new BrokerAccount("9999", 1, "tests-overview");
        var assets = DefaultProxy.Create<IAssetDataCenter>();
        // The logged-in accounts: the widget and the transfer window keep only an account listed here.
        var callers = DefaultProxy.Create<ITradeCallerManager>(m =>
            m.Name == "GetAccounts" ? new List<BrokerAccount> { account } : m.Name == "Exists" ? true : null);
        var trade = DefaultProxy.Create<ITrade>(m => m.Name switch
        {
            "get_AssetDataCenter" => assets,
            "get_TradeCallerManagerService" => callers,
            _ => null
        });
        var services = new ServiceCollection()
            .AddSingleton(trade)
            .AddSingleton(DefaultProxy.Create<ITradeCallerService>())
            .AddSingleton(DefaultProxy.Create<IAuthenticationService>(m => m.Name == "get_UserName" ? "tests-overview" : null))
            // ProductWorkspacePageTabTests sets its own provider when this factory is missing; this one stays
            // set after the test, with any earlier provider behind it.
            .AddSingleton<IPanelSecuritySearchControllerFactory, PanelSecuritySearchControllerFactory>();
        HeadlessSession.Run(() =>
        {
            var previous = ServiceLocator.TryGetServiceProvider();
            var own = services.BuildServiceProvider();
            ServiceLocator.SetServiceProvider(previous == null ? own : new ChainedProvider(own, previous));
            // The trade widgets read the program's theme metrics as they are built.
            ThemeManager.Current.Initialize(Application.Current!);
            var widget = new AccountOverviewWidget(trade);
            var host = new Window { Content = widget };
            host.Show();
            var entry = widget.GetVisualDescendants().OfType<FxButton>().Single(b => Equals(b.Content, "银期转账"));

            // No account yet (the widget's own pick on Loaded waits on the dispatcher): nothing opens.
            entry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Empty(GalvaRiaWindow.GetVisibleDetachedModelessWindows().OfType<BankTransferWindow>());

            _ = widget.SwitchAccountAsync(account);
            entry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var window = Assert.Single(GalvaRiaWindow.GetVisibleDetachedModelessWindows().OfType<BankTransferWindow>());
            Assert.Equal(account, window.GetLogicalDescendants().OfType<TradeAccountSwitcherControl>().Single().CurrentAccount);
            window.CloseAndDispose();
            host.Close();
        });
    }

    [Fact]
    public void ConfirmingTheSpecifiedClosePriceDialogSendsTheCloseOrder()
    {
        var account = new BrokerAccount("9998", 1, "tests-position");
        var sent = 0;
        var callers = DefaultProxy.Create<ITradeCallerManager>(m =>
            m.Name == "GetAccounts" ? new List<BrokerAccount> { account } : m.Name == "Exists" ? true : null);
        var helper = DefaultProxy.Create<ITradeHelper>(m =>
            m.Name == "CloseOrderArgs" ? new List<SendOrderArg> { new() { Quantity = 1 } } : null);
        var trade = DefaultProxy.Create<ITrade>(m => m.Name switch
        {
            "get_AssetDataCenter" => DefaultProxy.Create<IAssetDataCenter>(),
            "get_TradeCallerManagerService" => callers,
            "get_TradeHelperService" => helper,
            "get_PositionDataCenter" => DefaultProxy.Create<IPositionDataCenter>(),
            _ => null
        });
        var services = new ServiceCollection()
            .AddSingleton(trade)
            .AddSingleton(DefaultProxy.Create<ITradeCallerService>(m =>
                m.Name == "SendOrder" && ++sent > 0 ? Task.FromResult(new ResultInfo<string>(0, "OK")) : null))
            .AddSingleton(DefaultProxy.Create<IAuthenticationService>(m => m.Name == "get_UserName" ? "tests-position" : null))
            .AddSingleton<IPanelSecuritySearchControllerFactory, PanelSecuritySearchControllerFactory>();
        HeadlessSession.Run(() =>
        {
            var previous = ServiceLocator.TryGetServiceProvider();
            var own = services.BuildServiceProvider();
            ServiceLocator.SetServiceProvider(previous == null ? own : new ChainedProvider(own, previous));
            ThemeManager.Current.Initialize(Application.Current!);
            var widget = new GalvaRia.Trade.Widgets.PositionWidget.PositionWidget(trade);
            var host = new Window { Content = widget };
            host.Show();
            _ = widget.SwitchAccountAsync(account);
            var position = new PositionInfo
            {
                BrokerAccount = account, Symbol = "rb2505", Exchange = Exchange_F.SHFE, ProductClass = ProductClass.Futures,
                PosSide = PosSide.Long, Position = 2, HoldAvgPrice = 3500, HedgeFlag = HedgeFlag.Hedge
            };
            var type = widget.GetType();
            type.GetMethod("Refresh", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(widget, [new List<PositionInfo> { position }]);

            // The dialog opens over the host; confirming its reference price must send the close order.
            _ = type.GetMethod("ShowSpecifiedClosePriceDialogAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(widget, [position, 1]);
            var dialog = Assert.Single(host.OwnedWindows);
            dialog.GetVisualDescendants().OfType<FxButton>().Single(b => Equals(b.Content, "确认平仓"))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();

            Assert.Equal(1, sent);
            host.Close();
        });
    }

    private sealed class ChainedProvider(IServiceProvider first, IServiceProvider second) : IServiceProvider
    {
        public object? GetService(Type serviceType) => first.GetService(serviceType) ?? second.GetService(serviceType);
    }
}
