using System.Text.Json.Serialization;
using GalvaRia.Model.Models;
namespace GalvaRia.Model.Models
{
    /// <summary>
    /// Values follow declaration order from 0, so GroupReturnBackList is 0 and is the default. Add
    /// new actions at the end: inserting one in the middle shifts every later value, and any
    /// numeric value already stored or sent would then name a different action.
    /// </summary>
    public enum HotkeyEnum
    {
        /// <summary>
        /// 组合键 BackSpace或ESC
        /// </summary>
        GroupReturnBackList,
        /// <summary>
        /// 趋势图切换品种
        /// </summary>
        TrendChangeSecurity,
        /// <summary>
        /// Ctrl+=/Ctrl+-/Ctrl+滚轮
        /// </summary>
        ScalingKLine,
        /// <summary>
        /// 老板键
        /// </summary>
        BossKey,
        /// <summary>
        /// 持仓分析和浮动盈亏界面显示/隐藏持仓列表
        /// </summary>
        PkPositionVisible,
        /// <summary>
        /// 全屏显示当前界面
        /// </summary>
        FullScreenDisplay,
        /// <summary>
        /// 键盘精灵界面打开/关闭(键盘精灵工具栏打开/关闭)
        /// </summary>
        KeyboardWizard,
        /// <summary>
        /// 测量工具打开
        /// </summary>
        MeasurementTool,
        /// <summary>
        /// 截图分享打开
        /// </summary>
        ScreenShotShare,
        /// <summary>
        /// 持仓分析或历史分析打开
        /// </summary>
        ShowPositionAnalysis,
        /// <summary>
        /// 所属板块
        /// </summary>
        BelongBlock,
        /// <summary>
        /// 个股备注
        /// </summary>
        SecurityNote,
        /// <summary>
        /// 前复权
        /// </summary>
        FrountFuQuan,
        /// <summary>
        /// 后复权
        /// </summary>
        BackFuQuan,
        /// <summary>
        /// 展示/隐藏浮动窗
        /// </summary>
        FloatWindowShow,
        /// <summary>
        /// 回到自选股列表页面
        /// </summary>
        ReturnBackToFavouritePage,
        /// <summary>
        /// 添加到自选股
        /// </summary>
        InsertFavouritePage,
        /// <summary>
        /// 删除自选股
        /// </summary>
        DeleteFavouritePage,
        /// <summary>
        /// 历史分时K线
        /// </summary>
        HistoryKLine,
        /// <summary>
        /// ↓品种列表往下一个
        /// </summary>
        MoveDown,
        /// <summary>
        /// ↑品种列表往上一个
        /// </summary>
        MoveUp,
        /// <summary>
        /// ->分时图/K线图切换品种往下一个
        /// </summary>
        MoveRight,
        /// <summary>
        /// <-分时图/K线图切换品种往上一个
        /// </summary>
        MoveLeft,
        /// <summary>
        /// 关闭客户端
        /// </summary>
        CloseClient,
        /// <summary>
        /// PageUp品种列表上一页
        /// </summary>
        PageUp,
        /// <summary>
        /// PageDown品种列表下一页
        /// </summary>
        PageDown,
        /// <summary>
        /// 交易明细
        /// </summary>
        TransactionDetails,
        /// <summary>
        /// 价位分布
        /// </summary>
        PriceDistribution,
        /// <summary>
        /// 分时图/K线图切换上证指数
        /// </summary>
        ShangZhengIndex,
        /// <summary>
        /// 分时图/K线图切换深证指数
        /// </summary>
        ShenZhengIndex,
        /// <summary>
        /// 证券信息F10
        /// </summary>
        SecurityInfoF10,
        /// <summary>
        /// 沪深A全体排行
        /// </summary>
        HSARanking,
        /// <summary>
        /// 沪市A全体排行
        /// </summary>
        SHARanking,
        /// <summary>
        /// 深市A股全体排行
        /// </summary>
        SZARanking,
        /// <summary>
        /// 沪深指数期货全体排行
        /// </summary>
        HSAFutureRanking,
        /// <summary>
        /// 沪市指数期货全体排行
        /// </summary>
        SHAFutureRanking,
        /// <summary>
        /// 深市指数期货全体排行
        /// </summary>
        SZAFutureRanking,
        /// <summary>
        /// 沪深板块
        /// </summary>
        HSPlate,
        /// <summary>
        /// 一分钟K线
        /// </summary>
        M1Kline,
        /// <summary>
        /// 五分钟K线
        /// </summary>
        M5Kline,
        /// <summary>
        /// 十五分钟K线
        /// </summary>
        M15Kline,
        /// <summary>
        /// 三十分钟K线
        /// </summary>
        M30Kline,
        /// <summary>
        /// 六十分钟K线
        /// </summary>
        M60Kline,
        /// <summary>
        /// 日K线
        /// </summary>
        DayKline,
        /// <summary>
        /// 周K线
        /// </summary>
        WeekKline,
        /// <summary>
        /// 月K线
        /// </summary>
        MonthKline,
        /// <summary>
        /// 季K线
        /// </summary>
        SeasKline,
        /// <summary>
        /// 年K线
        /// </summary>
        YearKline,
        /// <summary>
        /// 交易工具栏显⽰隐藏
        /// </summary>
        TradeToolBarVisible,
        /// <summary>
        /// 键盘下单窗口打开
        /// </summary>
        KeyBoardOrder,
        /// <summary>
        /// 鼠标下单窗口打开
        /// </summary>
        MouseOrder,
        /// <summary>
        /// 账号和密码/证书和明细
        /// </summary>
        AccountAndPassword,
        /// <summary>
        /// 盯市和盯价监控
        /// </summary>
        MaiginMonitoring,
        /// <summary>
        /// 银行转账
        /// </summary>
        BankTransfer,
        /// <summary>
        /// 交易主窗口嵌入
        /// </summary>
        TradeEmbedded,
        /// <summary>
        /// 布局和连接管理
        /// </summary>
        TradeLayout,
        /// <summary>
        /// 交易网络刷新
        /// </summary>
        TradeRefresh,
        /// <summary>
        /// 交易设置
        /// </summary>
        TradeSetting,
        /// <summary>
        /// 账号切换
        /// </summary>
        TradeSwitch,
        /// <summary>
        /// 界面密码锁定
        /// </summary>
        TradeLockTextBox,
        /// <summary>
        /// 界面设置初始化
        /// </summary>
        TradeRecover,
        /// <summary>
        /// 交易主窗口显示
        /// </summary>
        TradeMainWindowVisible,
        /// <summary>
        /// 交易主窗口关闭
        /// </summary>
        CloseTradeMainWindow,
        /// <summary>
        /// 条件单界面
        /// </summary>
        TradeCondition,
        /// <summary>
        /// 画线单窗口
        /// </summary>
        TradeDrawLine,
        /// <summary>
        /// 止盈止损
        /// </summary>
        TradeStopLoss,
        /// <summary>
        /// 组合下单
        /// </summary>
        DiyArbitrageTrade,
        /// <summary>
        /// 策略管理
        /// </summary>
        StrategyManagement,
        /// <summary>
        /// 删除止损线
        /// </summary>
        DeleteStopLine,
        /// <summary>
        /// 修改止损线
        /// </summary>
        MotifyStopLine,
        /// <summary>
        /// 锁定止损线
        /// </summary>
        LockStopLine,
        
        /// <summary>
        /// 打开画线工具
        /// </summary>
        OpenDrawLineTool,
        /// <summary>
        /// 撤销
        /// </summary>
        DrawlineUndo,
        /// <summary>
        ///复制
        /// </summary>
        DrawlineCopy,
        /// <summary>
        ///隐藏显示
        /// </summary>
        DrawlineHide,
        /// <summary>
        ///删除
        /// </summary>
        DrawlineDelete,
        /// <summary>
        ///锁定和解锁
        /// </summary>
        DrawlineLock,
        /// <summary>
        ///显示最后一条线段的属性
        /// </summary>
        DrawlineShowProperty,
        /// <summary>
        ///快速切换
        /// </summary>
        DrawlineContinue,
        /// <summary>
        /// DK线红涨绿跌颜色切换
        /// </summary>
        KLineReverseSwitch,
        /// <summary>
        /// MA5/MA10/MA20/MA60均线显示切换
        /// </summary>
        ChangeMAShow,
        /// <summary>
        /// 四合一组
        /// </summary>
        GroupMultipleOf4,
        /// <summary>
        /// 九宫格组
        /// </summary>
        GroupMultipleOf9,
        /// <summary>
        /// 十六格组
        /// </summary>
        GroupMultipleOf16,
        /// <summary>
        /// 二十五格组
        /// </summary>
        GroupMultipleOf25,
        /// <summary>
        /// 周期轮切
        /// </summary>
        ShowMutilPeriod,
        /// <summary>
        /// 收起目标价区
        /// </summary>
        HideMainTarget,
        /// <summary>
        /// K线界面副图切换
        /// </summary>
        SwitchKLineAssistantTarget,
        /// <summary>
        /// K线界面副图反向切换
        /// </summary>
        ReverseSwitchKLineAssistantTarget,
        /// <summary>
        /// 收起副图信号区
        /// </summary>
        HideAssistantTarget,
        /// <summary>
        /// 叠加品种
        /// </summary>
        SecuritiesOfSuperposition,
        /// <summary>
        /// K线界面主图切换
        /// </summary>
        SwitchKLineMainTarget,
        /// <summary>
        /// K线界面主图反向切换
        /// </summary>
        ReverseSwitchKLineMainTarget,
        /// <summary>
        /// 坐标轴翻转
        /// </summary>
        AxisOverTurn,
        /// <summary>
        /// 走势坐标轴类型切换
        /// </summary>
        TrendAxisType,
        /// <summary>
        /// 切换到K线图
        /// </summary>
        TrendSwitchToCandle,
        /// <summary>
        /// 快捷切换周期
        /// </summary>
        SwitchKLinePeroid,
        /// <summary>
        /// 十字光标联动
        /// </summary>
        CrossLineLinkage,
        /// <summary>
        /// 品种联动
        /// </summary>
        SecurityLinkage,
        /// <summary>
        /// 时间联动
        /// </summary>
        TimeLinkage,
        /// <summary>
        /// 时间范围联动
        /// </summary>
        TimeRangeLinkage,
        /// <summary>
        /// 退格查看
        /// </summary>
        EscExtension,
        /// <summary>
        /// 退格查看
        /// </summary>
        BackExtension,
    }
    /// <summary>
    /// None is 0, so a default or uninitialised value means no stop order. The Description texts
    /// are the captions shown to the user; editing them changes only the display, not the stored
    /// value. The Limit and Price kinds each come as a combined, a loss-only and a profit-only
    /// member, in that order.
    /// </summary>
    public enum StopOrderType
    {
        [System.ComponentModel.Description("不设置")]
        None,
        [System.ComponentModel.Description("限价止损止盈")]
        LimitStopOrder,
        [System.ComponentModel.Description("限价止损")]
        LimitStopLoss,
        [System.ComponentModel.Description("限价止盈")]
        LimitStopProfit,
        [System.ComponentModel.Description("指定价格止损止盈")]
        PriceStopOrder,
        [System.ComponentModel.Description("指定价格止损")]
        PriceStopLoss,
        [System.ComponentModel.Description("指定价格止盈")]
        PriceStopProfit,
        /// <summary>
        /// This is separate from TriggerPriceType.DynamicTrack despite the shared name. Here it is
        /// 7 and there it is 2, so casting one enum's value into the other gives a different
        /// member.
        /// </summary>
        [System.ComponentModel.Description("动态追踪")]
        DynamicTrack
    }

    /// <summary>
    /// FirstTradePrice is 0 and is therefore the default when nothing has been chosen.
    /// </summary>
    public enum LimitStopBasePrice
    {
        [System.ComponentModel.Description("第一批成交价")]
        FirstTradePrice,
        [System.ComponentModel.Description("开仓委托发出时对价")]
        CPTWhenOpen
    }

    /// <summary>
    /// Values are 0 to 2 by position, and AnyPrice is the default.
    /// </summary>
    public enum TriggerPriceType
    {
        AnyPrice, //任意价格
        LimitPrice, //指定价格
        DynamicTrack //浮动比例
    }
    /// <summary>
    /// Numbering starts at 1, so StopProfit is 1, StopLoss is 2 and BreakEvent is 3. An unset field
    /// holds 0, which matches none of the members, so treat 0 as "no stop type" rather than as
    /// StopProfit.
    /// </summary>
    public enum StopType
    {
        [System.ComponentModel.Description("止盈")]
        StopProfit = 1,
        [System.ComponentModel.Description("止损")]
        StopLoss,
        [System.ComponentModel.Description("保本")]
        BreakEvent,
        [System.ComponentModel.Description("追踪止损")]
        Trailing,
        [System.ComponentModel.Description("二选一")]
        Oco
    }

    /// <summary>
    /// SettlementPrice is 0 and is the default reference for up/down colouring. Values are
    /// positional, so reordering members changes what a stored number selects.
    /// </summary>
    public enum RiseFallModeType
    {
        SettlementPrice,//结算价红涨绿跌
        ClosingPrice,   //收盘价红涨绿跌
        OpenPrice //开盘价红涨绿跌
    }
    /// <summary>
    /// Wheel is 0 and is the default; CtrlWheel is 1. The Description text is the caption shown for
    /// each mode.
    /// </summary>
    public enum WheelOperation
    {
        /// <summary>
        /// 滚轮
        /// </summary>
        [System.ComponentModel.Description("鼠标滚轮")]
        Wheel,
        /// <summary>
        /// Ctrl + 滚轮
        /// </summary>
        [System.ComponentModel.Description("Ctrl+鼠标滚轮")]
        CtrlWheel,
    }
}
