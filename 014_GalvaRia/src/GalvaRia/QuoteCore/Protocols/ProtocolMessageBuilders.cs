/*
 * Builds the text payloads for quote requests, subscriptions and push messages. Every builder
 * produces key=value pairs through ProtocolKeyValue: V2 payloads join them with '&', V3 payloads
 * with newlines, and values are inserted as given. V2 payloads carry an id pair, fixed in some
 * builders and supplied by the caller in others, while V3 payloads begin with a method pair. Code
 * lists are either a plain comma list or grouped by market through ProtocolCodeList, and most
 * subscription builders funnel through one shared helper that emits id, market, codelist and
 * datatype in that order.
 */
namespace GalvaRia.QuoteCore.Protocols;

internal static class ProtocolCodeList
{
	public static string Plain(IEnumerable<string> codes)
	{
		// Produces, for example, "codelist=a,b,c"; an empty sequence gives "codelist=" with
		// nothing after it.
		return ProtocolKeyValue.PairList("codelist", codes);
	}

	public static string GroupedByMarket(IEnumerable<ProtocolSecurityRef> securities)
	{
		// GroupBy keeps markets in order of first appearance and codes in input order within each
		// group: (A,1),(B,2),(A,3) gives "codelist=A(1,3);B(2)".
		string groupedCodes = string.Join(";",
			securities.GroupBy(security => security.Market)
				.Select(group => group.Key + "(" + string.Join(",", group.Select(security => security.Code)) + ")"));
		return ProtocolKeyValue.Pair("codelist", groupedCodes);
	}
}

/// <summary>
/// Helpers for protocol payloads that preserve the legacy string-concatenation format.
/// </summary>
public static class ProtocolKeyValue
{
	/// <summary>
	/// No escaping is done, so a key or value containing '&amp;', '=' or a newline carries those
	/// characters straight into the joined payload.
	/// </summary>
	public static string Pair(string key, string value)
	{
		return key + "=" + value;
	}

	public static string PairList(string key, IEnumerable<string> values)
	{
		return key + "=" + string.Join(",", values);
	}

	/// <summary>
	/// Empty strings still get a separator: JoinV2("a=1", "", "b=2") gives "a=1&amp;&amp;b=2",
	/// which is what an optional part left empty produces in the builders below.
	/// </summary>
	public static string JoinV2(params string[] pairs)
	{
		return string.Join("&", pairs);
	}

	public static string JoinV3(params string[] pairs)
	{
		// V3 payloads hold one pair per line, separated by a bare \n with no carriage return.
		return string.Join("\n", pairs);
	}

	/// <summary>
	/// Ids are written in decimal, so [5, 12] gives "datatype=5,12".
	/// </summary>
	public static string DataType(IEnumerable<uint> fieldIds)
	{
		return PairList("datatype", fieldIds.Select(id => id.ToString()));
	}
}

/// <summary>
/// V2 push payload builders.
/// </summary>
public static class ProtocolV2PushBuilders
{
	public static string Cbas(string base64Payload) => BuildBasedPayload(1507, base64Payload);

	public static string CbasC13(string base64Payload) => BuildBasedPayload(1509, base64Payload);

	public static string HardwareCbas(string base64Payload) => BuildBasedPayload(1508, base64Payload);

	public static string C8Cbas(string base64Payload) => BuildBasedPayload(1504, base64Payload);

	/// <summary>
	/// All four push payloads share the same three pairs in the same order and differ only in the
	/// id; the base64 text is inserted unchanged.
	/// </summary>
	private static string BuildBasedPayload(int requestId, string base64Payload)
	{
		return ProtocolKeyValue.JoinV2(
			ProtocolKeyValue.Pair("id", requestId.ToString()),
			"UaFlag=BASED",
			ProtocolKeyValue.Pair("data", base64Payload));
	}
}

/// <summary>
/// V2 request payload builders.
/// </summary>
public static class ProtocolV2RequestBuilders
{
	public static string Realtime(int requestId, string market, IEnumerable<string> codes, IEnumerable<string> fieldIds, bool includeYearPeriod)
	{
		// Unlike the other builders, this one takes field ids as strings and lists them with
		// PairList instead of DataType.
		string request = ProtocolKeyValue.JoinV2(
			ProtocolKeyValue.Pair("id", requestId.ToString()),
			ProtocolKeyValue.Pair("market", market),
			ProtocolCodeList.Plain(codes),
			ProtocolKeyValue.PairList("datatype", fieldIds));

		// When includeYearPeriod is set, the extra pair goes last, after datatype.
		return includeYearPeriod
			? ProtocolKeyValue.JoinV2(request, "FuncPeriod=28673")
			: request;
	}

	public static string MarketIniFile(string market, int versionFlag)
	{
		return ProtocolKeyValue.JoinV2(
			"id=240",
			ProtocolKeyValue.Pair("timemaa", versionFlag.ToString()),
			ProtocolKeyValue.Pair("market", market));
	}

	public static string TradeHistory(ProtocolSecurityRef security, int endTime, int count, IEnumerable<uint> fieldIds, string date, bool isDetail, string filter)
	{
		// An absent date or filter leaves an empty part, so the joined string gets a doubled or
		// trailing '&' where that pair would be.
		string dateText = string.IsNullOrEmpty(date) ? string.Empty : ProtocolKeyValue.Pair("date", date);
		string filterText = string.IsNullOrEmpty(filter) ? string.Empty : ProtocolKeyValue.Pair("tracefilter", filter);
		if(!isDetail)
		{
			// start is the negated count, so count 50 gives "start=-50", with end set to endTime.
			return ProtocolKeyValue.JoinV2(
				"id=205",
				ProtocolKeyValue.Pair("market", security.Market),
				ProtocolKeyValue.Pair("code", security.Code),
				ProtocolKeyValue.Pair("start", (-count).ToString()),
				ProtocolKeyValue.Pair("end", endTime.ToString()),
				dateText,
				ProtocolKeyValue.DataType(fieldIds),
				filterText);
		}

		// This branch is reached only when isDetail is true, so it always sends "tracedetail=True"
		// (bool.ToString capitalises), placed between date and datatype.
		return ProtocolKeyValue.JoinV2(
			"id=205",
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code),
			ProtocolKeyValue.Pair("start", (-count).ToString()),
			ProtocolKeyValue.Pair("end", endTime.ToString()),
			dateText,
			ProtocolKeyValue.Pair("tracedetail", isDetail.ToString()),
			ProtocolKeyValue.DataType(fieldIds),
			filterText);
	}

	public static string TodayTimeInfo(ProtocolSecurityRef security)
	{
		return ProtocolKeyValue.JoinV2(
			"id=209",
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code));
	}

	public static string Trend(int requestId, ProtocolSecurityRef security, string date, IEnumerable<uint> fieldIds)
	{
		return ProtocolKeyValue.JoinV2(
			ProtocolKeyValue.Pair("id", requestId.ToString()),
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code),
			ProtocolKeyValue.Pair("date", date),
			ProtocolKeyValue.DataType(fieldIds));
	}

	public static string Auction(ProtocolSecurityRef security, string start, string end, IEnumerable<uint> fieldIds)
	{
		return ProtocolKeyValue.JoinV2(
			"id=204",
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code),
			ProtocolKeyValue.Pair("start", start),
			ProtocolKeyValue.Pair("end", end),
			ProtocolKeyValue.DataType(fieldIds));
	}

	public static string MarketIndexAuction(string market, string url)
	{
		return ProtocolKeyValue.JoinV2(
			"id=242",
			ProtocolKeyValue.Pair("market", market),
			ProtocolKeyValue.Pair("url", url));
	}

	public static string Candle(int requestId, ProtocolSecurityRef security, string start, string end, uint period, IEnumerable<uint> fieldIds, string right, string rightOption, bool includeRights)
	{
		List<string> parts = new()
		{
			ProtocolKeyValue.Pair("id", requestId.ToString()),
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code),
			ProtocolKeyValue.Pair("start", start),
			ProtocolKeyValue.Pair("end", end),
			ProtocolKeyValue.DataType(fieldIds),
			ProtocolKeyValue.Pair("period", period.ToString()),
		};

		// fuquan and fuquanopt are appended after period only when includeRights is set and the
		// matching string is non-empty; with includeRights set, a null right or rightOption throws
		// here.
		if(includeRights)
		{
			if(right.Length > 0)
			{
				parts.Add(ProtocolKeyValue.Pair("fuquan", right));
			}

			if(rightOption.Length > 0)
			{
				parts.Add(ProtocolKeyValue.Pair("fuquanopt", rightOption));
			}
		}

		return ProtocolKeyValue.JoinV2(parts.ToArray());
	}

	public static string IndustryName(IEnumerable<ProtocolSecurityRef> securities)
	{
		return ProtocolKeyValue.JoinV2(
			"id=102",
			"funcid=14",
			ProtocolCodeList.GroupedByMarket(securities));
	}

	public static string BelongIndustryName(IEnumerable<ProtocolSecurityRef> securities)
	{
		// This differs from IndustryName only by the trailing induestry pair.
		return ProtocolKeyValue.JoinV2(
			"id=102",
			"funcid=14",
			ProtocolCodeList.GroupedByMarket(securities),
			"induestry=name");
	}

	public static string FutureLinkedSecurities(IEnumerable<ProtocolSecurityRef> securities)
	{
		return ProtocolKeyValue.JoinV2(
			"id=102",
			"funcid=15",
			ProtocolCodeList.GroupedByMarket(securities));
	}

	public static string FutureStockRelativeContent()
	{
		return ProtocolKeyValue.JoinV2(
			"id=102",
			"funcid=16",
			"blockname=CHINAFUTURELINK");
	}

	public static string SecurityBlockNames(ProtocolSecurityRef security)
	{
		return ProtocolKeyValue.JoinV2(
			"id=102",
			"funcid=18",
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code));
	}

	public static string AhRelativeSecurity(ProtocolSecurityRef security)
	{
		return ProtocolKeyValue.JoinV2(
			"id=102",
			"funcid=5",
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code));
	}

	public static string BlockContent(uint blockId)
	{
		// blockId is written as uppercase hex without padding, so 255 gives "blockid=0xFF".
		return ProtocolKeyValue.JoinV2(
			"id=102",
			"funcid=12",
			"blockid=0x" + blockId.ToString("X"));
	}

	public static string BlockId(string blockName)
	{
		return ProtocolKeyValue.JoinV2(
			"id=102",
			"funcid=4",
			ProtocolKeyValue.Pair("blockname", blockName));
	}

	public static string FuzzySecurity(IEnumerable<string> codes)
	{
		return ProtocolKeyValue.JoinV2(
			"id=9",
			ProtocolKeyValue.PairList("codelist", codes));
	}

	public static string QuerySecuritiesWithMarket(string pattern, string needMarket)
	{
		return ProtocolKeyValue.JoinV2(
			"id=8",
			ProtocolKeyValue.Pair("pattern", pattern),
			ProtocolKeyValue.Pair("needmarket", needMarket));
	}

	public static string ShortTermEvents(string market, int maxCount)
	{
		return ProtocolKeyValue.JoinV2(
			"id=1701",
			ProtocolKeyValue.Pair("market", market),
			ProtocolKeyValue.Pair("maxcount", maxCount.ToString()));
	}

	public static string Level2Data(int requestId, ProtocolSecurityRef security, IEnumerable<uint> fieldIds, string start = "")
	{
		string request = ProtocolKeyValue.JoinV2(
			ProtocolKeyValue.Pair("id", requestId.ToString()),
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code),
			ProtocolKeyValue.DataType(fieldIds));

		// start is appended as a final pair only when it is non-empty; otherwise the request ends
		// at datatype.
		return string.IsNullOrEmpty(start)
			? request
			: ProtocolKeyValue.JoinV2(request, ProtocolKeyValue.Pair("start", start));
	}

	public static string Level2Order(ProtocolSecurityRef security, IEnumerable<uint> fieldIds, bool isCheckNew)
	{
		// The check-new text holds two pairs joined by its own '&'; when isCheckNew is false, the
		// empty part leaves a trailing '&'.
		string startEnd = isCheckNew ? "end=0&start=-10000" : string.Empty;
		return ProtocolKeyValue.JoinV2(
			"id=225",
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code),
			ProtocolKeyValue.DataType(fieldIds),
			startEnd);
	}

	public static string PriceVolumeDistribution(ProtocolSecurityRef security, IEnumerable<uint> fieldIds)
	{
		return ProtocolKeyValue.JoinV2(
			"id=10",
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code),
			ProtocolKeyValue.DataType(fieldIds));
	}

	public static string Contribution(ProtocolSecurityRef security, int sortId, string sortOrder, int sortBegin, int sortCount, long validBegin, long validEnd, IEnumerable<uint> fieldIds)
	{
		// Key casing varies (SortBegin, Sortorder, ValidBegin), and the keys are sent exactly as
		// written.
		return ProtocolKeyValue.JoinV2(
			"id=21",
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("code", security.Code),
			ProtocolKeyValue.DataType(fieldIds),
			ProtocolKeyValue.Pair("SortBegin", sortBegin.ToString()),
			ProtocolKeyValue.Pair("SortCount", sortCount.ToString()),
			ProtocolKeyValue.Pair("SortId", sortId.ToString()),
			ProtocolKeyValue.Pair("Sortorder", sortOrder),
			ProtocolKeyValue.Pair("ValidBegin", validBegin.ToString()),
			ProtocolKeyValue.Pair("ValidEnd", validEnd.ToString()));
	}
}

/// <summary>
/// V2 subscription payload builders.
/// </summary>
public static class ProtocolV2SubscriptionBuilders
{
	public static string TradeHistory(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) => BuildSingleSecurityFieldSubscription(10121, security, fieldIds);

	public static string Trend(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) => BuildSingleSecurityFieldSubscription(10101, security, fieldIds);

	public static string Bid(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) => BuildSingleSecurityFieldSubscription(10122, security, fieldIds);

	public static string Realtime(string market, IEnumerable<string> codes, IEnumerable<uint> fieldIds) => BuildMultiCodeFieldSubscription(10001, market, codes, fieldIds);

	public static string CapitalFlow(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) => BuildSingleSecurityFieldSubscription(10200, security, fieldIds);

	public static string Level2Rank(int requestId, ProtocolSecurityRef security)
	{
		// Unlike the other subscriptions, this one puts the single code directly under codelist
		// and sends no datatype.
		return ProtocolKeyValue.JoinV2(
			ProtocolKeyValue.Pair("id", requestId.ToString()),
			ProtocolKeyValue.Pair("market", security.Market),
			ProtocolKeyValue.Pair("codelist", security.Code));
	}

	public static string TasTradeHistory(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) => BuildSingleSecurityFieldSubscription(10125, security, fieldIds);

	public static string TraderDetail(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) => BuildSingleSecurityFieldSubscription(10201, security, fieldIds);

	public static string BidAsk500Rank(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) => BuildSingleSecurityFieldSubscription(10207, security, fieldIds);

	public static string ShortTermEvents(string market)
	{
		return ProtocolKeyValue.JoinV2(
			"id=1700",
			ProtocolKeyValue.Pair("market", market));
	}

	public static string Level2Order(int subscribeId, ProtocolSecurityRef security, IEnumerable<uint> fieldIds)
	{
		// This has the same shape as the other single-security subscriptions, but the id comes
		// from the caller instead of a fixed value.
		return BuildSingleSecurityFieldSubscription(subscribeId, security, fieldIds);
	}

	private static string BuildSingleSecurityFieldSubscription(int requestId, ProtocolSecurityRef security, IEnumerable<uint> fieldIds)
	{
		// Wrapping the one code in a collection gives single-security subscriptions the same
		// "codelist=code" form as the multi-code one.
		return BuildMultiCodeFieldSubscription(requestId, security.Market, [security.Code], fieldIds);
	}

	private static string BuildMultiCodeFieldSubscription(int requestId, string market, IEnumerable<string> codes, IEnumerable<uint> fieldIds)
	{
		// The pair order is fixed: id, market, codelist, datatype.
		return ProtocolKeyValue.JoinV2(
			ProtocolKeyValue.Pair("id", requestId.ToString()),
			ProtocolKeyValue.Pair("market", market),
			ProtocolCodeList.Plain(codes),
			ProtocolKeyValue.DataType(fieldIds));
	}
}

/// <summary>
/// V3 request payload builders.
/// </summary>
public static class ProtocolV3RequestBuilders
{
	public static string SuperCash(string oldMarketId, string codes, int lowerLimit)
	{
		// codes is placed raw inside the market's parentheses, so market X with codes "1,2" gives
		// "codelist=X(1,2)".
		return ProtocolKeyValue.JoinV3(
			"method=qufundcalc",
			ProtocolKeyValue.Pair("market", oldMarketId),
			ProtocolKeyValue.Pair("codelist", oldMarketId + "(" + codes + ")"),
			"period=7169",
			ProtocolKeyValue.Pair("money", lowerLimit.ToString()),
			"rettype=hqfile");
	}

	public static string OrderDetail(string oldMarketId, string code, long orderSequence)
	{
		return ProtocolKeyValue.JoinV3(
			"method=orderkeeper",
			ProtocolKeyValue.Pair("market", oldMarketId),
			ProtocolKeyValue.Pair("code", code),
			ProtocolKeyValue.Pair("orderseq", orderSequence.ToString()),
			"subtype=1");
	}

	public static string FuturesWatchAssist(string market, string startTime, string endTime)
	{
		string request = ProtocolKeyValue.JoinV3(
			"method=qurealorder",
			"reqtype=4",
			ProtocolKeyValue.Pair("market", market),
			"maxcount=200");
		// The time bounds are appended after the fixed pairs, and only when supplied.
		return AppendTimeRange(request, startTime, endTime);
	}


	public static string OptionWatchAssist(string market, string codeListMarket, string startTime, string endTime, int maxCount)
	{
		const string dataType = "datatype=723903{19[10~-]},723904{19[-~-10]},723901{19[50~-]|17[5~-]},723902{19[50~-]|17[5~-]}";
		// A maxCount of zero or less falls back to "200", the value FuturesWatchAssist always
		// sends; codelist carries the market followed by empty parentheses.
		string request = ProtocolKeyValue.JoinV3(
			"method=qurealorder",
			"reqtype=4",
			ProtocolKeyValue.Pair("market", market),
			ProtocolKeyValue.Pair("maxcount", maxCount > 0 ? maxCount.ToString() : "200"),
			dataType,
			ProtocolKeyValue.Pair("codelist", codeListMarket + "()"));
		return AppendTimeRange(request, startTime, endTime);
	}

	private static string AppendTimeRange(string request, string startTime, string endTime)
	{
		// Each bound is added on its own line independently, starttime before endtime; with both
		// empty, the request is returned unchanged.
		if(!string.IsNullOrEmpty(startTime))
		{
			request = ProtocolKeyValue.JoinV3(request, ProtocolKeyValue.Pair("starttime", startTime));
		}

		if(!string.IsNullOrEmpty(endTime))
		{
			request = ProtocolKeyValue.JoinV3(request, ProtocolKeyValue.Pair("endtime", endTime));
		}

		return request;
	}
}
