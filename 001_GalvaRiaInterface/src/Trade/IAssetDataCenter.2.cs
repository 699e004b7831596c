using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// 用于同步账户最新的资产信息
/// </summary>
public interface IAssetDataCenter
{
    /// <summary>
    /// Raised with the account and its new asset info after every sync or update.
    /// </summary>
    public event Action<BrokerAccount, AssetInfo> OnAssetInfoChanged;

    /// <summary>
    /// 注册Trader 监听 OnReqAction 事件，执行账户资产的同步请求
    /// </summary>
    public Task Register(ITradeCaller trader);

    /// <summary>
    /// 反注册Trader 取消监听 OnReqAction
    /// </summary>
    public void UnRegister(ITradeCaller trader);

    /// <summary>
    /// 执行账户的资产同步请求
    /// </summary>
    public Task Request(BrokerAccount account, string source, bool init = false);

    /// <summary>
    /// 获取账户最新资产
    /// </summary>
    public AssetInfo Get(BrokerAccount account);

    /// <summary>
    /// 获取账户最新资产
    /// </summary>
    public List<AssetInfo> Get(List<BrokerAccount> accounts);

    /// <summary>
    /// 根据持仓信息更新账户资产
    /// </summary>
    public void UpdateAssetInfo(BrokerAccount account, List<PositionInfo> positionInfos);
}
