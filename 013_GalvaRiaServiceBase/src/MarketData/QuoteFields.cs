/*
 * Gives named static access to quote field descriptors, each tied to a numeric field code. Most
 * members are get-only properties built once during type initialization, either by passing a code
 * to DataModelConstants.GetQuoteField or by constructing a QuoteField directly with its own
 * display text and FieldDataType.Integer. Static initializers run in declaration order, so
 * BoldFieldList depends on its five entries being declared above it. Several codes are bound to
 * more than one member, such as 13, 54 and 74, so a code alone does not pick out a single
 * property. The one piece of logic is the IsValid extension method, which rejects the separator
 * field and anything held in the shared, writable BoldFieldList.
 */
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.ServiceBase.MarketData
{
    /// <summary>
    /// 系统key定义实现类
    /// 后续读取转发处理建议都引用这些字段
    /// </summary>
    public static class QuoteFields
    {
        /// <summary>
        /// Extension method, so callers write field.IsValid(). It reads BoldFieldList and separator
        /// at call time, so any change made to BoldFieldList after start-up changes its answer for
        /// every caller.
        /// </summary>
        public static bool IsValid(this QuoteField qf)
        {
            // Rejects in two steps: first a linear Contains over BoldFieldList, which matches by
            // QuoteField's own equality, then a != comparison with separator. For example, LRB
            // returns false at the first step and separator returns false at the second. SZBBD
            // returns true, because it is not in the list even though its code 8000006 sits next
            // to the report codes.
            return !BoldFieldList.Contains(qf) && qf != QuoteFields.separator;
        }
        /// <summary>
        /// 现手
        /// </summary>
        public static QuoteField latest_transaction_volume_shou = new QuoteField(49, "现手", FieldDataType.Integer, 1);

        /// <summary>
        /// 用于集合竞价现货价格统一(对应field_code 2011)
        /// </summary>
        public static QuoteField spot_price = DataModelConstants.GetQuoteField(2011, 1);

        /// <summary>
        /// This is a public static field rather than a get-only property, like the declarations
        /// just above it. Any code can assign it, and every later reader then sees the new object.
        /// </summary>
        public static QuoteField futures_base_diff = DataModelConstants.GetQuoteField(901023, 1);

        /// <summary>
        /// Also a writable field. It is initialized right after futures_base_diff, and both run
        /// before any property below, because static initializers execute in declaration order.
        /// </summary>
        public static QuoteField futures_spot_price = DataModelConstants.GetQuoteField(901024, 1);

        /// <summary>
        /// 最大值时间
        /// </summary>
        public static QuoteField Extr { get; } = DataModelConstants.GetQuoteField(32772, 1);

        /// <summary>
        /// 涨停家数
        /// </summary>
        public static QuoteField m_nflag { get; } = DataModelConstants.GetQuoteField(271, 1);

        /// <summary>
        /// 净利润/万元
        /// </summary>
        public static QuoteField jlr { get; } = DataModelConstants.GetQuoteField(625490, 1);

        /// <summary>
        /// 营业利润率
        /// </summary>
        public static QuoteField zylrl { get; } = DataModelConstants.GetQuoteField(3279305, 1);

        /// <summary>
        /// 净资产收益率(%)
        /// </summary>
        public static QuoteField jzcsyl { get; } = DataModelConstants.GetQuoteField(3606985, 1);

        /// <summary>
        /// Looked up by code alone, with no local label. What it displays comes from whatever
        /// DataModelConstants returns for that code.
        /// </summary>
        public static QuoteField krise_percent { get; } = DataModelConstants.GetQuoteField(3672520, 1);

        /// <summary>
        /// 成交均价
        /// </summary>
        public static QuoteField kaverage_price { get; } = DataModelConstants.GetQuoteField(330184, 1);

        /// <summary>
        /// Reserved
        /// </summary>
        public static QuoteField zero { get; } = DataModelConstants.GetQuoteField(0, 1);

        /// <summary>
        /// 时间
        /// </summary>
        public static QuoteField date_time { get; } = DataModelConstants.GetQuoteField(1, 1);

        /// <summary>
        /// 市场类型
        /// </summary>
        public static QuoteField market_type { get; } = DataModelConstants.GetQuoteField(2, 1);

        /// <summary>
        /// 代码
        /// </summary>
        public static QuoteField full_code { get; } = DataModelConstants.GetQuoteField(5, 1);

        /// <summary>
        /// 昨收
        /// </summary>
        public static QuoteField prev_close { get; } = DataModelConstants.GetQuoteField(6, 1);

        /// <summary>
        /// 今开
        /// </summary>
        public static QuoteField open { get; } = DataModelConstants.GetQuoteField(7, 1);

        /// <summary>
        /// high and low take the adjacent codes 8 and 9, after open at 7 and before latest at 10;
        /// close at 11 is declared further down, after snew.
        /// </summary>
        public static QuoteField high { get; } = DataModelConstants.GetQuoteField(8, 1);

        /// <summary>
        /// Declaration order between these price fields affects only the order of type
        /// initialization, not which code each name reaches.
        /// </summary>
        public static QuoteField low { get; } = DataModelConstants.GetQuoteField(9, 1);

        /// <summary>
        /// open_vol uses code 17, past the 5 to 15 run of the fields around it; 18 goes to
        /// transaction_count further down.
        /// </summary>
        public static QuoteField open_vol { get; } = DataModelConstants.GetQuoteField(17, 1);

        /// <summary>
        /// 最新价格,源头
        /// </summary>
        public static QuoteField latest { get; } = DataModelConstants.GetQuoteField(10, 1);

        /// <summary>
        /// 量比 (修改原先昨日结算价导致的错误值)
        /// </summary>
        public static QuoteField snew { get; } = DataModelConstants.GetQuoteField(3837076, 1);

        /// <summary>
        /// close takes code 11, the one after latest at 10; snew sits between them in declaration
        /// order only.
        /// </summary>
        public static QuoteField close { get; } = DataModelConstants.GetQuoteField(11, 1);
        /// <summary>
        /// volclass holds code 12, the value between close and the volume fields at 13.
        /// </summary>
        public static QuoteField volclass { get; } = DataModelConstants.GetQuoteField(12, 1);
        /// <summary>
        /// Code 13 is bound three times in a row: here through the shared lookup, and on the next
        /// two lines through directly constructed objects that carry their own display text.
        /// </summary>
        public static QuoteField transaction_volume { get; } = DataModelConstants.GetQuoteField(13, 1);
        /// <summary>
        /// Same code 13 as transaction_volume, but built locally with the label 总手. Choose this
        /// member when that label is wanted, since the code cannot tell the three apart.
        /// </summary>
        public static QuoteField transaction_volume_shou { get; } = new QuoteField(13, "总手", FieldDataType.Integer, 1);
        /// <summary>
        /// A third object for code 13, labelled 成交量, and named like transaction_volume apart from
        /// casing. Confirm which one a caller reads before renaming either.
        /// </summary>
        public static QuoteField TransactionVolume { get; } = new QuoteField(13, "成交量", FieldDataType.Integer, 1);
        /// <summary>
        /// out_volume and in_volume take codes 14 and 15, right after the three code-13 members.
        /// </summary>
        public static QuoteField out_volume { get; } = DataModelConstants.GetQuoteField(14, 1);
        public static QuoteField in_volume { get; } = DataModelConstants.GetQuoteField(15, 1);
        /// <summary>
        /// new_in_volume has a code unrelated to in_volume's 15, so changing one member has no
        /// effect on the other.
        /// </summary>
        public static QuoteField new_in_volume { get; } = DataModelConstants.GetQuoteField(2820564, 1);

        /// <summary>
        /// transaction_count at 18 and transaction_amount at 19 continue the low-code run that
        /// open_vol left at 17.
        /// </summary>
        public static QuoteField transaction_count { get; } = DataModelConstants.GetQuoteField(18, 1);
        public static QuoteField transaction_amount { get; } = DataModelConstants.GetQuoteField(19, 1);
        /// <summary>
        /// buy_in and buy_out at 20 and 21 are followed in code by bid_count and ask_count at 22
        /// and 23, which are declared far below with the order book.
        /// </summary>
        public static QuoteField buy_in { get; } = DataModelConstants.GetQuoteField(20, 1);
        public static QuoteField buy_out { get; } = DataModelConstants.GetQuoteField(21, 1);
        /// <summary>
        /// This line and the next five use the contiguous codes 37 through 42.
        /// </summary>
        public static QuoteField total_stock_count_in_current_kind { get; } = DataModelConstants.GetQuoteField(37, 1);
        public static QuoteField rise_count { get; } = DataModelConstants.GetQuoteField(38, 1);
        public static QuoteField fall_count { get; } = DataModelConstants.GetQuoteField(39, 1);
        /// <summary>
        /// lead_index sits at 40, in the middle of that run, and all six codes from 37 to 42 are
        /// taken by these members.
        /// </summary>
        public static QuoteField lead_index { get; } = DataModelConstants.GetQuoteField(40, 1);
        public static QuoteField rise_trend { get; } = DataModelConstants.GetQuoteField(41, 1);
        public static QuoteField fall_trend { get; } = DataModelConstants.GetQuoteField(42, 1);
        /// <summary>
        /// Code 45 stands apart from the 37 to 42 run, and the next two fields jump to 48 and 49.
        /// </summary>
        public static QuoteField transaction_volume_in_5_days { get; } = DataModelConstants.GetQuoteField(45, 1);
        public static QuoteField rise_per_five_minutes { get; } = DataModelConstants.GetQuoteField(48, 1);
        /// <summary>
        /// Code 49 is also bound at the top of the class by latest_transaction_volume_shou, which
        /// is built directly with the label 现手, so two objects carry this code.
        /// </summary>
        public static QuoteField latest_transaction_volume { get; } = DataModelConstants.GetQuoteField(49, 1);

        /// <summary>
        /// security_name and trade_time at 55 and 56 follow NOrderHeader_item at 53 and the two
        /// average fields at 54, all of which are declared much later.
        /// </summary>
        public static QuoteField security_name { get; } = DataModelConstants.GetQuoteField(55, 1);
        public static QuoteField trade_time { get; } = DataModelConstants.GetQuoteField(56, 1);

        /// <summary>
        /// unusual_type at 61 and unusual_color at 64 are separate lookups. position, at 65, is
        /// declared far below beside the settlement fields.
        /// </summary>
        public static QuoteField unusual_type { get; } = DataModelConstants.GetQuoteField(61, 1);
        public static QuoteField unusual_color { get; } = DataModelConstants.GetQuoteField(64, 1);
        /// <summary>
        /// pre_settlement at 66 starts a run up to lowerlim at 70. Codes 71 to 73 come later as
        /// position_increase, settlement_price and pre_posistion.
        /// </summary>
        public static QuoteField pre_settlement { get; } = DataModelConstants.GetQuoteField(66, 1);
        public static QuoteField CapitalDeposit { get; } = DataModelConstants.GetQuoteField(67, 1);
        public static QuoteField CapitalFlow { get; } = DataModelConstants.GetQuoteField(68, 1);
        /// <summary>
        /// upperlim and lowerlim are adjacent at 69 and 70, so lowerlim's code is upperlim's plus
        /// one.
        /// </summary>
        public static QuoteField upperlim { get; } = DataModelConstants.GetQuoteField(69, 1);
        public static QuoteField lowerlim { get; } = DataModelConstants.GetQuoteField(70, 1);
        /// <summary>
        /// industry and sign take 84 and 85. HYZL, HBZL and ZRZT, declared near the end, take 87 to
        /// 89, and shared_capitalization takes 90.
        /// </summary>
        public static QuoteField industry { get; } = DataModelConstants.GetQuoteField(84, 1);
        public static QuoteField sign { get; } = DataModelConstants.GetQuoteField(85, 1);

        /// <summary>
        /// 流通股本
        /// </summary>
        public static QuoteField shared_capitalization { get; } = DataModelConstants.GetQuoteField(90, 1);
        /// <summary>
        /// total_capitalization at 92 leaves 91 to HQSYL, declared much later. It is a different
        /// member from total_capital_stock and ZGB, which share code 402.
        /// </summary>
        public static QuoteField total_capitalization { get; } = DataModelConstants.GetQuoteField(92, 1);

        /// <summary>
        /// trading_count and trading_unit take 93 and 94, and year_high and year_low take 95 and
        /// 96, closing the run that began at 90.
        /// </summary>
        public static QuoteField trading_count { get; } = DataModelConstants.GetQuoteField(93, 1);
        public static QuoteField trading_unit { get; } = DataModelConstants.GetQuoteField(94, 1);
        public static QuoteField year_high { get; } = DataModelConstants.GetQuoteField(95, 1);
        public static QuoteField year_low { get; } = DataModelConstants.GetQuoteField(96, 1);
        /// <summary>
        /// This line and the next five use the consecutive codes 122 to 127: four average and total
        /// buy and sell fields, then original_code and stop_brand.
        /// </summary>
        public static QuoteField avg_buy_price { get; } = DataModelConstants.GetQuoteField(122, 1);
        public static QuoteField all_buy_count { get; } = DataModelConstants.GetQuoteField(123, 1);
        public static QuoteField avg_sell_price { get; } = DataModelConstants.GetQuoteField(124, 1);
        public static QuoteField all_sell_count { get; } = DataModelConstants.GetQuoteField(125, 1);
        /// <summary>
        /// original_code at 126 is a different member from full_code at 5.
        /// </summary>
        public static QuoteField original_code { get; } = DataModelConstants.GetQuoteField(126, 1);
        public static QuoteField stop_brand { get; } = DataModelConstants.GetQuoteField(127, 1);
        /// <summary>
        /// stock_type at 130 shares its code with PMGXL near the end of the class, so two members
        /// reach the same lookup.
        /// </summary>
        public static QuoteField stock_type { get; } = DataModelConstants.GetQuoteField(130, 1);
        /// <summary>
        /// lower_spread at 191 is close in code to ZSSSL at 195 and ZD2 at 196, which build their
        /// own objects further down.
        /// </summary>
        public static QuoteField lower_spread { get; } = DataModelConstants.GetQuoteField(191, 1);
        /// <summary>
        /// TimeStamp at 199 is distinct from date_time at 1, trade_time at 56 and microsecond at
        /// 249.
        /// </summary>
        public static QuoteField TimeStamp { get; } = DataModelConstants.GetQuoteField(199, 1);
        /// <summary>
        /// The BIGBUYMONEY and BIGSELLMONEY pairs put buy and sell on consecutive codes: suffix 1
        /// at 223 and 224, suffix 2 at 225 and 226, and suffix 4 at 237 and 238. Suffix 3 is
        /// declared later, at 259 and 260.
        /// </summary>
        public static QuoteField BIGBUYMONEY1 { get; } = DataModelConstants.GetQuoteField(223, 1);
        public static QuoteField BIGSELLMONEY1 { get; } = DataModelConstants.GetQuoteField(224, 1);
        public static QuoteField BIGBUYMONEY2 { get; } = DataModelConstants.GetQuoteField(225, 1);
        public static QuoteField BIGSELLMONEY2 { get; } = DataModelConstants.GetQuoteField(226, 1);
        /// <summary>
        /// Suffix 4 of this group is declared before suffix 3, so the suffix order does not match
        /// the code or declaration order.
        /// </summary>
        public static QuoteField BIGBUYMONEY4 { get; } = DataModelConstants.GetQuoteField(237, 1);
        public static QuoteField BIGSELLMONEY4 { get; } = DataModelConstants.GetQuoteField(238, 1);
        /// <summary>
        /// The P_ money fields fill 227 to 230 for suffixes 1 and 2. Their suffix 3 jumps to 261
        /// and 262, just after BIGSELLMONEY3 at 260.
        /// </summary>
        public static QuoteField P_BIGBUYMONEY1 { get; } = DataModelConstants.GetQuoteField(227, 1);
        public static QuoteField P_BIGSELLMONEY1 { get; } = DataModelConstants.GetQuoteField(228, 1);
        public static QuoteField P_BIGBUYMONEY2 { get; } = DataModelConstants.GetQuoteField(229, 1);
        public static QuoteField P_BIGSELLMONEY2 { get; } = DataModelConstants.GetQuoteField(230, 1);
        /// <summary>
        /// With these two, codes 259 to 262 hold both suffix-3 money pairs, plain and P_.
        /// </summary>
        public static QuoteField P_BIGBUYMONEY3 { get; } = DataModelConstants.GetQuoteField(261, 1);
        public static QuoteField P_BIGSELLMONEY3 { get; } = DataModelConstants.GetQuoteField(262, 1);
        /// <summary>
        /// PRETYPE at 2299 is unrelated in code to the 2xx blocks around it; it sits here only by
        /// declaration.
        /// </summary>
        public static QuoteField PRETYPE { get; } = DataModelConstants.GetQuoteField(2299, 1);
        /// <summary>
        /// BIGBUY1 to BIGSELL3 use 201 to 206, with buy on odd codes and sell on even. For n from 1
        /// to 3, BIGBUYn is 199 plus 2n, so n = 2 gives 203. BIGBUY4 does not follow this and is at
        /// 213.
        /// </summary>
        public static QuoteField BIGBUY1 { get; } = DataModelConstants.GetQuoteField(201, 1);
        public static QuoteField BIGSELL1 { get; } = DataModelConstants.GetQuoteField(202, 1);
        public static QuoteField BIGBUY2 { get; } = DataModelConstants.GetQuoteField(203, 1);
        public static QuoteField BIGSELL2 { get; } = DataModelConstants.GetQuoteField(204, 1);
        public static QuoteField BIGBUY3 { get; } = DataModelConstants.GetQuoteField(205, 1);
        public static QuoteField BIGSELL3 { get; } = DataModelConstants.GetQuoteField(206, 1);
        /// <summary>
        /// For n from 1 to 3, P_BIGBUYn is 205 plus 2n and P_BIGSELLn is one more; n = 2 gives 209
        /// and 210.
        /// </summary>
        public static QuoteField P_BIGBUY1 { get; } = DataModelConstants.GetQuoteField(207, 1);
        public static QuoteField P_BIGSELL1 { get; } = DataModelConstants.GetQuoteField(208, 1);
        public static QuoteField P_BIGBUY2 { get; } = DataModelConstants.GetQuoteField(209, 1);
        public static QuoteField P_BIGSELL2 { get; } = DataModelConstants.GetQuoteField(210, 1);
        public static QuoteField P_BIGBUY3 { get; } = DataModelConstants.GetQuoteField(211, 1);
        public static QuoteField P_BIGSELL3 { get; } = DataModelConstants.GetQuoteField(212, 1);
        /// <summary>
        /// BIGBUY4 and BIGSELL4 continue after P_BIGSELL3 at 212, rather than after BIGSELL3 at
        /// 206.
        /// </summary>
        public static QuoteField BIGBUY4 { get; } = DataModelConstants.GetQuoteField(213, 1);
        public static QuoteField BIGSELL4 { get; } = DataModelConstants.GetQuoteField(214, 1);

        /// <summary>
        /// microsecond at 249 sits just before BUYMONEY5 and SELLMONEY5 at 250 and 251.
        /// </summary>
        public static QuoteField microsecond { get; } = DataModelConstants.GetQuoteField(249, 1);

        /// <summary>
        /// BUYMONEY5 and SELLMONEY5 use the same consecutive buy-then-sell pairing as the BIG money
        /// fields.
        /// </summary>
        public static QuoteField BUYMONEY5 { get; } = DataModelConstants.GetQuoteField(250, 1);
        public static QuoteField SELLMONEY5 { get; } = DataModelConstants.GetQuoteField(251, 1);
        /// <summary>
        /// The suffix-3 BIG money pair lands at 259 and 260, after suffix 4 at 237 and 238 and far
        /// from suffixes 1 and 2 at 223 to 226.
        /// </summary>
        public static QuoteField BIGBUYMONEY3 { get; } = DataModelConstants.GetQuoteField(259, 1);
        public static QuoteField BIGSELLMONEY3 { get; } = DataModelConstants.GetQuoteField(260, 1);
        /// <summary>
        /// Code 271 is also bound by m_nflag near the top of the class. rise_limit_count and
        /// fall_limit_count use 271 and 272.
        /// </summary>
        public static QuoteField rise_limit_count { get; } = DataModelConstants.GetQuoteField(271, 1);
        public static QuoteField fall_limit_count { get; } = DataModelConstants.GetQuoteField(272, 1);
        /// <summary>
        /// ZGJ52Z and ZDJ52Z at 970 and 971 are a separate pair from year_high and year_low at 95
        /// and 96.
        /// </summary>
        public static QuoteField ZGJ52Z { get; } = DataModelConstants.GetQuoteField(970, 1);
        public static QuoteField ZDJ52Z { get; } = DataModelConstants.GetQuoteField(971, 1);
        /// <summary>
        /// Ux_rate and exchange_rate take consecutive codes 980 and 981; YBTRMB, at 983, is near
        /// them in code but declared far below.
        /// </summary>
        public static QuoteField Ux_rate { get; } = DataModelConstants.GetQuoteField(980, 1);
        public static QuoteField exchange_rate { get; } = DataModelConstants.GetQuoteField(981, 1);
        /// <summary>
        /// rz_money and rq_money at 1384 and 1385 follow ZDMRJE to BDMCJE at 1380 to 1383 in code,
        /// though those four are declared much later.
        /// </summary>
        public static QuoteField rz_money { get; } = DataModelConstants.GetQuoteField(1384, 1);
        public static QuoteField rq_money { get; } = DataModelConstants.GetQuoteField(1385, 1);
        /// <summary>
        /// AH_PREMIUM at 2597 is a plain lookup with no label here, like the two contribution
        /// fields after it.
        /// </summary>
        public static QuoteField AH_PREMIUM { get; } = DataModelConstants.GetQuoteField(2597, 1);
        /// <summary>
        /// zxb_contribution and cyb_contribution take 2649 and 2650; contribution and the two
        /// section fields take 2708 to 2710.
        /// </summary>
        public static QuoteField zxb_contribution { get; } = DataModelConstants.GetQuoteField(2649, 1);

        public static QuoteField cyb_contribution { get; } = DataModelConstants.GetQuoteField(2650, 1);
        /// <summary>
        /// contribution at 2708 starts a run of three with section_rise_percentage at 2709 and
        /// section_volume at 2710.
        /// </summary>
        public static QuoteField contribution { get; } = DataModelConstants.GetQuoteField(2708, 1);

        public static QuoteField section_rise_percentage { get; } = DataModelConstants.GetQuoteField(2709, 1);
        public static QuoteField section_volume { get; } = DataModelConstants.GetQuoteField(2710, 1);

        /// <summary>
        /// 报价1(源头)
        /// </summary>
        public static QuoteField BUYPRICE1 { get; } = DataModelConstants.GetQuoteField(20504, 1);

        /// <summary>
        /// 卖报价1(源头)
        /// </summary>
        public static QuoteField SELLPRICE1 { get; } = DataModelConstants.GetQuoteField(20510, 1);

        /// <summary>
        /// 涨跌幅（%）(源头)
        /// </summary>
        public static QuoteField rise_percentage { get; } = DataModelConstants.GetQuoteField(199112, 1);

        /// <summary>
        /// 涨跌额(源头)
        /// </summary>
        public static QuoteField rise_amount { get; } = DataModelConstants.GetQuoteField(264648, 1);

        /// <summary>
        /// 净额/万元 su2(源头)
        /// </summary>
        public static QuoteField big_trade_money { get; } = DataModelConstants.GetQuoteField(264935, 1);

        /// <summary>
        /// 换手率(%)(源头)
        /// </summary>
        public static QuoteField turnover_rate { get; } = DataModelConstants.GetQuoteField(1968584, 1);

        /// <summary>
        /// A code-only lookup with no label or comment of its own. It does not share a code with
        /// turnover_rate above or real_turnover_rate below.
        /// </summary>
        public static QuoteField turnover_NewYestodayrate { get; } = DataModelConstants.GetQuoteField(68295, 1);

        /// <summary>
        /// 实流通换手率(%)
        /// </summary>
        public static QuoteField real_turnover_rate { get; } = DataModelConstants.GetQuoteField(2561, 1);

        /// <summary>
        /// 涨跌幅
        /// </summary>
        public static QuoteField futures_rise_percentage { get; } = DataModelConstants.GetQuoteField(3082712, 1);
        /// <summary>
        /// 涨跌额
        /// </summary>
        public static QuoteField futures_rise_amount { get; } = DataModelConstants.GetQuoteField(3148248, 1);

        /// <summary>
        /// 涨跌幅(按收盘价计算)
        /// </summary>
        public static QuoteField rise_percentage_byPreClose { get; } = DataModelConstants.GetQuoteField(199463, 1);

        /// <summary>
        /// 涨跌额(按收盘价计算)
        /// </summary>
        public static QuoteField rise_amount_byPreClose { get; } = DataModelConstants.GetQuoteField(199464, 1);

        /// <summary>
        /// 涨跌幅(按开盘价计算)
        /// </summary>
        public static QuoteField rise_percentage_byOpen { get; } = DataModelConstants.GetQuoteField(330296, 1);

        /// <summary>
        /// 涨跌额(按开盘价计算)
        /// </summary>
        public static QuoteField rise_amount_byOpen { get; } = DataModelConstants.GetQuoteField(330299, 1);

        /// <summary>
        /// futures_price_diff at 133778 and open_close_position at 133773 are five apart, and their
        /// order in code is the reverse of their order here.
        /// </summary>
        public static QuoteField futures_price_diff { get; } = DataModelConstants.GetQuoteField(133778, 1);
        public static QuoteField open_close_position { get; } = DataModelConstants.GetQuoteField(133773, 1);
        /// <summary>
        /// position_increase_daily and its percent counterpart use unrelated codes, 920456 and
        /// 330298. The plain position_increase at 71 is another member further down.
        /// </summary>
        public static QuoteField position_increase_daily { get; } = DataModelConstants.GetQuoteField(920456, 1);
        public static QuoteField position_increase_daily_percent { get; } = DataModelConstants.GetQuoteField(330298, 1);
        /// <summary>
        /// open_position and close_position are independent lookups; nothing in this class derives
        /// one from the other.
        /// </summary>
        public static QuoteField open_position { get; } = DataModelConstants.GetQuoteField(1247699, 1);
        public static QuoteField close_position { get; } = DataModelConstants.GetQuoteField(1378771, 1);
        /// <summary>
        /// The futures commission fields have codes distinct from commission_ratio and
        /// commission_difference in the order book section, so a lookup by code does not reach one
        /// set through the other.
        /// </summary>
        public static QuoteField futures_commission_ratio { get; } = DataModelConstants.GetQuoteField(1837518, 1);
        public static QuoteField futures_commission_difference { get; } = DataModelConstants.GetQuoteField(1903054, 1);
        /// <summary>
        /// The option_ fields use the scattered low codes 148, 280, 283, 284 and 143.
        /// option_left_day at 900001 and the directly built calltype, exerciseprice and puttype are
        /// separate members again.
        /// </summary>
        public static QuoteField option_callput_flag { get; } = DataModelConstants.GetQuoteField(148, 1);
        public static QuoteField option_exercise_price { get; } = DataModelConstants.GetQuoteField(280, 1);
        public static QuoteField option_exercise_day { get; } = DataModelConstants.GetQuoteField(283, 1);
        public static QuoteField option_expire_day { get; } = DataModelConstants.GetQuoteField(284, 1);
        /// <summary>
        /// option_info is declared last of this group, though its code 143 is the lowest.
        /// </summary>
        public static QuoteField option_info { get; } = DataModelConstants.GetQuoteField(143, 1);
        /// <summary>
        /// history_volatility and delta to vega occupy 723853 to 723858. lever_ratio,
        /// maturity_premia, time_value and inner_value take codes from 723641 to 723646, in an
        /// order different from their declaration.
        /// </summary>
        public static QuoteField history_volatility { get; } = DataModelConstants.GetQuoteField(723853, 1);
        public static QuoteField lever_ratio { get; } = DataModelConstants.GetQuoteField(723642, 1);
        public static QuoteField maturity_premia { get; } = DataModelConstants.GetQuoteField(723643, 1);
        public static QuoteField time_value { get; } = DataModelConstants.GetQuoteField(723641, 1);
        public static QuoteField inner_value { get; } = DataModelConstants.GetQuoteField(723646, 1);
        /// <summary>
        /// implied_volatility and theory_price at 920341 and 920342 are separate from
        /// ImpliedVolatilityField and its neighbours, which start at 90000000.
        /// </summary>
        public static QuoteField implied_volatility { get; } = DataModelConstants.GetQuoteField(920341, 1);
        public static QuoteField theory_price { get; } = DataModelConstants.GetQuoteField(920342, 1);
        /// <summary>
        /// delta through vega run consecutively from 723854. The capitalized DELTAField group
        /// further down uses different codes, so the two sets reach different lookups.
        /// </summary>
        public static QuoteField delta { get; } = DataModelConstants.GetQuoteField(723854, 1);
        public static QuoteField gamma { get; } = DataModelConstants.GetQuoteField(723855, 1);
        public static QuoteField rho { get; } = DataModelConstants.GetQuoteField(723856, 1);
        public static QuoteField theta { get; } = DataModelConstants.GetQuoteField(723857, 1);
        public static QuoteField vega { get; } = DataModelConstants.GetQuoteField(723858, 1);

        /// <summary>
        /// real_lever_ratio at 2980 is unrelated in code to lever_ratio at 723642.
        /// </summary>
        public static QuoteField real_lever_ratio { get; } = DataModelConstants.GetQuoteField(2980, 1);

        /// <summary>
        /// 申买价个数1
        /// </summary>
        public static QuoteField bid_count { get; } = DataModelConstants.GetQuoteField(22, 1);

        /// <summary>
        /// 申卖价个数1
        /// </summary>
        public static QuoteField ask_count { get; } = DataModelConstants.GetQuoteField(23, 1);

        /// <summary>
        /// 申买价1
        /// </summary>
        public static QuoteField bid_price_1 { get; } = DataModelConstants.GetQuoteField(24, 1);
        /// <summary>
        /// Declared between bid_price_1 and bid_count_1, but its code 182 lies outside the order
        /// book run of 24 to 35. Its position in the file alone would suggest it belongs to level
        /// 1.
        /// </summary>
        public static QuoteField weiduoMairu_count { get; } = DataModelConstants.GetQuoteField(182, 1);

        /// <summary>
        /// 实时买单量1
        /// </summary>
        public static QuoteField bid_count_1 { get; } = DataModelConstants.GetQuoteField(25, 1);

        /// <summary>
        /// 申买价2
        /// </summary>
        public static QuoteField bid_price_2 { get; } = DataModelConstants.GetQuoteField(26, 1);
        /// <summary>
        /// For levels 1 to 3, each bid count immediately follows its price (24 and 25, 26 and 27,
        /// 28 and 29), so bid_count_n is bid_price_n plus one.
        /// </summary>
        public static QuoteField bid_count_2 { get; } = DataModelConstants.GetQuoteField(27, 1);

        /// <summary>
        /// 申买价3
        /// </summary>
        public static QuoteField bid_price_3 { get; } = DataModelConstants.GetQuoteField(28, 1);
        /// <summary>
        /// Level 3 ends the bid run at 29. The asks for levels 1 to 3 take 30 to 35 with the same
        /// price-then-count layout.
        /// </summary>
        public static QuoteField bid_count_3 { get; } = DataModelConstants.GetQuoteField(29, 1);

        /// <summary>
        /// 申买价4
        /// </summary>
        public static QuoteField bid_price_4 { get; } = DataModelConstants.GetQuoteField(150, 1);
        /// <summary>
        /// Levels 4 and 5 leave the 24 to 35 run and interleave bids and asks in 150 to 157: bid
        /// 150 and 151, then ask 152 and 153, then level 5 from 154.
        /// </summary>
        public static QuoteField bid_count_4 { get; } = DataModelConstants.GetQuoteField(151, 1);

        /// <summary>
        /// 申买价5
        /// </summary>
        public static QuoteField bid_price_5 { get; } = DataModelConstants.GetQuoteField(154, 1);
        /// <summary>
        /// bid_count_5 at 155 is followed in code by ask_price_5 at 156, not by another bid field.
        /// </summary>
        public static QuoteField bid_count_5 { get; } = DataModelConstants.GetQuoteField(155, 1);

        /// <summary>
        /// 申卖价1
        /// </summary>
        public static QuoteField ask_price_1 { get; } = DataModelConstants.GetQuoteField(30, 1);

        /// <summary>
        /// 申卖量1
        /// </summary>
        public static QuoteField ask_count_1 { get; } = DataModelConstants.GetQuoteField(31, 1);

        /// <summary>
        /// 申卖价2
        /// </summary>
        public static QuoteField ask_price_2 { get; } = DataModelConstants.GetQuoteField(32, 1);
        /// <summary>
        /// For levels 1 to 3, each ask code is its bid code plus six, as here with ask_count_2 at
        /// 33 and bid_count_2 at 27. At level 4 the gap is two.
        /// </summary>
        public static QuoteField ask_count_2 { get; } = DataModelConstants.GetQuoteField(33, 1);

        /// <summary>
        /// 申卖价3
        /// </summary>
        public static QuoteField ask_price_3 { get; } = DataModelConstants.GetQuoteField(34, 1);
        /// <summary>
        /// ask_count_3 at 35 closes the low-code part of the book; the next ask level is at 152.
        /// </summary>
        public static QuoteField ask_count_3 { get; } = DataModelConstants.GetQuoteField(35, 1);

        /// <summary>
        /// 申卖价4
        /// </summary>
        public static QuoteField ask_price_4 { get; } = DataModelConstants.GetQuoteField(152, 1);
        /// <summary>
        /// The level-4 asks sit at 152 and 153, between the level-4 bids at 150 and 151 and the
        /// level-5 bids at 154 and 155.
        /// </summary>
        public static QuoteField ask_count_4 { get; } = DataModelConstants.GetQuoteField(153, 1);

        /// <summary>
        /// 申卖价5
        /// </summary>
        public static QuoteField ask_price_5 { get; } = DataModelConstants.GetQuoteField(156, 1);
        /// <summary>
        /// ask_count_5 at 157 ends the five-level book. Levels 6 to 10 below each take a block of
        /// four codes starting at 102, in the order bid price, bid count, ask price, ask count. So
        /// level 8 starts at 110 and its ask count is 113.
        /// </summary>
        public static QuoteField ask_count_5 { get; } = DataModelConstants.GetQuoteField(157, 1);

        // 10档盘口专用字段

        /// <summary>
        /// 申买价6(源头)
        /// </summary>
        public static QuoteField bid_price_6 { get; } = DataModelConstants.GetQuoteField(102, 1);

        /// <summary>
        /// 申买价7(源头)
        /// </summary>
        public static QuoteField bid_price_7 { get; } = DataModelConstants.GetQuoteField(106, 1);

        /// <summary>
        /// 申买价8(源头)
        /// </summary>
        public static QuoteField bid_price_8 { get; } = DataModelConstants.GetQuoteField(110, 1);

        /// <summary>
        /// 申买价9(源头)
        /// </summary>
        public static QuoteField bid_price_9 { get; } = DataModelConstants.GetQuoteField(114, 1);

        /// <summary>
        /// 申买价10(源头)
        /// </summary>
        public static QuoteField bid_price_10 { get; } = DataModelConstants.GetQuoteField(118, 1);

        /// <summary>
        /// 申买量6(源头)
        /// </summary>
        public static QuoteField bid_count_6 { get; } = DataModelConstants.GetQuoteField(103, 1);

        /// <summary>
        /// 申买量7(源头)
        /// </summary>
        public static QuoteField bid_count_7 { get; } = DataModelConstants.GetQuoteField(107, 1);

        /// <summary>
        /// 申买量8(源头)
        /// </summary>
        public static QuoteField bid_count_8 { get; } = DataModelConstants.GetQuoteField(111, 1);

        /// <summary>
        /// 申买量9(源头)
        /// </summary>
        public static QuoteField bid_count_9 { get; } = DataModelConstants.GetQuoteField(115, 1);

        /// <summary>
        /// 申买量10(源头)
        /// </summary>
        public static QuoteField bid_count_10 { get; } = DataModelConstants.GetQuoteField(119, 1);

        /// <summary>
        /// 申卖价6(源头)
        /// </summary>
        public static QuoteField ask_price_6 { get; } = DataModelConstants.GetQuoteField(104, 1);

        /// <summary>
        /// 申卖价7(源头)
        /// </summary>
        public static QuoteField ask_price_7 { get; } = DataModelConstants.GetQuoteField(108, 1);

        /// <summary>
        /// 申卖价8(源头)
        /// </summary>
        public static QuoteField ask_price_8 { get; } = DataModelConstants.GetQuoteField(112, 1);

        /// <summary>
        /// 申卖价9(源头)
        /// </summary>
        public static QuoteField ask_price_9 { get; } = DataModelConstants.GetQuoteField(116, 1);

        /// <summary>
        /// 申卖价10(源头)
        /// </summary>
        public static QuoteField ask_price_10 { get; } = DataModelConstants.GetQuoteField(120, 1);

        /// <summary>
        /// 申卖量6(源头)
        /// </summary>
        public static QuoteField ask_count_6 { get; } = DataModelConstants.GetQuoteField(105, 1);

        /// <summary>
        /// 申卖量7(源头)
        /// </summary>
        public static QuoteField ask_count_7 { get; } = DataModelConstants.GetQuoteField(109, 1);

        /// <summary>
        /// 申卖量8(源头)
        /// </summary>
        public static QuoteField ask_count_8 { get; } = DataModelConstants.GetQuoteField(113, 1);

        /// <summary>
        /// 申卖量9(源头)
        /// </summary>
        public static QuoteField ask_count_9 { get; } = DataModelConstants.GetQuoteField(117, 1);

        /// <summary>
        /// 申卖量10(源头)
        /// </summary>
        public static QuoteField ask_count_10 { get; } = DataModelConstants.GetQuoteField(121, 1);

        /// <summary>
        /// 委比（%）(源头)
        /// </summary>
        public static QuoteField commission_ratio { get; } = DataModelConstants.GetQuoteField(461256, 1);

        /// <summary>
        /// 委差 (源头)
        /// </summary>
        public static QuoteField commission_difference { get; } = DataModelConstants.GetQuoteField(395720, 1);

        /// <summary>
        /// 委比 level2(源头)
        /// </summary>
        public static QuoteField Level2commission_ratio { get; } = DataModelConstants.GetQuoteField(625318, 1);

        /// <summary>
        /// 委差 Level2(源头)
        /// </summary>
        public static QuoteField Level2commission_difference { get; } = DataModelConstants.GetQuoteField(625319, 1);

        /// <summary>
        /// 委买总手(源头)
        /// </summary>
        public static QuoteField market_commission_ratio { get; } = DataModelConstants.GetQuoteField(1509832, 1);

        /// <summary>
        /// 委卖总手(源头)
        /// </summary>
        public static QuoteField market_commission_difference { get; } = DataModelConstants.GetQuoteField(1575368, 1);

        /// <summary>
        /// 每股收益(源头)
        /// </summary>
        public static QuoteField MGSY { get; } = DataModelConstants.GetQuoteField(3902271, 1);

        /// <summary>
        /// 交易时段(类型)(源头)
        /// </summary>
        public static QuoteField market_time_zone { get; } = DataModelConstants.GetQuoteField(32769, 1);

        /// <summary>
        /// 交易时段(标志)(源头)
        /// </summary>
        public static QuoteField market_time_index { get; } = DataModelConstants.GetQuoteField(32770, 1);

        /// <summary>
        /// 排名总家数(源头)
        /// </summary>
        public static QuoteField ranking_total_count { get; } = DataModelConstants.GetQuoteField(34056, 1);

        /// <summary>
        /// 流通市值(源头)
        /// </summary>
        public static QuoteField outstanding_shares { get; } = DataModelConstants.GetQuoteField(407, 1);

        /// <summary>
        /// 总股本(源头)
        /// </summary>
        public static QuoteField total_capital_stock { get; } = DataModelConstants.GetQuoteField(402, 1);

        /// <summary>
        /// 所属者权益合计(母公司报表)(源头)
        /// </summary>
        public static QuoteField total_shareholders_equity { get; } = DataModelConstants.GetQuoteField(575, 1);

        /// <summary>
        /// 净利润(母公司所有者的净利润)(中证部分)(源头)
        /// </summary>
        public static QuoteField JLR { get; } = DataModelConstants.GetQuoteField(619, 1);

        /// <summary>
        /// 净利润(末期值)(源头)
        /// </summary>
        public static QuoteField JLRLX { get; } = DataModelConstants.GetQuoteField(1565, 1);

        /// <summary>
        /// 净利润(中证)(源头)
        /// </summary>
        public static QuoteField zxjlr { get; } = DataModelConstants.GetQuoteField(1566, 1);

        /// <summary>
        /// 净利润(母公司所有者的净利润)(中证部分)(一位小数)(源头)
        /// </summary>
        public static QuoteField JLR_NEW { get; } = DataModelConstants.GetQuoteField(723604, 1);

        /// <summary>
        /// 市场动态净利润(源头)
        /// </summary>
        public static QuoteField static_market_net_profit { get; } = DataModelConstants.GetQuoteField(660, 1);

        /// <summary>
        /// 市场动态净利润(母公司动态)(源头)
        /// </summary>
        public static QuoteField dynamic_market_net_profit { get; } = DataModelConstants.GetQuoteField(661, 1);

        /// <summary>
        /// 市场及母公司所属者权益合计(源头)
        /// </summary>
        public static QuoteField market_total_shareholders_equity { get; } = DataModelConstants.GetQuoteField(662, 1);

        /// <summary>
        /// 每股收益TTM=前4季度归属母公司所有者的净利润/总股本(源头)
        /// </summary>
        public static QuoteField MGYL { get; } = DataModelConstants.GetQuoteField(1002, 1);

        /// <summary>
        /// 每股收益(动态)（两位小数）(源头)
        /// </summary>
        public static QuoteField dynamic_earnings_per_share { get; } = DataModelConstants.GetQuoteField(1003, 1);

        /// <summary>
        /// 调整后每股净资产(源头)
        /// </summary>
        public static QuoteField net_assets_per_share { get; } = DataModelConstants.GetQuoteField(1005, 1);

        /// <summary>
        /// 每股净资产(源头)
        /// </summary>
        public static QuoteField JZCMG { get; } = DataModelConstants.GetQuoteField(4099487, 1);

        /// <summary>
        /// 流通市值(母公司报表)(源头)
        /// </summary>
        public static QuoteField market_circulation_capitalization { get; } = DataModelConstants.GetQuoteField(1330, 1);

        /// <summary>
        /// nqmbz is a lookup by code 1701 with no label; GDZS at 1670 is the nearest code, declared
        /// further down.
        /// </summary>
        public static QuoteField nqmbz { get; } = DataModelConstants.GetQuoteField(1701, 1);

        /// <summary>
        /// 周涨跌幅((当前收盘价/5天前收盘价－1)*100%)(源头)
        /// </summary>
        public static QuoteField ZHANGDIFU_5D { get; } = DataModelConstants.GetQuoteField(3250, 1);

        /// <summary>
        /// 周涨跌幅((当前收盘价/10天前收盘价－1)*100%)(源头)
        /// </summary>
        public static QuoteField ZHANGDIFU_10D { get; } = DataModelConstants.GetQuoteField(3251, 1);

        /// <summary>
        /// 周涨跌幅((当前收盘价/20天前收盘价－1)*100%)(源头)
        /// </summary>
        public static QuoteField ZHANGDIFU_20D { get; } = DataModelConstants.GetQuoteField(3252, 1);

        /// <summary>
        /// 当其他人某个时刻停牌时，开盘价对停牌的持续时间进行计时，概念板块统计中统计上涨速度，是所有停牌个股停牌天数的最大值
        /// </summary>
        public static QuoteField opened_duration { get; } = DataModelConstants.GetQuoteField(2310, 1);

        /// <summary>
        /// 当其他人某个时刻停牌时，历史停牌累计天数，目前概念板块统计中统计上涨速度，是所有停牌个股停牌天数的最大值
        /// </summary>
        public static QuoteField total_open_duration { get; } = DataModelConstants.GetQuoteField(2311, 1);

        /// <summary>
        /// 主买买入额
        /// </summary>
        public static QuoteField ZDMRJE { get; } = DataModelConstants.GetQuoteField(1380, 1);

        /// <summary>
        /// 主买卖出额
        /// </summary>
        public static QuoteField ZDMCJE { get; } = DataModelConstants.GetQuoteField(1381, 1);

        /// <summary>
        /// 被动买入额
        /// </summary>
        public static QuoteField BDMRJE { get; } = DataModelConstants.GetQuoteField(1382, 1);

        /// <summary>
        /// 被动卖出额
        /// </summary>
        public static QuoteField BDMCJE { get; } = DataModelConstants.GetQuoteField(1383, 1);

        /// <summary>
        /// 大宗交易DD 大宗交易的次数
        /// </summary>
        public static QuoteField BLOCK_DDE { get; } = DataModelConstants.GetQuoteField(68285, 1);

        /// <summary>
        /// 大宗交易金额 大宗交易的投入金额
        /// </summary>
        public static QuoteField BLOCK_DDE_MONEY { get; } = DataModelConstants.GetQuoteField(331073, 1);

        /// <summary>
        /// 自由流通市值/今日流入(源头)
        /// </summary>
        public static QuoteField FREEJEZB { get; } = DataModelConstants.GetQuoteField(331074, 1);

        /// <summary>
        /// 统计涨幅大于7.9的天数
        /// </summary>
        public static QuoteField HEAD_RISE_STOCK { get; } = DataModelConstants.GetQuoteField(331151, 1);

        /// <summary>
        /// 市场流通市值(源头)
        /// </summary>
        public static QuoteField market_capitalization { get; } = DataModelConstants.GetQuoteField(3541450, 1);

        /// <summary>
        /// 流通市值最近1天(源头)
        /// </summary>
        public static QuoteField LTSZ { get; } = DataModelConstants.GetQuoteField(3475914, 1);

        /// <summary>
        /// 服务器延时(源头)
        /// </summary>
        public static QuoteField ServerDelay { get; } = DataModelConstants.GetQuoteField(32773, 1);

        /// <summary>
        /// 涨速科音增幅(1分钟)(源头)
        /// </summary>
        public static QuoteField futures_rise_one_minutes { get; } = DataModelConstants.GetQuoteField(527527, 1);
        /// <summary>
        /// 前台表格头
        /// </summary>
        public static QuoteField futures_rise_grid_head { get; } = new QuoteField(527527, "涨速", FieldDataType.Integer, 1);

        /// <summary>
        /// 涨速科音增幅(3分钟)(源头)
        /// </summary>
        public static QuoteField futures_rise_three_minutes { get; } = DataModelConstants.GetQuoteField(527526, 1);

        /// <summary>
        /// 大宗交易股数
        /// </summary>
        public static QuoteField BLOCK_ACCER { get; } = DataModelConstants.GetQuoteField(3934664, 1);

        /// <summary>
        /// 涨速科音增幅(10分钟)(源头)
        /// </summary>
        public static QuoteField futures_rise_ten_minutes { get; } = DataModelConstants.GetQuoteField(461438, 1);

        /// <summary>
        /// 涨速科音增幅(15分钟)(源头)
        /// </summary>
        public static QuoteField futures_rise_fifteen_minutes { get; } = DataModelConstants.GetQuoteField(461439, 1);

        /// <summary>
        /// 当日成交均价（两位小数）(源头)
        /// </summary>
        public static QuoteField average_price { get; } = DataModelConstants.GetQuoteField(2656718, 1);

        /// <summary>
        /// 市净率(源头)
        /// </summary>
        public static QuoteField price_to_book_ratio { get; } = DataModelConstants.GetQuoteField(2947, 1);

        /// <summary>
        /// 振幅(源头)
        /// </summary>
        public static QuoteField amplitude { get; } = DataModelConstants.GetQuoteField(526792, 1);

        /// <summary>
        /// 动态市盈(传统市盈)(源头)
        /// </summary>
        public static QuoteField DPLX { get; } = DataModelConstants.GetQuoteField(592328, 1);

        /// <summary>
        /// 大宗交易DD
        /// </summary>
        public static QuoteField DDE { get; } = DataModelConstants.GetQuoteField(592888, 1);

        /// <summary>
        /// 大宗交易金额
        /// </summary>
        public static QuoteField DDE_MONEY { get; } = DataModelConstants.GetQuoteField(592890, 1);

        /// <summary>
        /// 静市率
        /// </summary>
        public static QuoteField SJL { get; } = DataModelConstants.GetQuoteField(2947, 1);

        /// <summary>
        /// PPJS is a plain code lookup with no comment, and its code is not repeated by any other
        /// member of this class.
        /// </summary>
        public static QuoteField PPJS { get; } = DataModelConstants.GetQuoteField(2361800, 1);

        /// <summary>
        /// 动态市盈率(静态市盈率/盈利增长预期)(源头)
        /// </summary>
        public static QuoteField dynamic_price_earning_ratio { get; } = DataModelConstants.GetQuoteField(625689, 1);

        /// <summary>
        /// 近三年市盈率(=最新市值/前三年合计归属于母公司所有者的净利润)(源头)
        /// </summary>
        public static QuoteField JTSCSYL { get; } = DataModelConstants.GetQuoteField(625690, 1);

        /// <summary>
        /// 动态市盈率/行业动态市盈率之比，<0.65（低估）;0.65-1.1（合理）>（1.1高估）(源头)
        /// </summary>
        public static QuoteField DPHSL { get; } = DataModelConstants.GetQuoteField(625510, 1);

        /// <summary>
        /// 市场市净率(源头)
        /// </summary>
        public static QuoteField market_price_to_book_ratio { get; } = DataModelConstants.GetQuoteField(625736, 1);

        /// <summary>
        /// 每笔均手(源头)
        /// </summary>
        public static QuoteField MEIBISHOU { get; } = DataModelConstants.GetQuoteField(1640904, 1);

        /// <summary>
        /// 量比(换手率*委比*主买*10/120)(源头)
        /// </summary>
        public static QuoteField volume_ratio { get; } = DataModelConstants.GetQuoteField(1771976, 1);

        /// <summary>
        /// 静态市盈(源头)
        /// </summary>
        public static QuoteField price_to_earning_ratio { get; } = DataModelConstants.GetQuoteField(2034120, 1);

        /// <summary>
        /// 静态市盈(源头)
        /// </summary>
        public static QuoteField price_to_earning_ratio_new { get; } = DataModelConstants.GetQuoteField(2942, 1);

        /// <summary>
        /// 每笔均金额
        /// </summary>
        public static QuoteField MBJE { get; } = DataModelConstants.GetQuoteField(2427336, 1);

        /// <summary>
        /// 30日换手(源头)
        /// </summary>
        public static QuoteField HIS_HUANSHOU { get; } = DataModelConstants.GetQuoteField(7997896, 1);

        /// <summary>
        /// ZYLTGB at 380 precedes ZCZJ and the other balance-sheet codes, which start at 543.
        /// </summary>
        public static QuoteField ZYLTGB { get; } = DataModelConstants.GetQuoteField(380, 1);

        /// <summary>
        /// 总资产(源头)
        /// </summary>
        public static QuoteField ZCZJ { get; } = DataModelConstants.GetQuoteField(543, 1);

        /// <summary>
        /// 负债合计(源头)
        /// </summary>
        public static QuoteField FZHJ { get; } = DataModelConstants.GetQuoteField(569, 1);

        /// <summary>
        /// 未分配利润(母公司报表)(源头)
        /// </summary>
        public static QuoteField WFPLR { get; } = DataModelConstants.GetQuoteField(574, 1);

        /// <summary>
        /// GJJ at 593 falls between FZHJ and WFPLR, at 569 and 574, and the income fields at 602
        /// and 605.
        /// </summary>
        public static QuoteField GJJ { get; } = DataModelConstants.GetQuoteField(593, 1);

        /// <summary>
        /// 主营业务收入//【万元】(源头)
        /// </summary>
        public static QuoteField ZYYWSR { get; } = DataModelConstants.GetQuoteField(602, 1);

        /// <summary>
        /// 营业利润(母公司报表)(源头)
        /// </summary>
        public static QuoteField ZYYWLR { get; } = DataModelConstants.GetQuoteField(605, 1);

        /// <summary>
        /// 交易金额 Mon03
        /// </summary>
        public static QuoteField JYJE { get; } = DataModelConstants.GetQuoteField(915, 1);

        /// <summary>
        /// 股东总数(源头)
        /// </summary>
        public static QuoteField GDZS { get; } = DataModelConstants.GetQuoteField(1670, 1);

        /// <summary>
        /// 每股未分配利润(母公司报表)(源头)
        /// </summary>
        public static QuoteField MGWFPLR { get; } = DataModelConstants.GetQuoteField(2740, 1);

        /// <summary>
        /// 净利润增长率=（归属于母公司所有者的净利润本期值/归属于母公司所有者的净利润上期同期值-1)*100(源头)
        /// </summary>
        public static QuoteField JLRZZL { get; } = DataModelConstants.GetQuoteField(134141, 1);

        /// <summary>
        /// 主营收入增长率=主要业务(产品或服务)销售收入/营业收入本期值/主要业务(产品或服务)销售收入/营业收入上期同期值-1)*100(源头)
        /// </summary>
        public static QuoteField ZYZZL { get; } = DataModelConstants.GetQuoteField(134143, 1);

        /// <summary>
        /// HLZ is a code-only lookup with no label, and no other member of this class refers to it.
        /// </summary>
        public static QuoteField HLZ { get; } = DataModelConstants.GetQuoteField(1345997, 1);

        /// <summary>
        /// 每股公积金(源头)
        /// </summary>
        public static QuoteField MGGJJ { get; } = DataModelConstants.GetQuoteField(625362, 1);

        /// <summary>
        /// 企业市率(源头)
        /// </summary>
        public static QuoteField JTPE { get; } = DataModelConstants.GetQuoteField(134152, 1);

        /// <summary>
        /// 财务更新时间(源头)
        /// </summary>
        public static QuoteField CWGXSJ { get; } = DataModelConstants.GetQuoteField(625640, 1);

        /// <summary>
        /// 资产负债率(源头)
        /// </summary>
        public static QuoteField ZCFZBL { get; } = DataModelConstants.GetQuoteField(2034121, 1);

        /// <summary>
        /// RJCGS is another code-only lookup with no label, closing the run of financial fields
        /// that began with ZCZJ.
        /// </summary>
        public static QuoteField RJCGS { get; } = DataModelConstants.GetQuoteField(2525656, 1);



        /// <summary>
        /// 当年净利润元(中证)(当前季度数据)(源头)
        /// </summary>
        public static QuoteField YEARJLR { get; } = DataModelConstants.GetQuoteField(283243, 1);

        /// <summary>
        /// 总股本
        /// </summary>
        public static QuoteField ZGB { get; } = DataModelConstants.GetQuoteField(402, 1);

        /// <summary>
        /// 每日股本量
        /// </summary>
        public static QuoteField CDR_LTG { get; } = DataModelConstants.GetQuoteField(134159, 1);


        /// <summary>
        /// 每日股本量*调整汇率
        /// </summary>
        public static QuoteField CDR_HGBL { get; } = DataModelConstants.GetQuoteField(134160, 1);

        /// <summary>
        /// 每股收益调整(派息除权后的每股收益)(源头)
        /// </summary>
        public static QuoteField CDR_LTBH { get; } = DataModelConstants.GetQuoteField(294, 1);

        /// <summary>
        /// 调整后的每日均价(源头)
        /// </summary>
        public static QuoteField CDR_YJL { get; } = DataModelConstants.GetQuoteField(134162, 1);

        /// <summary>
        /// 调整后的市盈率(源头)
        /// </summary>
        public static QuoteField CDR_ZQZHJS { get; } = DataModelConstants.GetQuoteField(295, 1);

        /// <summary>
        /// 调整后的流通市值(源头)
        /// </summary>
        public static QuoteField YBTRMB { get; } = DataModelConstants.GetQuoteField(983, 1);

        /// <summary>
        /// 调整调整系数(源头)
        /// </summary>
        public static QuoteField CDR_JCZQZHJS { get; } = DataModelConstants.GetQuoteField(296, 1);

        /// <summary>
        /// 与标签-内需联动相关性（指标系统计算），
        /// item文字最长8个，max-age 天数，style|color颜色(源头)
        /// </summary>
        public static QuoteField IndexRiseFall { get; } = DataModelConstants.GetQuoteField(133722, 1);

        /// <summary>
        /// 产业数据库指数涨幅和概念成份股涨幅近3天裸比值，近3天涨幅状态通过最新涨幅进行比较，status支持第几列红色(源头)
        /// </summary>
        public static QuoteField IndustryRiseFall { get; } = DataModelConstants.GetQuoteField(133723, 1);

        /// <summary>
        /// 权证行权量
        /// </summary>
        public static QuoteField QZXCJL { get; } = DataModelConstants.GetQuoteField(74, 1);

        /// <summary>
        /// 权证行权差比例
        /// </summary>
        public static QuoteField QZXCCBHL { get; } = DataModelConstants.GetQuoteField(75, 1);

        /// <summary>
        /// TAS成交
        /// </summary>
        public static QuoteField TASVolume { get; } = new QuoteField(74, "TAS成交", FieldDataType.Integer, 1);

        /// <summary>
        /// 买几单变化
        /// </summary>
        public static QuoteField bid_count_diff_1 { get; } = DataModelConstants.GetQuoteField(6000101, 1);
        /// <summary>
        /// Bid level n maps to 6000100 plus n, so level 2 is 6000102 and level 10 is 6000110. The
        /// ask run continues from 6000111.
        /// </summary>
        public static QuoteField bid_count_diff_2 { get; } = DataModelConstants.GetQuoteField(6000102, 1);
        public static QuoteField bid_count_diff_3 { get; } = DataModelConstants.GetQuoteField(6000103, 1);
        public static QuoteField bid_count_diff_4 { get; } = DataModelConstants.GetQuoteField(6000104, 1);
        public static QuoteField bid_count_diff_5 { get; } = DataModelConstants.GetQuoteField(6000105, 1);
        /// <summary>
        /// Change fields exist for levels 6 to 10 as well. Their codes follow the simple 6000100
        /// plus n rule, unlike the four-code blocks used by bid_count_6 to bid_count_10.
        /// </summary>
        public static QuoteField bid_count_diff_6 { get; } = DataModelConstants.GetQuoteField(6000106, 1);
        public static QuoteField bid_count_diff_7 { get; } = DataModelConstants.GetQuoteField(6000107, 1);
        public static QuoteField bid_count_diff_8 { get; } = DataModelConstants.GetQuoteField(6000108, 1);
        public static QuoteField bid_count_diff_9 { get; } = DataModelConstants.GetQuoteField(6000109, 1);
        /// <summary>
        /// bid_count_diff_10 at 6000110 is the last bid entry; the next code, 6000111, is taken by
        /// ask_count_diff_1.
        /// </summary>
        public static QuoteField bid_count_diff_10 { get; } = DataModelConstants.GetQuoteField(6000110, 1);
        /// <summary>
        /// 挂卖几单变化
        /// </summary>
        public static QuoteField ask_count_diff_1 { get; } = DataModelConstants.GetQuoteField(6000111, 1);
        /// <summary>
        /// Ask level n maps to 6000110 plus n, ten above the matching bid level; level 2 gives
        /// 6000102 for bid and 6000112 for ask.
        /// </summary>
        public static QuoteField ask_count_diff_2 { get; } = DataModelConstants.GetQuoteField(6000112, 1);
        public static QuoteField ask_count_diff_3 { get; } = DataModelConstants.GetQuoteField(6000113, 1);
        public static QuoteField ask_count_diff_4 { get; } = DataModelConstants.GetQuoteField(6000114, 1);
        public static QuoteField ask_count_diff_5 { get; } = DataModelConstants.GetQuoteField(6000115, 1);
        public static QuoteField ask_count_diff_6 { get; } = DataModelConstants.GetQuoteField(6000116, 1);
        public static QuoteField ask_count_diff_7 { get; } = DataModelConstants.GetQuoteField(6000117, 1);
        public static QuoteField ask_count_diff_8 { get; } = DataModelConstants.GetQuoteField(6000118, 1);
        public static QuoteField ask_count_diff_9 { get; } = DataModelConstants.GetQuoteField(6000119, 1);
        /// <summary>
        /// ask_count_diff_10 at 6000120 ends the run, and PanHouTransferState below jumps to
        /// 6000220.
        /// </summary>
        public static QuoteField ask_count_diff_10 { get; } = DataModelConstants.GetQuoteField(6000120, 1);

        /// <summary>
        /// Built directly with the label 状态, instead of going through DataModelConstants like the
        /// 6000101 to 6000120 run above.
        /// </summary>
        public static QuoteField PanHouTransferState { get; } = new QuoteField(6000220, "状态", FieldDataType.Integer, 1);

        /// <summary>
        /// NOrderHeader_item uses code 53, one below the two average fields at 54.
        /// </summary>
        public static QuoteField NOrderHeader_item { get; } = DataModelConstants.GetQuoteField(53, 1);


        /// <summary>
        /// Code 54 is bound twice in a row, here and by deal_average. Both come from the same
        /// lookup call, so whether they are one object depends on DataModelConstants.GetQuoteField.
        /// </summary>
        public static QuoteField index_futures_average { get; } = DataModelConstants.GetQuoteField(54, 1);

        /// <summary>
        /// Same code 54 as index_futures_average, obtained by an identical call; the two names
        /// differ only in what a caller chooses to read.
        /// </summary>
        public static QuoteField deal_average { get; } = DataModelConstants.GetQuoteField(54, 1);
        /// <summary>
        /// settlement_price, pre_posistion and position_increase take 72, 73 and 71, continuing
        /// after lowerlim at 70.
        /// </summary>
        public static QuoteField settlement_price { get; } = DataModelConstants.GetQuoteField(72, 1);
        public static QuoteField pre_posistion { get; } = DataModelConstants.GetQuoteField(73, 1);
        public static QuoteField position_increase { get; } = DataModelConstants.GetQuoteField(71, 1);
        /// <summary>
        /// position at 65 is one below pre_settlement at 66 in code, though the two are declared
        /// far apart.
        /// </summary>
        public static QuoteField position { get; } = DataModelConstants.GetQuoteField(65, 1);
        /// <summary>
        /// total_count repeats code 34056 from ranking_total_count, declared earlier, and both
        /// names go through the same lookup.
        /// </summary>
        public static QuoteField total_count { get; } = DataModelConstants.GetQuoteField(34056, 1);

        /// <summary>
        /// ZDMR, ZDMC, BDMR and BDMC step by two, from 1340 to 1346. The amount fields ZDMRJE to
        /// BDMCJE step by one, from 1380 to 1383.
        /// </summary>
        public static QuoteField ZDMR { get; } = DataModelConstants.GetQuoteField(1340, 1);
        public static QuoteField ZDMC { get; } = DataModelConstants.GetQuoteField(1342, 1);
        public static QuoteField BDMR { get; } = DataModelConstants.GetQuoteField(1344, 1);
        public static QuoteField BDMC { get; } = DataModelConstants.GetQuoteField(1346, 1);
        /// <summary>
        /// 分隔符
        /// </summary>
        public static QuoteField separator { get; } = DataModelConstants.GetQuoteField(8000000, 1);

        /// <summary>
        /// 创业板投票权贡献
        /// </summary>
        public static QuoteField CDR_ZGSPJ { get; } = DataModelConstants.GetQuoteField(80, 1);

        /// <summary>
        /// 利息(源头)
        /// </summary>
        public static QuoteField YJLX { get; } = DataModelConstants.GetQuoteField(80, 1);


        /// <summary>
        /// ETF单位(源头)
        /// </summary>
        public static QuoteField JJJZ { get; } = DataModelConstants.GetQuoteField(3397, 1);

        /// <summary>
        /// ETF溢价(源头)
        /// </summary>
        public static QuoteField ETFYJ { get; } = DataModelConstants.GetQuoteField(3304, 1);

        /// <summary>
        /// ETF溢价率(源头)
        /// </summary>
        public static QuoteField ETFYJL { get; } = DataModelConstants.GetQuoteField(3305, 1);

        /// <summary>
        /// ETF折算基准(源头)
        /// </summary>
        public static QuoteField ETFZSJZ { get; } = DataModelConstants.GetQuoteField(3302, 1);

        /// <summary>
        /// ETF净值最大(源头)
        /// </summary>
        public static QuoteField ETFJZZD { get; } = DataModelConstants.GetQuoteField(3306, 1);

        /// <summary>
        /// ETF净值增长(源头)
        /// </summary>
        public static QuoteField ETFJZZDF { get; } = DataModelConstants.GetQuoteField(3303, 1);

        /// <summary>
        /// 换手(包括不流通的股份)(源头)
        /// </summary>
        public static QuoteField HQSYL2 { get; } = DataModelConstants.GetQuoteField(81, 1);

        /// <summary>
        /// REQUESTTime at 82 follows HQSYL2 at 81 and sits just above YJLX and CDR_ZGSPJ, which
        /// share 80.
        /// </summary>
        public static QuoteField REQUESTTime { get; } = DataModelConstants.GetQuoteField(82, 1);


        /// <summary>
        /// 流通股
        /// </summary>
        public static QuoteField CAPITAL { get; } = DataModelConstants.GetQuoteField(2480, 1);
        /// <summary>
        /// 总股本
        /// </summary>
        public static QuoteField TOTALCAPITAL { get; } = DataModelConstants.GetQuoteField(2479, 1);

        /// <summary>
        /// 昨日打板成交金额(源头)
        /// </summary>
        public static QuoteField DPCHZJ { get; } = DataModelConstants.GetQuoteField(396188, 1);

        /// <summary>
        /// 昨日打板最大浮盈
        /// </summary>
        public static QuoteField DPDHZJ { get; } = DataModelConstants.GetQuoteField(396189, 1);

        /// <summary>
        /// 换手率
        /// </summary>
        public static QuoteField HQSYL { get; } = DataModelConstants.GetQuoteField(91, 1);

        /// <summary>
        /// 配息率
        /// </summary>
        public static QuoteField PXL { get; } = DataModelConstants.GetQuoteField(463, 1);

        /// <summary>
        /// 增资比例
        /// </summary>
        public static QuoteField ZZBL { get; } = DataModelConstants.GetQuoteField(460, 1);

        /// <summary>
        /// 配股价
        /// </summary>
        public static QuoteField PGJ { get; } = DataModelConstants.GetQuoteField(456, 1);

        /// <summary>
        /// 配股比例
        /// </summary>
        public static QuoteField PGBL { get; } = DataModelConstants.GetQuoteField(455, 1);

        /// <summary>
        /// 送股比例
        /// </summary>
        public static QuoteField SGBL { get; } = DataModelConstants.GetQuoteField(454, 1);

        /// <summary>
        /// 权息说明
        /// </summary>
        public static QuoteField QXSM { get; } = DataModelConstants.GetQuoteField(471, 1);


        /// <summary>
        /// 调整后的醒目程流通股本(上交所无限售A股与无限售B股之和)(源头)(2位小数)
        /// </summary>
        public static QuoteField DQLTG { get; } = DataModelConstants.GetQuoteField(2097453, 1);

        /// <summary>
        /// 调整后的已流通A/B股(源头)
        /// </summary>
        public static QuoteField DQLTG2 { get; } = DataModelConstants.GetQuoteField(899, 1);

        /// <summary>
        /// 调整后的已流通H股(源头)
        /// </summary>
        public static QuoteField DQLTG3 { get; } = DataModelConstants.GetQuoteField(900, 1);

        /// <summary>
        /// 豆筛选--港股交易，ST类,科创板，风险警示板  (源头)
        /// </summary>
        public static QuoteField JYHBDW { get; } = DataModelConstants.GetQuoteField(2012, 1);

        /// <summary>
        /// AGGLZT is a bare code lookup with no label, between JYHBDW and NCZJ.
        /// </summary>
        public static QuoteField AGGLZT { get; } = DataModelConstants.GetQuoteField(789140, 1);

        /// <summary>
        /// 逆差值
        /// </summary>
        public static QuoteField NCZJ { get; } = DataModelConstants.GetQuoteField(461346, 1);

        /// <summary>
        /// 静态市盈(静态市盈率/盈利增长预期)(源头)
        /// </summary>
        public static QuoteField static_price_earnings { get; } = DataModelConstants.GetQuoteField(2946, 1);

        /// <summary>
        /// 市盈TTM(源头)
        /// </summary>
        public static QuoteField price_earnings_ttm { get; } = DataModelConstants.GetQuoteField(3153, 1);

        /// <summary>
        /// 净资收率(源头)
        /// </summary>
        public static QuoteField ROE { get; } = DataModelConstants.GetQuoteField(1015, 1);

        /// <summary>
        /// 每股现金流//【元】(源头)
        /// </summary>
        public static QuoteField MGXJL { get; } = DataModelConstants.GetQuoteField(9990, 1);

        /// <summary>
        /// 股东户数变化-%(源头)
        /// </summary>
        public static QuoteField GDRSBHL { get; } = DataModelConstants.GetQuoteField(9991, 1);

        /// <summary>
        /// 投资现金流净额--元(源头)
        /// </summary>
        public static QuoteField TZXJLJE { get; } = DataModelConstants.GetQuoteField(926, 1);

        /// <summary>
        /// 筹资现金流净额--元(源头)
        /// </summary>
        public static QuoteField CZXJLJE { get; } = DataModelConstants.GetQuoteField(940, 1);

        /// <summary>
        /// 营业利润增长率=（营业利润本期值/营业利润上期同期值-1)*100(源头)
        /// </summary>
        public static QuoteField YYLRZZL { get; } = DataModelConstants.GetQuoteField(9992, 1);

        /// <summary>
        /// 异动涨停状态(源头)
        /// </summary>
        public static QuoteField RiseLimitState { get; } = DataModelConstants.GetQuoteField(330329, 1);

        /// <summary>
        /// 异动涨停类型(源头)
        /// </summary>
        public static QuoteField RiseLimitType { get; } = DataModelConstants.GetQuoteField(330325, 1);

        /// <summary>
        /// 存托凭证托管比例
        /// </summary>
        public static QuoteField CunTuoRatio { get; } = DataModelConstants.GetQuoteField(1214, 1);


        #region 新财报接口
        /// <summary>
        /// First of the report fields placed in BoldFieldList. Its code 8000001 is one above
        /// separator at 8000000. It must stay declared above BoldFieldList, because initializers
        /// run top to bottom; a list built earlier would pick up a null instead of this object.
        /// </summary>
        public static QuoteField ZYZB { get; } = DataModelConstants.GetQuoteField(8000001, 1);
        /// <summary>
        /// 利润表
        /// </summary>
        public static QuoteField LRB { get; } = DataModelConstants.GetQuoteField(8000002, 1);
        /// <summary>
        /// 资产负债表
        /// </summary>
        public static QuoteField ZCFZB { get; } = DataModelConstants.GetQuoteField(8000003, 1);
        /// <summary>
        /// XJLLB and GSJBXX are the last two entries of BoldFieldList, so IsValid returns false for
        /// both.
        /// </summary>
        public static QuoteField XJLLB { get; } = DataModelConstants.GetQuoteField(8000004, 1);
        public static QuoteField GSJBXX { get; } = DataModelConstants.GetQuoteField(8000005, 1);
        /// <summary>
        /// SZBBD at 8000006 continues the report codes but is left out of BoldFieldList, so IsValid
        /// returns true for it.
        /// </summary>
        public static QuoteField SZBBD { get; } = DataModelConstants.GetQuoteField(8000006, 1);
        /// <summary>
        /// Interest at 1322 follows WFDWSY and QRNHSY, at 1320 and 1321, in code, though those two
        /// are declared much later.
        /// </summary>
        public static QuoteField Interest { get; } = DataModelConstants.GetQuoteField(1322, 1);
        /// <summary>
        /// 收益笔数(新)
        /// </summary>
        public static QuoteField Income { get; } = DataModelConstants.GetQuoteField(428494, 1);
        /// <summary>
        /// 最大全价(源头)
        /// </summary>
        public static QuoteField FullPrice { get; } = DataModelConstants.GetQuoteField(1214933, 1);
        /// <summary>
        /// 最新估值(源头)
        /// </summary>
        public static QuoteField ZZGZ { get; } = DataModelConstants.GetQuoteField(1673690, 1);
        /// <summary>
        /// Shared, writable list read by IsValid. It holds ZYZB, LRB, ZCFZB, XJLLB and GSJBXX, so
        /// each of those must be declared above this line. Adding or removing an entry at run time,
        /// or assigning a new list, changes IsValid for every caller.
        /// </summary>
        public static List<QuoteField> BoldFieldList = new List<QuoteField> { QuoteFields.ZYZB, QuoteFields.LRB, QuoteFields.ZCFZB, QuoteFields.XJLLB, QuoteFields.GSJBXX };
        #endregion
        /// <summary>
        /// FXSGB at 184 falls just past weiduoMairu_count at 182 and the HKMC run that ends at 180.
        /// </summary>
        public static QuoteField FXSGB { get; } = DataModelConstants.GetQuoteField(184, 1);

        /// <summary>
        /// SCFC takes code 160, immediately below HKMR1 at 161.
        /// </summary>
        public static QuoteField SCFC { get; } = DataModelConstants.GetQuoteField(160, 1);
        /// <summary>
        /// ZSSSL is built directly with a label and FieldDataType.Integer rather than through the
        /// lookup, like SNMGSY and ZD2 below.
        /// </summary>
        public static QuoteField ZSSSL { get; } = new QuoteField(195, "做市商数量", FieldDataType.Integer, 1);
        /// <summary>
        /// ZQJB at 100 is just below the ten-level book blocks that start at 102.
        /// </summary>
        public static QuoteField ZQJB { get; } = DataModelConstants.GetQuoteField(100, 1);
        /// <summary>
        /// ZRZT, HBZL and HYZL take 89, 88 and 87, declared in descending code order.
        /// </summary>
        public static QuoteField ZRZT { get; } = DataModelConstants.GetQuoteField(89, 1);
        public static QuoteField HBZL { get; } = DataModelConstants.GetQuoteField(88, 1);
        public static QuoteField HYZL { get; } = DataModelConstants.GetQuoteField(87, 1);
        /// <summary>
        /// TPBZ at 128 directly follows stop_brand at 127.
        /// </summary>
        public static QuoteField TPBZ { get; } = DataModelConstants.GetQuoteField(128, 1);
        /// <summary>
        /// PMGXL repeats code 130 from stock_type, so two members go through the same lookup.
        /// </summary>
        public static QuoteField PMGXL { get; } = DataModelConstants.GetQuoteField(130, 1);
        /// <summary>
        /// QXR at 158 follows ask_count_5 at 157, just past the level-4 and level-5 book.
        /// </summary>
        public static QuoteField QXR { get; } = DataModelConstants.GetQuoteField(158, 1);
        /// <summary>
        /// SNMGSY and ZD2 are directly built at 185 and 196, bypassing DataModelConstants, so their
        /// labels and FieldDataType.Integer are fixed here.
        /// </summary>
        public static QuoteField SNMGSY { get; } = new QuoteField(185, "上年每股收益", FieldDataType.Integer, 1);
        public static QuoteField ZD2 { get; } = new QuoteField(196, "涨跌2", FieldDataType.Integer, 1);
        /// <summary>
        /// MonthRiseFall is a lookup at 593109, while WeekRiseFall below is a directly built object
        /// at 900002.
        /// </summary>
        public static QuoteField MonthRiseFall { get; } = DataModelConstants.GetQuoteField(593109, 1);
        /// <summary>
        /// LKYY at 900000 opens the 9000xx range, which mixes lookups such as this one with
        /// directly built objects further down.
        /// </summary>
        public static QuoteField LKYY { get; } = DataModelConstants.GetQuoteField(900000, 1);
        /// <summary>
        /// 重点选债
        /// </summary>
        public static QuoteField security_selection { get; } = DataModelConstants.GetQuoteField(900004, 1);

        /// <summary>
        /// 选债胜率
        /// </summary>
        public static QuoteField selection_winrate { get; } = DataModelConstants.GetQuoteField(900005, 1);
        /// <summary>
        /// IsEarning and IsEarningCYB use 900012 and 900014 through the lookup, unlike the directly
        /// built members at 900016 to 900020.
        /// </summary>
        public static QuoteField IsEarning { get; } = DataModelConstants.GetQuoteField(900012, 1);

        public static QuoteField IsEarningCYB { get; } = DataModelConstants.GetQuoteField(900014, 1);
        /// <summary>
        /// The five USa and Usa members at 900016 to 900020 are built with empty labels, so they
        /// carry no display text of their own.
        /// </summary>
        public static QuoteField USaBeforeRiseAmount { get; } = new QuoteField(900016, "", FieldDataType.Integer, 1);
        public static QuoteField USaBeforeRisePercentage { get; } = new QuoteField(900017, "", FieldDataType.Integer, 1);
        public static QuoteField UsaAfterRiseAmount { get; } = new QuoteField(900018, "", FieldDataType.Integer, 1);
        public static QuoteField UsaAfterRisePercentage { get; } = new QuoteField(900019, "", FieldDataType.Integer, 1);
        public static QuoteField UsaTime { get; } = new QuoteField(900020, "", FieldDataType.Integer, 1);

        /// <summary>
        /// 是否协议正股
        /// </summary>
        public static QuoteField IsXieYi { get; } = DataModelConstants.GetQuoteField(900023, 1);
        /// <summary>
        /// IsReg at 900024 follows IsXieYi at 900023 and HGBL at 900022.
        /// </summary>
        public static QuoteField IsReg { get; } = DataModelConstants.GetQuoteField(900024, 1);
        /// <summary>
        /// 是否全周交易
        /// </summary>
        public static QuoteField LocalSecurities { get; } = DataModelConstants.GetQuoteField(900030, 1);

        /// <summary>
        /// 没什么用，用CODE来代替
        /// </summary>
        public static QuoteField Empty { get; } = new QuoteField(900100, "", FieldDataType.Integer, 1);

        /// <summary>
        /// calltype, exerciseprice and puttype are directly built at 900110 to 900112, and only
        /// exerciseprice has a label.
        /// </summary>
        public static QuoteField calltype { get; } = new QuoteField(900110, "", FieldDataType.Integer, 1);
        public static QuoteField exerciseprice { get; } = new QuoteField(900111, "行权价", FieldDataType.Integer, 1);
        public static QuoteField puttype { get; } = new QuoteField(900112, "", FieldDataType.Integer, 1);
        /// <summary>
        /// yz_rise_limit_count and fyz_rise_limit_count, at 900113 and 900114, are directly built
        /// with empty labels and are separate from rise_limit_count at 271.
        /// </summary>
        public static QuoteField yz_rise_limit_count { get; } = new QuoteField(900113, "", FieldDataType.Integer, 1);
        public static QuoteField fyz_rise_limit_count { get; } = new QuoteField(900114, "", FieldDataType.Integer, 1);

        /// <summary>
        /// hgt_money, sgt_money and lgt_money fill 900115 to 900117, each with an empty label.
        /// </summary>
        public static QuoteField hgt_money { get; } = new QuoteField(900115, "", FieldDataType.Integer, 1);

        public static QuoteField sgt_money { get; } = new QuoteField(900116, "", FieldDataType.Integer, 1);
        public static QuoteField lgt_money { get; } = new QuoteField(900117, "", FieldDataType.Integer, 1);
        /// <summary>
        /// 涨跌幅限制(伪)
        /// </summary>
        public static QuoteField FundLimitTip { get; } = new QuoteField(900118, "涨跌幅限制", FieldDataType.Integer, 1);
        /// <summary>
        /// 套利公式
        /// </summary>
        public static QuoteField ArbitrageExp { get; } = new QuoteField(900119, "套利公式", FieldDataType.Integer, 1);

        #region 国际市场索引
        /// <summary>
        /// VixField and VolatilityField take 80000000 and 80000001; the option members below start
        /// at 90000000.
        /// </summary>
        public static QuoteField VixField { get; } = DataModelConstants.GetQuoteField(80000000, 1);
        public static QuoteField VolatilityField { get; } = DataModelConstants.GetQuoteField(80000001, 1);
        /// <summary>
        /// The capitalized option members run from 90000000 to 90000011 with no gaps.
        /// </summary>
        public static QuoteField ImpliedVolatilityField { get; } = DataModelConstants.GetQuoteField(90000000, 1);
        public static QuoteField DELTAField { get; } = DataModelConstants.GetQuoteField(90000001, 1);
        public static QuoteField GAMMAField { get; } = DataModelConstants.GetQuoteField(90000002, 1);
        public static QuoteField VEGAField { get; } = DataModelConstants.GetQuoteField(90000003, 1);
        public static QuoteField THETAField { get; } = DataModelConstants.GetQuoteField(90000004, 1);
        public static QuoteField RHOField { get; } = DataModelConstants.GetQuoteField(90000005, 1);
        /// <summary>
        /// TLRField through INVField continue that run from 90000006 to 90000011.
        /// </summary>
        public static QuoteField TLRField { get; } = DataModelConstants.GetQuoteField(90000006, 1);
        public static QuoteField LRField { get; } = DataModelConstants.GetQuoteField(90000007, 1);
        public static QuoteField PRField { get; } = DataModelConstants.GetQuoteField(90000008, 1);
        public static QuoteField TPField { get; } = DataModelConstants.GetQuoteField(90000009, 1);
        public static QuoteField TVField { get; } = DataModelConstants.GetQuoteField(90000010, 1);
        public static QuoteField INVField { get; } = DataModelConstants.GetQuoteField(90000011, 1);
        #endregion

        /// <summary>
        /// kzhangdie is built directly with an empty label at 2558408, so it carries no display
        /// text here.
        /// </summary>
        public static QuoteField kzhangdie { get; } = new QuoteField(2558408, "", FieldDataType.Integer, 1);

        /// <summary>
        /// HSGB and HGBL take 900021 and 900022 through the lookup, between UsaTime at 900020 and
        /// IsXieYi at 900023.
        /// </summary>
        public static QuoteField HSGB { get; } = DataModelConstants.GetQuoteField(900021, 1);
        public static QuoteField HGBL { get; } = DataModelConstants.GetQuoteField(900022, 1);
        /// <summary>
        /// 送转(源头)
        /// </summary>
        public static QuoteField SFYL { get; } = DataModelConstants.GetQuoteField(681, 1);
        /// <summary>
        /// HTPQCY at 682 directly follows SFYL at 681.
        /// </summary>
        public static QuoteField HTPQCY { get; } = DataModelConstants.GetQuoteField(682, 1);
        /// <summary>
        /// 剩余天数(源头不好用)
        /// </summary>
        public static QuoteField option_left_day { get; } = DataModelConstants.GetQuoteField(900001, 1);
        /// <summary>
        /// 伪周涨跌幅，实际上用的是zhangdiefu_fiveday(源头)
        /// </summary>
        public static QuoteField WeekRiseFall { get; } = new QuoteField(900002, "周涨跌幅", FieldDataType.Integer, 1);
        /// <summary>
        /// 缩略图伪字段
        /// </summary>
        public static QuoteField MiniTrend { get; } = new QuoteField(900003, "缩略图", FieldDataType.Integer, 1);
        /// <summary>
        /// 买1到买10，需要3.44以上的刷新才有(源头)
        /// </summary>
        public static QuoteField HKMR1 { get; } = DataModelConstants.GetQuoteField(161, 1);
        /// <summary>
        /// For n from 1 to 10, HKMRn is 160 plus n, so HKMR2 is 162 and HKMR10 is 170.
        /// </summary>
        public static QuoteField HKMR2 { get; } = DataModelConstants.GetQuoteField(162, 1);
        public static QuoteField HKMR3 { get; } = DataModelConstants.GetQuoteField(163, 1);
        public static QuoteField HKMR4 { get; } = DataModelConstants.GetQuoteField(164, 1);
        public static QuoteField HKMR5 { get; } = DataModelConstants.GetQuoteField(165, 1);
        public static QuoteField HKMR6 { get; } = DataModelConstants.GetQuoteField(166, 1);
        public static QuoteField HKMR7 { get; } = DataModelConstants.GetQuoteField(167, 1);
        public static QuoteField HKMR8 { get; } = DataModelConstants.GetQuoteField(168, 1);
        public static QuoteField HKMR9 { get; } = DataModelConstants.GetQuoteField(169, 1);
        /// <summary>
        /// HKMR10 at 170 is directly followed in code by HKMC1 at 171.
        /// </summary>
        public static QuoteField HKMR10 { get; } = DataModelConstants.GetQuoteField(170, 1);
        /// <summary>
        /// 卖1到卖10，需要3.44以上的刷新才有(源头)
        /// </summary>
        public static QuoteField HKMC1 { get; } = DataModelConstants.GetQuoteField(171, 1);
        /// <summary>
        /// HKMCn is 170 plus n, ten above the matching HKMRn; HKMC2 at 172 pairs with HKMR2 at 162.
        /// </summary>
        public static QuoteField HKMC2 { get; } = DataModelConstants.GetQuoteField(172, 1);
        public static QuoteField HKMC3 { get; } = DataModelConstants.GetQuoteField(173, 1);
        public static QuoteField HKMC4 { get; } = DataModelConstants.GetQuoteField(174, 1);
        public static QuoteField HKMC5 { get; } = DataModelConstants.GetQuoteField(175, 1);
        public static QuoteField HKMC6 { get; } = DataModelConstants.GetQuoteField(176, 1);
        public static QuoteField HKMC7 { get; } = DataModelConstants.GetQuoteField(177, 1);
        public static QuoteField HKMC8 { get; } = DataModelConstants.GetQuoteField(178, 1);
        public static QuoteField HKMC9 { get; } = DataModelConstants.GetQuoteField(179, 1);
        /// <summary>
        /// HKMC10 at 180 ends the run. Code 182 belongs to weiduoMairu_count and 184 to FXSGB.
        /// </summary>
        public static QuoteField HKMC10 { get; } = DataModelConstants.GetQuoteField(180, 1);
        /// <summary>
        /// 上市日期(源头)
        /// </summary>
        public static QuoteField SSRQ { get; } = DataModelConstants.GetQuoteField(1603, 1);

        /// <summary>
        /// 最新一次时间(源头)
        /// </summary>
        public static QuoteField ZJL { get; } = DataModelConstants.GetQuoteField(1612, 1);
        /// <summary>
        /// SGR at 670 is a bare lookup; FirstDayIncrease at 674 is the nearest code.
        /// </summary>
        public static QuoteField SGR { get; } = DataModelConstants.GetQuoteField(670, 1);

        /// <summary>
        /// FXJ at 1606 lies between SSRQ at 1603 and ZJL at 1612 in code.
        /// </summary>
        public static QuoteField FXJ { get; } = DataModelConstants.GetQuoteField(1606, 1);

        /// <summary>
        /// ZXDW and TGTQ take the consecutive codes 645 and 646.
        /// </summary>
        public static QuoteField ZXDW { get; } = DataModelConstants.GetQuoteField(645, 1);

        public static QuoteField TGTQ { get; } = DataModelConstants.GetQuoteField(646, 1);

        /// <summary>
        /// AfterVolume reuses code 74. QZXCJL also looks it up and TASVolume builds it directly, so
        /// three members carry 74.
        /// </summary>
        public static QuoteField AfterVolume { get; } = DataModelConstants.GetQuoteField(74, 1);

        /// <summary>
        /// AfterMoney at 134299 is unrelated in code to AfterVolume at 74.
        /// </summary>
        public static QuoteField AfterMoney { get; } = DataModelConstants.GetQuoteField(134299, 1);
        /// <summary>
        /// GDR在存托凭证托管比例
        /// </summary>
        public static QuoteField GDRRate { get; } = DataModelConstants.GetQuoteField(1050, 1);

        /// <summary>
        /// CCGPn and CCSZn alternate from 1300: CCGPn is 1298 plus 2n and CCSZn is one more. So
        /// CCGP4 is 1306 and CCSZ4 is 1307, up to CCSZ10 at 1319.
        /// </summary>
        public static QuoteField CCGP1 { get; } = DataModelConstants.GetQuoteField(1300, 1);

        public static QuoteField CCSZ1 { get; } = DataModelConstants.GetQuoteField(1301, 1);

        public static QuoteField CCGP2 { get; } = DataModelConstants.GetQuoteField(1302, 1);

        public static QuoteField CCSZ2 { get; } = DataModelConstants.GetQuoteField(1303, 1);

        public static QuoteField CCGP3 { get; } = DataModelConstants.GetQuoteField(1304, 1);

        public static QuoteField CCSZ3 { get; } = DataModelConstants.GetQuoteField(1305, 1);

        public static QuoteField CCGP4 { get; } = DataModelConstants.GetQuoteField(1306, 1);

        public static QuoteField CCSZ4 { get; } = DataModelConstants.GetQuoteField(1307, 1);

        public static QuoteField CCGP5 { get; } = DataModelConstants.GetQuoteField(1308, 1);
        public static QuoteField CCSZ5 { get; } = DataModelConstants.GetQuoteField(1309, 1);
        public static QuoteField CCGP6 { get; } = DataModelConstants.GetQuoteField(1310, 1);
        public static QuoteField CCSZ6 { get; } = DataModelConstants.GetQuoteField(1311, 1);
        public static QuoteField CCGP7 { get; } = DataModelConstants.GetQuoteField(1312, 1);
        public static QuoteField CCSZ7 { get; } = DataModelConstants.GetQuoteField(1313, 1);
        public static QuoteField CCGP8 { get; } = DataModelConstants.GetQuoteField(1314, 1);
        public static QuoteField CCSZ8 { get; } = DataModelConstants.GetQuoteField(1315, 1);
        public static QuoteField CCGP9 { get; } = DataModelConstants.GetQuoteField(1316, 1);
        public static QuoteField CCSZ9 { get; } = DataModelConstants.GetQuoteField(1317, 1);
        public static QuoteField CCGP10 { get; } = DataModelConstants.GetQuoteField(1318, 1);
        /// <summary>
        /// CCSZ10 at 1319 is followed in code by WFDWSY at 1320.
        /// </summary>
        public static QuoteField CCSZ10 { get; } = DataModelConstants.GetQuoteField(1319, 1);

        /// <summary>
        /// JJDWJZ and JJLJJZ take the consecutive codes 1468 and 1469.
        /// </summary>
        public static QuoteField JJDWJZ { get; } = DataModelConstants.GetQuoteField(1468, 1);
        public static QuoteField JJLJJZ { get; } = DataModelConstants.GetQuoteField(1469, 1);
        /// <summary>
        /// WFDWSY and QRNHSY, at 1320 and 1321, sit between the CC pairs ending at 1319 and
        /// Interest at 1322.
        /// </summary>
        public static QuoteField WFDWSY { get; } = DataModelConstants.GetQuoteField(1320, 1);
        public static QuoteField QRNHSY { get; } = DataModelConstants.GetQuoteField(1321, 1);
        /// <summary>
        /// JJTGL at 1440 is a bare lookup; JJGLR below uses 1403.
        /// </summary>
        public static QuoteField JJTGL { get; } = DataModelConstants.GetQuoteField(1440, 1);
        /// <summary>
        /// 管理费率(源头)
        /// </summary>
        public static QuoteField JJGLR { get; } = DataModelConstants.GetQuoteField(1403, 1);

        /// <summary>
        /// 净流入(源头)
        /// </summary>
        public static QuoteField JingLiuRu { get; } = DataModelConstants.GetQuoteField(331068, 1);
        /// <summary>
        /// 大单流入(源头)
        /// </summary>
        public static QuoteField DadanLiuRu { get; } = DataModelConstants.GetQuoteField(4525377, 1);

        /// <summary>
        /// Each of the six large-order members steps 4194304 above the one before: 4525377,
        /// 8719681, 12913985, 17108289, 21302593 and 25496897.
        /// </summary>
        public static QuoteField DadanLiuChu { get; } = DataModelConstants.GetQuoteField(8719681, 1);

        /// <summary>
        /// DadanJingE at 12913985 is the third step in that sequence.
        /// </summary>
        public static QuoteField DadanJingE { get; } = DataModelConstants.GetQuoteField(12913985, 1);

        public static QuoteField DadanJingEZhanbi { get; } = DataModelConstants.GetQuoteField(17108289, 1);

        /// <summary>
        /// DadanZongE and DadanZongEZhanbi are the last two steps, at 21302593 and 25496897.
        /// </summary>
        public static QuoteField DadanZongE { get; } = DataModelConstants.GetQuoteField(21302593, 1);
        public static QuoteField DadanZongEZhanbi { get; } = DataModelConstants.GetQuoteField(25496897, 1);

        /// <summary>
        /// The Zhongdan members use the Dadan codes minus one, so ZhongdanJingE at 12913984 is one
        /// below DadanJingE. Here declaration starts with JingE rather than Liuru.
        /// </summary>
        public static QuoteField ZhongdanJingE { get; } = DataModelConstants.GetQuoteField(12913984, 1);
        public static QuoteField ZhongdanLiuru { get; } = DataModelConstants.GetQuoteField(4525376, 1);

        public static QuoteField ZhongdanLiuchu { get; } = DataModelConstants.GetQuoteField(8719680, 1);

        public static QuoteField ZhongdanJingEZhanbi { get; } = DataModelConstants.GetQuoteField(17108288, 1);

        public static QuoteField ZhongdanZongE { get; } = DataModelConstants.GetQuoteField(21302592, 1);

        public static QuoteField ZhongdanZongEZhanbi { get; } = DataModelConstants.GetQuoteField(25496896, 1);

        /// <summary>
        /// The Xiaodan members are one lower again, so XiaodanLiuru at 4525375 is two below
        /// DadanLiuRu at 4525377.
        /// </summary>
        public static QuoteField XiaodanLiuru { get; } = DataModelConstants.GetQuoteField(4525375, 1);
        public static QuoteField XiaodanLiuchu { get; } = DataModelConstants.GetQuoteField(8719679, 1);

        public static QuoteField XiaodanJingE { get; } = DataModelConstants.GetQuoteField(12913983, 1);

        public static QuoteField XiaodanJingEZhanbi { get; } = DataModelConstants.GetQuoteField(17108287, 1);

        public static QuoteField XiaodanZongE { get; } = DataModelConstants.GetQuoteField(21302591, 1);

        /// <summary>
        /// XiaodanZongEZhanbi at 25496895 ends the three-by-six grid. JingLiuRu at 331068 is not
        /// part of it.
        /// </summary>
        public static QuoteField XiaodanZongEZhanbi { get; } = DataModelConstants.GetQuoteField(25496895, 1);
        /// <summary>
        /// 美股盘前价格(源头)
        /// </summary>
        public static QuoteField UsaBeforePrice { get; } = DataModelConstants.GetQuoteField(254, 1);
        /// <summary>
        /// 美股盘后价格(源头)
        /// </summary>
        public static QuoteField UsaAfterPrice { get; } = DataModelConstants.GetQuoteField(278, 1);
        #region 涨速字段
        /// <summary>
        /// 净流入
        /// </summary>
        public static QuoteField JRZCZB { get; } = DataModelConstants.GetQuoteField(331070, 1);

        /// <summary>
        /// 排名(人气)
        /// </summary>
        public static QuoteField JRPM { get; } = DataModelConstants.GetQuoteField(331128, 1);

        /// <summary>
        /// 2分钟资产占比(源头)
        /// </summary>
        public static QuoteField RZCZB2 { get; } = DataModelConstants.GetQuoteField(331077, 1);

        /// <summary>
        /// 2分钟排名(源头)
        /// </summary>
        public static QuoteField RPM2 { get; } = DataModelConstants.GetQuoteField(331124, 1);

        /// <summary>
        /// 2分钟涨幅
        /// </summary>
        public static QuoteField RZF2 { get; } = DataModelConstants.GetQuoteField(331096, 1);

        /// <summary>
        /// 3分钟资产占比(源头)
        /// </summary>
        public static QuoteField RZCZB3 { get; } = DataModelConstants.GetQuoteField(331078, 1);

        /// <summary>
        /// 3分钟排名(源头)
        /// </summary>
        public static QuoteField RPM3 { get; } = DataModelConstants.GetQuoteField(331125, 1);

        /// <summary>
        /// 3分钟涨幅(源头)
        /// </summary>
        public static QuoteField RZF3 { get; } = DataModelConstants.GetQuoteField(331097, 1);

        /// <summary>
        /// 5分钟资产占比(源头)
        /// </summary>
        public static QuoteField RZCZB5 { get; } = DataModelConstants.GetQuoteField(331079, 1);

        /// <summary>
        /// 5分钟排名(源头)
        /// </summary>
        public static QuoteField RPM5 { get; } = DataModelConstants.GetQuoteField(331126, 1);

        /// <summary>
        /// 5分钟涨幅(源头)
        /// </summary>
        public static QuoteField RZF5 { get; } = DataModelConstants.GetQuoteField(331098, 1);

        /// <summary>
        /// 10分钟资产占比
        /// </summary>
        public static QuoteField RZCZB10 { get; } = DataModelConstants.GetQuoteField(331080, 1);

        /// <summary>
        /// 10分钟排名
        /// </summary>
        public static QuoteField RPM10 { get; } = DataModelConstants.GetQuoteField(331127, 1);

        /// <summary>
        /// 10分钟涨幅(源头)
        /// </summary>
        public static QuoteField RZF10 { get; } = DataModelConstants.GetQuoteField(625298, 1);
        #endregion

        /// <summary>
        /// TAS交易代码
        /// </summary>
        public static QuoteField TASCode { get; } = DataModelConstants.GetQuoteField(144, 1);

        /// <summary>
        /// TAS买方出价笔数
        /// </summary>
        public static QuoteField TASBuyCount { get; } = DataModelConstants.GetQuoteField(276, 1);

        /// <summary>
        /// TAS卖方出价笔数
        /// </summary>
        public static QuoteField TASSellCount { get; } = DataModelConstants.GetQuoteField(277, 1);

        /// <summary>
        /// 发行方式
        /// </summary>
        public static QuoteField IssuingBusiness { get; } = new QuoteField(8000101, "发行方式", FieldDataType.Integer, 1);
        /// <summary>
        /// 投票权差异
        /// </summary>
        public static QuoteField VoteRightDifference { get; } = new QuoteField(8000102, "投票权差异", FieldDataType.Integer, 1);

        /// <summary>
        /// 首日涨幅(源头)
        /// </summary>
        public static QuoteField FirstDayIncrease { get; } = DataModelConstants.GetQuoteField(674, 1);
        /// <summary>
        /// 实际涨幅(源头)
        /// </summary>
        public static QuoteField ActualIncrease { get; } = DataModelConstants.GetQuoteField(675, 1);


        //行情交易字段-全都用伪字段
        /// <summary>
        /// 行情交易杠杆
        /// </summary>
        public static QuoteField trade_lever { get; } = new QuoteField(777001, "杠杆", FieldDataType.Integer, 1);
        /// <summary>
        /// 行情交易权利金
        /// </summary>
        public static QuoteField trade_power { get; } = new QuoteField(777002, "权利金", FieldDataType.Integer, 1);
        /// <summary>
        /// 行情交易保证金
        /// </summary>
        public static QuoteField trade_margin { get; } = new QuoteField(777003, "保证金", FieldDataType.Integer, 1);
        /// <summary>
        /// 行情交易当前余额
        /// </summary>
        public static QuoteField TradeCurrentBalance { get; } = new QuoteField(777004, "交易当前权益", FieldDataType.Integer, 1);

        /// <summary>
        /// 行情交易收益金额
        /// </summary>
        public static QuoteField TradeProfitAmount { get; } = new QuoteField(777005, "交易收益金额", FieldDataType.Integer, 1);
        /// <summary>
        /// 行情交易收益百分比
        /// </summary>
        public static QuoteField TradeProfitRatio { get; } = new QuoteField(777006, "交易收益率", FieldDataType.Integer, 1);
        /// <summary>
        /// 今日期初权益
        /// </summary>
        public static QuoteField TradePreBalance { get; } = new QuoteField(777007, "交易期初权益", FieldDataType.Integer, 1);


        /// <summary>
        /// ETF净值
        /// </summary>
        public static QuoteField ETF_ZJZ { get; } = new QuoteField(900027, "", FieldDataType.Integer, 1);
    }
}
