using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// Cancels orders and runs follow-up (chase) orders.
/// </summary>
public interface IOrderService
{

    #region Cancel

    /// <summary>
    /// Failure is reported through ResultInfo rather than by an exception.
    /// </summary>
    Task<ResultInfo> CancelOrder(OrderInfo order);

    /// <summary>
    /// Takes a list of orders and returns one ResultInfo for the whole batch.
    /// </summary>
    Task<ResultInfo> CancelAll(List<OrderInfo> orderInfos);

    #endregion





    #region 追价相关

    /// <summary>
    /// 执行追单
    /// </summary>
    /// <param name="order">待追单的委托</param>
    /// <param name="orderType">委托类型</param>
    /// <param name="orderDesc">备注</param>
    /// <param name="price">委托价格</param>
    /// <param name="orderInfos">所有的委托列表、可以为多个委托</param>
    /// <param name="parentOrder">父单</param>
    /// <param name="volumn">委托数量 大于0的时候有效、其他情况都是沿用对象内的数量</param>
    /// <returns> 成功true, 失败或者取消false. </returns>
    Task<ResultInfo> OrderFollow(OrderInfo order, OrderType orderType, string orderDesc, double price = double.NaN, List<OrderInfo> orderInfos = null, ParentOrder parentOrder = null, int volumn = 0);

    /// <summary>
    /// 执行追单
    /// </summary>
    /// <param name="order">待追单的委托</param>
    /// <param name="orderType">委托类型</param>
    /// <param name="orderDesc">备注</param>
    /// <param name="price">委托价格</param>
    /// <param name="orderInfos">所有的委托列表、可以为多个委托</param>
    /// <param name="parentOrder">父单</param>
    /// <param name="volumn">委托数量 大于0的时候有效、其他情况都是沿用对象内的数量</param>
    /// <returns> 成功true, 失败或者取消false. </returns>
    Task<ResultInfo<string>> OrderFollowLocal(OrderInfo order, OrderType orderType, string orderDesc, double price = double.NaN, List<OrderInfo> orderInfos = null, ParentOrder parentOrder = null, int volumn = 0);

    /// <summary> 
    /// 追单新逻辑
    /// </summary>
    /// <param name="baseOrder">追单的委托单</param>
    /// <param name="timeOut">单次自动追单时间</param>
    /// <param name="followtimes">追单次数</param>
    /// <param name="followUpPoints">追指定跳</param>
    /// <param name="ExecuteKeepFollowCallBack"></param>
    /// <returns></returns>
    Task<ResultInfo<string>> SendFollowOrder(OrderInfo baseOrder, int timeOut, int followtimes, int followUpPoints, Func<OrderInfo, double, int, KeepFollowArg, Task<bool>>? ExecuteKeepFollowCallBack = null);

    /// <summary>
    /// 超级追单
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    Task<ResultInfo> SuperFollowHandle(OrderInfo order);

    #endregion


}
