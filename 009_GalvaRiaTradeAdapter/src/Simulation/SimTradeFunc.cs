namespace GalvaRia.TradeAdapter.Simulation;

/// <summary>
/// Function codes for messages exchanged with the simulated trading backend. Values must match the
/// backend's numbering; codes 44 to 49 are not assigned here, so do not reuse a number for a
/// different meaning.
/// </summary>
public class SimTradeFunc
{
    // 账号连接和认证

    public const int FRONT_CONNECT = 1;        // Client Account connect to Trade Server
    public const int FRONT_DISCONNECT = 2;        // Client Account disconnect from Trade Server

    public const int LOGIN = 3;        //向交易系统认证Client Account
    public const int LOGIN_ACCOUNT = 4;        //返回交易系统认证Client Account结果

    public const int CLIENT_ACCOUNT_KILLED = 5;        // Trade Server disconnected from Client Account

    // 查询

    public const int QUERY_ASSERT = 20;
    public const int QUERY_ORDER = 21;
    public const int QUERY_TRADE = 22;
    public const int QUERY_POSITION = 23;
    public const int QUERY_POSITION_DETAIL = 24;
    public const int QUERY_COMMISSION_RATE = 25;
    public const int QUERY_MARGIN_RATE = 26;
    public const int QUERY_INSTRUMENT = 27;

    public const int QUERY_CONTRACT_BANK = 28;                //查询银行信息
    public const int QUERY_ACCOUNT_REGISTER = 29;            //资金账户查询
    public const int QUERY_TRANSFERSERIAL = 30;                //查询签约出入金流水
    public const int QUERY_BANK_ACCOUNT_MONEY = 31;            //查询银行账户金额


    /// <summary>
    /// Bank transfer requests; both directions share the transfer serial format read by
    /// SimTradeConvert.GetTransfer.
    /// </summary>
    public const int FROM_BANK_TO_FUTURES = 32;                    //银行转期货
    public const int FROM_FUTURES_TO_BANK = 33;                    //期货转银行

    //事件
    //交易事件
    public const int ORDER_EVENT = 34;            //委托事件

    public const int TRADE_EVENT = 35;            //成交事件

    public const int CANCEL_ORDER_ERROR = 36;    //撤单失败



    //交易事件
    public const int ORDER_INSERT = 37;        //报单
    public const int ORDER_CANCEL = 38;        //撤单



    //结算
    public const int CONFIRM_SETTLEMENTINFO = 39;            //收盘确认
    public const int QUERY_SETTLEMENTINFO = 40;                //结算单查询
    public const int QUERY_SETTLEMENTINFO_CONFIRM = 41;        //账户验资信息查询


    public const int QUERY_CUSTOMIZED_RATE = 42;        //查询客户定制费率

    public const int SET_CUSTOMIZED_RATE = 43;            //设置客户定制费率

    //期权费用
    public const int QUERY_OPTIONCOST = 50;        //查询期权费用


    //行权
    public const int QUERY_EXECORDER = 51;  //查询行权
    public const int EXECORDERINSERT = 52;  //行权
    public const int EXECORDERCANCEL = 53;  //注销行权

    public const int ONEXECORDER = 54;  //回报行权
    public const int ONEXECORDERCANCEL = 55;    //回报注销
}
