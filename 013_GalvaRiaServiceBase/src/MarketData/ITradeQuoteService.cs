using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
namespace GalvaRia.ServiceBase.MarketData;
/// <summary>
/// 行情服务类中可调用的方法集合
/// </summary>
public interface ITradeQuoteService
{
  #region === 成员 ===
  /// <summary>
  /// 行情服务类实例-GMS
  /// </summary>
  int InstanceID { get; }
  #endregion
  #region === 事件 ===
  /// <summary>
  /// 行情数据更新回调事件
  /// </summary>
  event Action<string, GalvaRia.Model.Quote.QuoteInfo> ReadyDataed;
  #endregion
  #region === 方法 ===
  /// <summary>
  /// 获取实时快照行情
  /// </summary>
  /// <param name="symbol">合约代码</param>
  /// <param name="exchange">交易所</param>
  /// <param name="quote">行情数据</param>
  /// <returns>调用结果</returns>
  public bool GetQuoteInfo(string symbol, GalvaRia.Model.Exchange_F exchange, out GalvaRia.Model.Quote.QuoteInfo quote);
  /// <summary>
  /// 获取下单行情单价
  /// </summary>
  /// <param name="symbol">合约代码</param>
  /// <param name="exchange">交易所</param>
  /// <param name="orderType">交易类型</param>
  /// <param name="orderSide">交易方向</param>
  /// <param name="price">行情单价</param>
  /// <returns>调用结果</returns>
  public bool GetOrderQuote(string symbol, GalvaRia.Model.Exchange_F exchange, GalvaRia.Model.OrderType orderType, GalvaRia.Model.OrderSide orderSide, out double price);
  /// <summary>
  /// 请求下单行情单价
  /// </summary>
  /// <param name="symbol">合约代码</param>
  /// <param name="exchange">交易所</param>
  /// <param name="orderType">交易类型</param>
  /// <param name="orderSide">交易方向</param>
  /// <returns>调用结果</returns>
  public Task<double> RequestOrderQuote(string symbol, GalvaRia.Model.Exchange_F exchange, GalvaRia.Model.OrderType orderType, GalvaRia.Model.OrderSide orderSide);
  /// <summary>
  /// 订阅行情数据
  /// </summary>
  /// <param name="requestID">请求ID</param>
  /// <param name="codes">合约Key数组</param>
  /// <param name="dataCallback">数据返回委托函数</param>
  /// <returns>void</returns>
  public void QuoteRequestSub(int requestID, List<Code_F> codes, Action<string, GalvaRia.Model.Quote.QuoteInfo> dataCallback);
  /// <summary>
  /// 根据请求ID取消订阅
  /// </summary>
  /// <returns>void</returns>
  public void QuoteRequestUnSub(int requestID);
  /// <summary>
  /// 根据请求ID取消订阅
  /// </summary>
  /// <returns>void</returns>
  public void QuoteRequestUnSub(int requestID, string symbol, GalvaRia.Model.Exchange_F exchange);
  /// <summary>
  /// 根据请求ID取消订阅
  /// </summary>
  /// <returns>void</returns>
  public void QuoteRequestUnSub(int requestID, string symbol);
  /// <summary>
  /// 取消订阅行情数据
  /// </summary>
  /// <param name="symbol">合约代码</param>
  /// <param name="exchange">交易所</param>
  /// <returns>调用结果</returns>
  public void QuoteRequestUnSub(string symbol, GalvaRia.Model.Exchange_F exchange);
  /// <summary>
  /// 取消订阅行情数据
  /// </summary>
  /// <param name="symbol">全码</param>
  /// <returns>void</returns>
  public void QuoteRequestUnSub(string symbol);
  ///<summary>
  /// 请求行情快照
  /// 注1：这是一个异步方法，应用await调用并获取返回值
  /// </summary>
  /// <param name="symbol">合约代码</param>
  /// <param name="exchange">交易所</param>
  /// <returns>调用结果</returns>
  public Task<GalvaRia.Model.Quote.QuoteInfo> GetRealTimeQuote(string symbol, GalvaRia.Model.Exchange_F exchange = default);
  /// <summary>
  /// 根据 Code_F 溢价方向获取溢价
  /// </summary>
  /// <param name="code">Code_F 类型合约关键字</param>
  /// <param name="orderSide">下单方向</param>
  /// <returns>double 类型</returns>
  public double GetOverPrice(Code_F code, OrderSide orderSide);
  #endregion
}
