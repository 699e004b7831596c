/*
 * Turns typed quote queries into version-2 request text. Each public method puts its arguments
 * into key/value pairs with StringJoiner.JoinPair or by plain concatenation, joins them with
 * StringJoiner.JoinParts, and wraps the result with ProtocolRequest.CreateV2. Keys and fixed parts
 * come from numbered StringDecoder getters, and a getter is reused wherever the same slot recurs.
 * Most earlier builders key the market with GetString80 and the code with GetString87, while the
 * later ones glue GetString138 and GetString149 in front instead. The five sorted-list builders
 * share the private Sorted helper. The class holds no fields, so every call builds a fresh request
 * from its arguments alone.
 */
using App.Interop;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols;

public static class ProtocolV2RequestBuilders
{
    public static ProtocolRequest Realtime(ProtocolFieldSource source, string market, IEnumerable<string> codes, IEnumerable<uint> fieldIds, bool includeYearPeriod)
    {
        // FieldCodeMap.FieldSourceCode gives the protocol number here. Trend uses
        // AlternateFieldSourceCode and Candle uses FieldSourceCodeWithClose, so the same source
        // can map to different numbers per request kind.
        var protocol = FieldCodeMap.FieldSourceCode(source);
        // Parts go in this order: protocol pair, market pair, codes grouped by
        // SecurityRefFormatter.JoinGroupedMarkets, then the field ids.
        var encoded = StringJoiner.JoinParts(StringJoiner.JoinPair(StringDecoder.GetString40(), protocol.ToString()), StringJoiner.JoinPair(StringDecoder.GetString80(), market), SecurityRefFormatter.JoinGroupedMarkets(codes), StringJoiner.JoinUints(fieldIds));
        // The GetString81 part is appended only when includeYearPeriod is set and the source is
        // Calculated. For any other source the flag has no effect.
        return ProtocolRequest.CreateV2(includeYearPeriod && source == ProtocolFieldSource.Calculated ? StringJoiner.JoinParts(encoded, StringDecoder.GetString81()) : encoded);
    }

    /// <summary>
    /// versionFlag is sent as its decimal text under GetString83, after the fixed GetString82 part
    /// and before the market pair.
    /// </summary>
    public static ProtocolRequest MarketIniFile(string market, int versionFlag) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString82(), StringJoiner.JoinPair(StringDecoder.GetString83(), versionFlag.ToString()), StringJoiner.JoinPair(StringDecoder.GetString80(), market)));

    public static ProtocolRequest TradeHistory(ProtocolSecurityRef security, int endTime, int count, IEnumerable<uint> fieldIds, string date, bool isDetail, string filter)
    {
        // When date or filter is null or empty, it becomes an empty string rather than a pair, so
        // both branches below still pass the same parts in the same order.
        var dateField = string.IsNullOrEmpty(date) ? string.Empty : StringJoiner.JoinPair(StringDecoder.GetString84(), date);
        var filterField = string.IsNullOrEmpty(filter) ? string.Empty : StringJoiner.JoinPair(StringDecoder.GetString85(), filter);
        // The two branches differ only by the GetString90 pair. That pair is sent only on the
        // detail branch, where isDetail.ToString() is always "True". A non-detail request leaves
        // the key out rather than sending "False".
        if (!isDetail)
        {
            // count is negated before sending, so a count of 50 goes out as "-50" under
            // GetString88. endTime follows under GetString89, and the optional date comes before
            // the field ids and the optional filter.
            return ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString86(), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code), StringJoiner.JoinPair(StringDecoder.GetString88(), (-count).ToString()), StringJoiner.JoinPair(StringDecoder.GetString89(), endTime.ToString()), dateField, StringJoiner.JoinUints(fieldIds), filterField));
        }

        return ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString86(), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code), StringJoiner.JoinPair(StringDecoder.GetString88(), (-count).ToString()), StringJoiner.JoinPair(StringDecoder.GetString89(), endTime.ToString()), dateField, StringJoiner.JoinPair(StringDecoder.GetString90(), isDetail.ToString()), StringJoiner.JoinUints(fieldIds), filterField));
    }

    public static ProtocolRequest TodayTimeInfo(ProtocolSecurityRef security) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString91(), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code)));

    /// <summary>
    /// date is sent as given, with no empty check, unlike TradeHistory, which drops an empty date.
    /// </summary>
    public static ProtocolRequest Trend(ProtocolFieldSource source, ProtocolSecurityRef security, string date, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringJoiner.JoinPair(StringDecoder.GetString40(), FieldCodeMap.AlternateFieldSourceCode(source).ToString()), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code), StringJoiner.JoinPair(StringDecoder.GetString84(), date), StringJoiner.JoinUints(fieldIds)));

    /// <summary>
    /// start and end reuse the GetString88 and GetString89 keys that TradeHistory uses for count
    /// and end time. Both pass through as strings with no checks.
    /// </summary>
    public static ProtocolRequest Auction(ProtocolSecurityRef security, string start, string end, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString92(), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code), StringJoiner.JoinPair(StringDecoder.GetString88(), start), StringJoiner.JoinPair(StringDecoder.GetString89(), end), StringJoiner.JoinUints(fieldIds)));

    public static ProtocolRequest MarketIndexAuction(ProtocolSecurityRef security, bool isClose)
    {
        // The derived code is the market, a separator picked by isClose, then the security code.
        // For market M and code C it is M + GetString93 + C when closing, otherwise M +
        // GetString62 + C.
        var code = security.Market + (isClose ? StringDecoder.GetString93() : StringDecoder.GetString62()) + security.Code;
        // security.Market[..3] needs a market of at least three characters, or the range throws
        // ArgumentOutOfRangeException. The field puts that prefix and the derived code between
        // fixed decoded parts.
        var field = $"{StringDecoder.GetString94()}{security.Market[..3]}{StringDecoder.GetString6()}{code}{StringDecoder.GetString95()}";
        return ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString96(), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString97(), field)));
    }

    public static ProtocolRequest Candle(ProtocolFieldSource source, ProtocolSecurityRef security, string start, string end, uint period, IEnumerable<uint> fieldIds, ProtocolAdjustment adjustment, bool adjustVolume, bool includeRights)
    {
        // This is a third source mapping, distinct from the ones Realtime and Trend use.
        var protocol = FieldCodeMap.FieldSourceCodeWithClose(source);
        // An undefined adjustment value, such as an integer cast to the enum, reaches the discard
        // arm and throws before any text is built. None shares GetString98 with the unadjusted
        // volume text.
        var priceAdjustment = adjustment switch
        {
            ProtocolAdjustment.None => StringDecoder.GetString98(),
            ProtocolAdjustment.Forward => StringDecoder.GetString99(),
            ProtocolAdjustment.Backward => StringDecoder.GetString100(),
            _ => throw new ArgumentOutOfRangeException(StringDecoder.GetString101()),
        };
        var sizeAdjustment = adjustVolume ? StringDecoder.GetString102() : StringDecoder.GetString98();
        // Wire order is source, market, code, start, end, field ids, then period. Adjustment
        // pairs, when present, always come last.
        var fields = new List<string>
        {
            StringJoiner.JoinPair(StringDecoder.GetString40(), protocol.ToString()),
            StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market),
            StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code),
            StringJoiner.JoinPair(StringDecoder.GetString88(), start),
            StringJoiner.JoinPair(StringDecoder.GetString89(), end),
            StringJoiner.JoinUints(fieldIds),
            StringJoiner.JoinPair(StringDecoder.GetString103(), period.ToString()),
        };

        // Adjustment pairs are sent only when includeRights is true, and each only when its chosen
        // text has characters. Without includeRights, adjustment and adjustVolume change nothing
        // in the request, although an undefined adjustment still throws above.
        if (includeRights)
        {
            if (priceAdjustment.Length > 0) fields.Add(StringJoiner.JoinPair(StringDecoder.GetString104(), priceAdjustment));
            if (sizeAdjustment.Length > 0) fields.Add(StringJoiner.JoinPair(StringDecoder.GetString105(), sizeAdjustment));
        }

        return ProtocolRequest.CreateV2(StringJoiner.JoinParts(fields.ToArray()));
    }

    /// <summary>
    /// This and every builder down to BlockId start with the GetString106 part, followed by a
    /// selector part that tells the queries apart.
    /// </summary>
    public static ProtocolRequest IndustryName(IEnumerable<ProtocolSecurityRef> securities) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString106(), StringDecoder.GetString107(), SecurityRefFormatter.JoinGroupedMarkets(securities)));

    /// <summary>
    /// These are the same parts as IndustryName plus a trailing GetString108, which is the only
    /// difference between the two.
    /// </summary>
    public static ProtocolRequest BelongIndustryName(IEnumerable<ProtocolSecurityRef> securities) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString106(), StringDecoder.GetString107(), SecurityRefFormatter.JoinGroupedMarkets(securities), StringDecoder.GetString108()));

    public static ProtocolRequest FutureLinkedSecurities(IEnumerable<ProtocolSecurityRef> securities) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString106(), StringDecoder.GetString109(), SecurityRefFormatter.JoinGroupedMarkets(securities)));

    public static ProtocolRequest FutureStockRelativeContent() =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString106(), StringDecoder.GetString110(), StringDecoder.GetString111()));

    public static ProtocolRequest SecurityBlockNames(ProtocolSecurityRef security) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString106(), StringDecoder.GetString112(), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code)));

    public static ProtocolRequest AhRelativeSecurity(ProtocolSecurityRef security) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString106(), StringDecoder.GetString113(), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code)));

    /// <summary>
    /// blockId is formatted with the GetString116 format string and glued directly onto
    /// GetString115, with no pair separator. SortedBlock formats its id the same way.
    /// </summary>
    public static ProtocolRequest BlockContent(uint blockId) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString106(), StringDecoder.GetString114(), StringDecoder.GetString115() + blockId.ToString(StringDecoder.GetString116())));

    public static ProtocolRequest BlockId(string blockName) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString106(), StringDecoder.GetString117(), StringJoiner.JoinPair(StringDecoder.GetString118(), blockName)));

    /// <summary>
    /// Codes are attached with AppendJoined under GetString72, not grouped by market as Realtime
    /// does.
    /// </summary>
    public static ProtocolRequest FuzzySecurity(IEnumerable<string> codes) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString119(), StringJoiner.AppendJoined(StringDecoder.GetString72(), codes)));

    public static ProtocolRequest QuerySecuritiesWithMarket(string pattern, string needMarket) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString120(), StringJoiner.JoinPair(StringDecoder.GetString121(), pattern), StringJoiner.JoinPair(StringDecoder.GetString122(), needMarket)));

    /// <summary>
    /// The markets are joined with GetString69 into a single value, so an empty sequence sends an
    /// empty market value. maxCount is sent unchanged, including zero or negatives.
    /// </summary>
    public static ProtocolRequest ShortTermEvents(IEnumerable<string> markets, int maxCount) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString123(), StringJoiner.JoinPair(StringDecoder.GetString80(), string.Join(StringDecoder.GetString69(), markets)), StringJoiner.JoinPair(StringDecoder.GetString124(), maxCount.ToString())));

    public static ProtocolRequest Level2Data(ProtocolLevel2Kind kind, ProtocolSecurityRef security, IEnumerable<uint> fieldIds, string start = "")
    {
        // Level2Code is called with false here; the subscription builders call it with true for
        // the same kinds.
        var protocol = FieldCodeMap.Level2Code(kind, false);
        var encoded = StringJoiner.JoinParts(StringJoiner.JoinPair(StringDecoder.GetString40(), protocol.ToString()), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code), StringJoiner.JoinUints(fieldIds));
        // start defaults to empty and is appended under GetString88 only when non-empty, after the
        // field ids.
        return ProtocolRequest.CreateV2(string.IsNullOrEmpty(start) ? encoded : StringJoiner.JoinParts(encoded, StringJoiner.JoinPair(StringDecoder.GetString88(), start)));
    }

    public static ProtocolRequest Level2Order(ProtocolSecurityRef security, IEnumerable<uint> fieldIds, bool isCheckNew)
    {
        // When isCheckNew is false, an empty string is still passed as the last part to JoinParts.
        var checkNew = isCheckNew ? StringDecoder.GetString125() : string.Empty;
        return ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString126(), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code), StringJoiner.JoinUints(fieldIds), checkNew));
    }

    public static ProtocolRequest PriceVolumeDistribution(ProtocolSecurityRef security, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString127(), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code), StringJoiner.JoinUints(fieldIds)));

    /// <summary>
    /// Wire order differs from parameter order: the field ids come right after the code, then the
    /// pairs go begin, count, sort id, sort order, valid begin, valid end.
    /// </summary>
    public static ProtocolRequest Contribution(ProtocolSecurityRef security, int sortId, string sortOrder, int sortBegin, int sortCount, long validBegin, long validEnd, IEnumerable<uint> fieldIds) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString128(), StringJoiner.JoinPair(StringDecoder.GetString80(), security.Market), StringJoiner.JoinPair(StringDecoder.GetString87(), security.Code), StringJoiner.JoinUints(fieldIds), StringJoiner.JoinPair(StringDecoder.GetString129(), sortBegin.ToString()), StringJoiner.JoinPair(StringDecoder.GetString130(), sortCount.ToString()), StringJoiner.JoinPair(StringDecoder.GetString131(), sortId.ToString()), StringJoiner.JoinPair(StringDecoder.GetString132(), sortOrder), StringJoiner.JoinPair(StringDecoder.GetString133(), validBegin.ToString()), StringJoiner.JoinPair(StringDecoder.GetString134(), validEnd.ToString())));

    public static ProtocolRequest SortedSecurities(IEnumerable<ProtocolSecurityRef> securities, int begin, int count, uint sortField, bool descending, bool yearPeriod)
    {
        // Groups by market in first-seen order, as GroupBy keeps it. Refs (A,x), (A,y), (B,z) give
        // A + GetString191 + "x" + GetString69 + "y" + GetString192, then GetString73, then the
        // same shape for B with z alone.
        var grouped = string.Join(StringDecoder.GetString73(), securities.GroupBy(s => s.Market)
            .Select(group => group.Key + StringDecoder.GetString191() + string.Join(StringDecoder.GetString69(), group.Select(s => s.Code)) + StringDecoder.GetString192()));
        // GetString135 is the same prefix that SortedMarkets puts in front of its market list.
        return Sorted(StringDecoder.GetString135() + grouped, begin, count, sortField, descending, yearPeriod);
    }

    /// <summary>
    /// sortLevel 7 is passed explicitly even though it equals the default; only SortedMarket sends
    /// 6.
    /// </summary>
    public static ProtocolRequest SortedBlock(int blockId, int begin, int count, uint sortField, bool descending, bool yearPeriod) =>
        Sorted(StringDecoder.GetString136() + blockId.ToString(StringDecoder.GetString116()) + StringDecoder.GetString137(), begin, count, sortField, descending, yearPeriod, 7);

    public static ProtocolRequest SortedMarket(string market, int begin, int count, uint sortField, bool descending, bool yearPeriod) =>
        Sorted(StringDecoder.GetString138() + market, begin, count, sortField, descending, yearPeriod, 6);

    /// <summary>
    /// Each market is followed by GetString347, so the list also ends with it. Markets A and B give
    /// A + s + B + s, where s is that suffix, and an empty list leaves only the prefix.
    /// </summary>
    public static ProtocolRequest SortedMarkets(IEnumerable<string> markets, int begin, int count, uint sortField, bool descending, bool yearPeriod) =>
        Sorted(StringDecoder.GetString135() + string.Concat(markets.Select(market => market + StringDecoder.GetString347())), begin, count, sortField, descending, yearPeriod);

    public static ProtocolRequest RelatedSecurities(string fullCode, int begin, int count, uint sortField, bool descending, bool yearPeriod) =>
        Sorted(StringDecoder.GetString139() + fullCode, begin, count, sortField, descending, yearPeriod);

    /// <summary>
    /// Shared tail for the sorted builders. Each value is glued after its fixed key, in the order
    /// level, selection, begin, count, sort field, direction. descending picks GetString146;
    /// otherwise GetString145 is used.
    /// </summary>
    private static ProtocolRequest Sorted(string securities, int begin, int count, uint sortField, bool descending, bool yearPeriod, int sortLevel = 7)
    {
        var encoded = StringJoiner.JoinParts(StringDecoder.GetString140() + sortLevel, securities, StringDecoder.GetString141() + begin, StringDecoder.GetString142() + count, StringDecoder.GetString143() + sortField, StringDecoder.GetString144() + (descending ? StringDecoder.GetString146() : StringDecoder.GetString145()));
        // The year-period part is the same GetString81 that Realtime appends, but here it depends
        // on the flag alone, with no source check.
        return ProtocolRequest.CreateV2(yearPeriod ? StringJoiner.JoinParts(encoded, StringDecoder.GetString81()) : encoded);
    }

    /// <summary>
    /// Unlike QuerySecuritiesWithMarket, pattern is glued onto GetString147 instead of being
    /// paired, and no market filter is sent.
    /// </summary>
    public static ProtocolRequest QuerySecurities(string pattern) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString120(), StringDecoder.GetString147() + pattern));

    /// <summary>
    /// Market and code are prefixed by concatenation with GetString138 and GetString149, the style
    /// used by every builder from here down that carries a security.
    /// </summary>
    public static ProtocolRequest BidAsk500Rank(ProtocolSecurityRef security) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString148(), StringDecoder.GetString138() + security.Market, StringDecoder.GetString149() + security.Code));

    /// <summary>
    /// start and end are long values appended after GetString151 and GetString152, with the field
    /// ids last.
    /// </summary>
    public static ProtocolRequest TransactionDetail(ProtocolSecurityRef security, IEnumerable<uint> fields, long start, long end) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString150(), StringDecoder.GetString138() + security.Market, StringDecoder.GetString149() + security.Code, StringDecoder.GetString151() + start, StringDecoder.GetString152() + end, StringJoiner.JoinUints(fields)));

    /// <summary>
    /// isBase64 only switches the prefix placed in front of path: GetString155 when set, otherwise
    /// GetString154.
    /// </summary>
    public static ProtocolRequest InfoServerFile(string path, bool isBase64) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString153(), (isBase64 ? StringDecoder.GetString155() : StringDecoder.GetString154()) + path));

    /// <summary>
    /// This overload addresses a file by numeric id and uses its own GetString156 and GetString157
    /// parts in place of GetString153.
    /// </summary>
    public static ProtocolRequest InfoServerFile(uint fileId) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString156(), StringDecoder.GetString157(), StringDecoder.GetString158() + fileId));

    public static ProtocolRequest StockLink() => ProtocolRequest.CreateV2(StringDecoder.GetString159());

    public static ProtocolRequest MarketCheck(string market, string timeIndex) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString160(), StringDecoder.GetString138() + market, StringDecoder.GetString161() + timeIndex));

    /// <summary>
    /// Here the field ids come before start and end, the reverse of TransactionDetail.
    /// </summary>
    public static ProtocolRequest UsaExtendedHours(ProtocolSecurityRef security, IEnumerable<uint> fields, string start, string end) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString162(), StringDecoder.GetString138() + security.Market, StringDecoder.GetString149() + security.Code, StringJoiner.JoinUints(fields), StringDecoder.GetString151() + start, StringDecoder.GetString152() + end));

    /// <summary>
    /// This differs from InfoMinesHistory by an added selector part and caller-given day bounds in
    /// place of that builder's two fixed trailing parts.
    /// </summary>
    public static ProtocolRequest InfoMinesHistoryDetail(ProtocolSecurityRef security, string startDay, string endDay) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString163(), StringDecoder.GetString164(), StringDecoder.GetString138() + security.Market, StringDecoder.GetString149() + security.Code, StringDecoder.GetString151() + startDay, StringDecoder.GetString152() + endDay));

    public static ProtocolRequest InfoMinesHistory(ProtocolSecurityRef security) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString165(), StringDecoder.GetString138() + security.Market, StringDecoder.GetString149() + security.Code, StringDecoder.GetString166(), StringDecoder.GetString167()));

    /// <summary>
    /// start is a double inserted by interpolation after GetString151, and a fixed GetString170
    /// part closes the request.
    /// </summary>
    public static ProtocolRequest InfoMinesDetails(ProtocolSecurityRef security, double start) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString168(), StringDecoder.GetString169(), StringDecoder.GetString138() + security.Market, StringDecoder.GetString149() + security.Code, $"{StringDecoder.GetString151()}{start}", StringDecoder.GetString170()));

    public static ProtocolRequest InfoMines(ProtocolSecurityRef security) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString171(), StringDecoder.GetString138() + security.Market, StringDecoder.GetString149() + security.Code));

    /// <summary>
    /// textId, lastTime and summary are each appended after their own key, so an empty textId still
    /// sends the bare GetString173 key.
    /// </summary>
    public static ProtocolRequest SecurityInfoList(ProtocolSecurityRef security, string textId, long lastTime, int summary) =>
        ProtocolRequest.CreateV2(StringJoiner.JoinParts(StringDecoder.GetString172(), StringDecoder.GetString138() + security.Market, StringDecoder.GetString149() + security.Code, StringDecoder.GetString173() + textId, StringDecoder.GetString174() + lastTime, StringDecoder.GetString175() + summary));

    public static ProtocolRequest InfoTree() => ProtocolRequest.CreateV2(StringDecoder.GetString176());

    public static ProtocolRequest OptionArguments(string market, IEnumerable<string> codes, IEnumerable<uint> fields, bool isOption)
    {
        // The fields are materialised once because the option branch reads them a second time, so
        // a lazy sequence is enumerated only once.
        var fieldsArray = fields.ToArray();
        var request = StringJoiner.JoinParts(StringDecoder.GetString177(), StringDecoder.GetString138() + market, SecurityRefFormatter.JoinGroupedMarkets(codes), StringJoiner.JoinUints(fieldsArray));
        if (isOption)
        {
            // Option requests repeat the field list under GetString178 with id 5 removed, then
            // close with GetString179. For fields 1, 5, 7 the repeated list holds 1 and 7, and
            // every occurrence of 5 is dropped.
            request = StringJoiner.JoinParts(request, StringJoiner.AppendJoined(StringDecoder.GetString178(), fieldsArray.Where(field => field != 5).Select(field => field.ToString())), StringDecoder.GetString179());
        }

        return ProtocolRequest.CreateV2(request);
    }
}
