/*
 * Defines the single-character code sets for order, position, instrument and execution fields.
 * Every enum is backed by sbyte, and each member's value is the ASCII code of one character,
 * written as a char cast so the source shows the character rather than its number. Converting a
 * field's character into one of these enums is a plain cast, and C# does not check that the result
 * names a defined member, so an unknown code passes through as an unnamed value.
 */
namespace GalvaRia.TradeAdapter.Ctp
{
    #region Ctp.API
    public enum EnumVolumeConditionType : sbyte
    {
        AV = (sbyte)'1',
        MV = (sbyte)'2',
        CV = (sbyte)'3'
    }

    public enum EnumHedgeFlagType : sbyte
    {
        Speculation = (sbyte)'1',
        Arbitrage = (sbyte)'2',
        Hedge = (sbyte)'3',
        /// <summary>
        /// No member uses '4', so MarketMaker is '5' (53).
        /// </summary>
        MarketMaker = (sbyte)'5'
    }

    public enum EnumDirectionType : sbyte
    {
        Buy = (sbyte)'0',
        Sell = (sbyte)'1'
    }

    public enum EnumOrderSubmitStatusType : sbyte
    {
        InsertSubmitted = (sbyte)'0',
        CancelSubmitted = (sbyte)'1',
        ModifySubmitted = (sbyte)'2',
        Accepted = (sbyte)'3',
        InsertRejected = (sbyte)'4',
        CancelRejected = (sbyte)'5',
        ModifyRejected = (sbyte)'6'
    }

    public enum EnumPosDetailDirectionType : sbyte
    {
        /// <summary>
        /// These codes differ from EnumPosiDirectionType, where Long is '2' and Short is '3';
        /// casting a byte meant for one enum into the other silently misreads it, e.g. '1' is Short
        /// here but Net there.
        /// </summary>
        Long = (sbyte)'0', //多
        Short = (sbyte)'1', //空
    }

    public enum EnumPosiDirectionType : sbyte
    {
        Net = (sbyte)'1',
        Long = (sbyte)'2', //多头
        Short = (sbyte)'3', //空头
    }

    public enum EnumExecResult : sbyte
    {
        /// <summary>
        /// Letter and digit codes share one enum here: NoExec is 'n' (110) and OK is '0' (48), and
        /// no member uses '5'.
        /// </summary>
        NoExec = (sbyte)'n',
        Canceled = (sbyte)'c',
        OK = (sbyte)'0',
        NoPosition = (sbyte)'1',
        NoDeposit = (sbyte)'2',
        NoParticipant = (sbyte)'3',
        NoClient = (sbyte)'4',
        NoInstrument = (sbyte)'6',
        NoRight = (sbyte)'7',
        InvalidVolume = (sbyte)'8',
        NoEnoughHistoryTrade = (sbyte)'9',
        Unknown = (sbyte)'a'
    }

    public enum EnumForceCloseReasonType : sbyte
    {
        NotForceClose = (sbyte)'0',
        LackDeposit = (sbyte)'1',
        ClientOverPositionLimit = (sbyte)'2',
        MemberOverPositionLimit = (sbyte)'3',
        NotMultiple = (sbyte)'4',
        Violation = (sbyte)'5',
        Other = (sbyte)'6',
        PersonDeliv = (sbyte)'7'
    }

    public enum EnumOrderPriceTypeType : sbyte
    {
        /// <summary>
        /// After '9' the codes continue with uppercase letters, so AskPrice1PlusOneTicks is '9'
        /// (57) while AskPrice1PlusTwoTicks is 'A' (65).
        /// </summary>
        AnyPrice = (sbyte)'1',
        LimitPrice = (sbyte)'2',
        BestPrice = (sbyte)'3',
        LastPrice = (sbyte)'4',
        LastPricePlusOneTicks = (sbyte)'5',
        LastPricePlusTwoTicks = (sbyte)'6',
        LastPricePlusThreeTicks = (sbyte)'7',
        AskPrice1 = (sbyte)'8',
        AskPrice1PlusOneTicks = (sbyte)'9',
        AskPrice1PlusTwoTicks = (sbyte)'A',
        AskPrice1PlusThreeTicks = (sbyte)'B',
        BidPrice1 = (sbyte)'C',
        BidPrice1PlusOneTicks = (sbyte)'D',
        BidPrice1PlusTwoTicks = (sbyte)'E',
        BidPrice1PlusThreeTicks = (sbyte)'F',
        FiveLevelPrice = (sbyte)'G'

    }

    public enum EnumOrderStatusType : sbyte
    {
        AllTraded = (sbyte)'0',
        PartTradedQueueing = (sbyte)'1',
        PartTradedNotQueueing = (sbyte)'2',
        NoTradeQueueing = (sbyte)'3',
        NoTradeNotQueueing = (sbyte)'4',
        Canceled = (sbyte)'5',
        /// <summary>
        /// The codes jump from digits to lowercase letters here, so Unknown is 'a' (97), not the
        /// uppercase 'A' used in other enums.
        /// </summary>
        Unknown = (sbyte)'a',
        NotTouched = (sbyte)'b',
        Touched = (sbyte)'c'
    }

    public enum EnumMarginPriceType : sbyte
    {
        PreSettlementPrice = (sbyte)'1',
        SettlementPrice = (sbyte)'2',
        AveragePrice = (sbyte)'3',
        OpenPrice = (sbyte)'4'
    }

    public enum EnumOffsetFlagType : sbyte
    {
        Open = (sbyte)'0',
        Close = (sbyte)'1',
        ForceClose = (sbyte)'2',
        CloseToday = (sbyte)'3',
        CloseYesterday = (sbyte)'4',
        ForceOff = (sbyte)'5',
        LocalForceClose = (sbyte)'6'
    }

    public enum EnumIncludeCloseProfit : sbyte
    {
        /// <summary>
        /// Only '0' and '2' are defined; a '1' code casts to an unnamed value.
        /// </summary>
        Include = (sbyte)'0',
        NotInclude = (sbyte)'2'
    }

    public enum EnumTimeConditionType : sbyte
    {
        IOC = (sbyte)'1',
        GFS = (sbyte)'2',
        GFD = (sbyte)'3',
        GTD = (sbyte)'4',
        GTC = (sbyte)'5',
        GFA = (sbyte)'6'
    }

    public enum EnumForQuoteStatus : sbyte
    {
        /// <summary>
        /// These lowercase codes overlap with EnumOrderStatusType, where 'a' is Unknown, so the
        /// enum type and not the byte decides the meaning.
        /// </summary>
        Submitted = (sbyte)'a',
        Accepted = (sbyte)'b',
        Rejected = (sbyte)'c'
    }

    public enum InstStatusEnterReason : sbyte
    {
        Automatic = (sbyte)'1', //自动切换
        Manual = (sbyte)'2', //人工切换
        Fuse = (sbyte)'3', //熔断
    }
    public enum EnumInstrumentStatus : sbyte
    {
        BeforeTrading = (sbyte)'0',
        NoTrading = (sbyte)'1',
        Continous = (sbyte)'2',
        AuctionOrdering = (sbyte)'3',
        AuctionBalance = (sbyte)'4',
        AuctionMatch = (sbyte)'5',
        Closed = (sbyte)'6'
    }

    public enum EnumContingentConditionType : sbyte
    {
        Immediately = (sbyte)'1',
        Touch = (sbyte)'2',
        TouchProfit = (sbyte)'3',
        ParkedOrder = (sbyte)'4',
        LastPriceGreaterThanStopPrice = (sbyte)'5',
        LastPriceGreaterEqualStopPrice = (sbyte)'6',
        LastPriceLesserThanStopPrice = (sbyte)'7',
        LastPriceLesserEqualStopPrice = (sbyte)'8',
        AskPriceGreaterThanStopPrice = (sbyte)'9',
        AskPriceGreaterEqualStopPrice = (sbyte)'A',
        AskPriceLesserThanStopPrice = (sbyte)'B',
        AskPriceLesserEqualStopPrice = (sbyte)'C',
        BidPriceGreaterThanStopPrice = (sbyte)'D',
        BidPriceGreaterEqualStopPrice = (sbyte)'E',
        BidPriceLesserThanStopPrice = (sbyte)'F',
        /// <summary>
        /// There is no member for 'G': the sequence goes from 'F' to 'H', so a 'G' code casts to an
        /// unnamed value.
        /// </summary>
        BidPriceLesserEqualStopPrice = (sbyte)'H'
    }

    public enum EnumActionType : sbyte
    {
        Exex = (sbyte)'1',
        Abandon = (sbyte)'2'
    }

    public enum EnumAlgorithmType : sbyte
    {
        All = (sbyte)'1',
        OnlyLost = (sbyte)'2',
        OnlyGain = (sbyte)'3',
        None = (sbyte)'4'
    }

    public enum EnumActionFlagType : sbyte
    {
        Delete = (sbyte)'0', //删除
        Modify = (sbyte)'3' //修改
    }

    #endregion
}
