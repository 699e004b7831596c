using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Business;
using GalvaRia.ServiceBase.SecurityData;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.BidAsk;

/// <summary>
/// 买/卖五档一次报价双击成交请求。
/// </summary>
/// <remarks>
/// 只承载由 <see cref="BidAskLevelSnapshot"/> 转换后的报价字段，用于把五档双击交互和成交单呼起入口解耦。
/// </remarks>
/// <param name="CanOpen">五档价格是否允许呼起成交单。</param>
/// <param name="DisplayPriceText">报价显示文本。</param>
/// <param name="PriceValue">成交单默认委托价格。</param>
internal readonly record struct BidAskOrderRequest(bool CanOpen, string DisplayPriceText, double PriceValue)
{
    /// <summary>
    /// 从五档价格页快照创建双击成交请求。
    /// </summary>
    /// <param name="snapshot">买/卖五档价格页快照。</param>
    public static BidAskOrderRequest FromSnapshot(BidAskLevelSnapshot snapshot)
    {
        // Copies only the submit flag and the two price fields, so later snapshot changes do not
        // affect a pending request.
        return new BidAskOrderRequest(snapshot.CanSubmitOrder, snapshot.PriceText, snapshot.PriceValue);
    }

    /// <summary>
    /// 指针双击五档时应使用的光标形状。
    /// </summary>
    /// <remarks>
    /// 允许成交时使用手形指针，否则使用默认箭头。
    /// </remarks>
    public StandardCursorType CursorType => CanOpen ? StandardCursorType.Hand : StandardCursorType.Arrow;
}

/// <summary>
/// 买/卖五档成交单呼起调用器。
/// </summary>
internal static class BidAskOrderInvoker
{
    /// <summary>
    /// 尝试呼起成交单。
    /// </summary>
    /// <param name="security">当前品种。</param>
    /// <param name="request">双击成交单请求。</param>
    /// <param name="source">用于计算成交单弹出位置的控件。</param>
    /// <remarks>
    /// 被禁止交易的期货双击无反应：通过 <see cref="SecurityHelper.IsForbidFutOrder"/> 判断，
    /// 禁止时直接返回、不发命令。
    /// </remarks>
    public static async Task TryOpenAsync(Model.Security security, BidAskOrderRequest request, Control source)
    {
        // Levels that cannot be submitted are ignored before any lookup or await.
        if (!request.CanOpen)
        {
            return;
        }

        // The security used from here on is orderSecurity from IsForbidFutOrder, not the displayed
        // security, so the order code comes from what that check yields.
        if (SecurityHelper.IsForbidFutOrder(security, out Model.Security? orderSecurity))
        {
            return;
        }

        string orderCode = await GalvaRia.Business.SecurityRequests.TradeOrderCodeHelper.GetOrderCodeAsync(orderSecurity);
        // The screen position of the source control's top-left corner is where the order ticket is
        // placed.
        PixelPoint origin = source.PointToScreen(new Point(0, 0));
        // All order details travel as one comma-joined string in the order origin, order code,
        // display price, price value; the receiver depends on that order.
        ConsoleEvents.InvokeFutureHelper(new FutureHelperCommandArg
        {
            CommandType = FutureCommandType.SendMessage,
            MessageType = CommandMessageType.ShowPriceOederBox,
            MessageArg = new object[]
            {
                $"{origin},{orderCode},{request.DisplayPriceText},{request.PriceValue}"
            }
        });
    }
}
