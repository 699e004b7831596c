/*
 * Tracks asset info per account and declares a reverse-and-protect order service. Traders register
 * and unregister, assets are requested per account and read back singly or for a list, and
 * position updates feed the asset info. A change event carries the account together with its new
 * asset info.
 */
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade;

public interface IAssetDataCenter
{
    event Action<BrokerAccount, AssetInfo>? OnAssetInfoChanged;

    Task Register(ITradeCaller trader);

    void UnRegister(ITradeCaller trader);

    /// <summary>
    /// The source string names the requester; init defaults to false.
    /// </summary>
    Task Request(BrokerAccount account, string source,bool init=false);

    AssetInfo Get(BrokerAccount account);

    List<AssetInfo> Get(List<BrokerAccount> accounts);

    void UpdateAssetInfo(BrokerAccount account, List<PositionInfo> positionInfos);
}

/// <summary>
/// 一键反手+下保护单（止盈止损）。
/// </summary>
public interface IBackHandService
{
    /// <summary>
    /// The price defaults to NaN, so callers that omit it pass NaN instead of a real price.
    /// </summary>
    Task<ResultInfo> SendBackHandOrder(
        BrokerAccount account,
        PositionInfo position,
        int backHandCount,
        OrderType orderType,
        double price = double.NaN);

    /// <summary>
    /// 下单后追加一笔止盈/止损触发单（用于回归补偿）：方向、数量、触发价来自本次下单参数，
    /// BaseOrderTag 由服务端在收到成交回报/InitOrder 时下发，客户端不生成。
    /// </summary>
    Task<ResultInfo<string>> SendOrderAutoStop(
        BrokerAccount account,
        SendOrderArg sendOrderArg);
}
