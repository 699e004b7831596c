/*
 * Turns the JSON text returned by the Lua layer into one settlement day. Parse walks an array of
 * segment objects: it takes account name, date and the mark-to-market flag from the header
 * segment, and sends every other known segment through ConvertRows. ConvertRows maps each row's
 * columns to the capital codes declared by SettlementDescriptor attributes on the model type
 * chosen by ResolveModel, after ApplyCounterRules adjusts counter-specific values. Date and
 * currency are passed through by ref and written into all rows once the whole array is read, so a
 * header or currency column that comes after the data rows still reaches every row.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Business.AccountAnalysis;

/// <summary>解析 Lua 层返回的纯数据结构，组织为结算单 JSON 数组。</summary>
internal static partial class SettlementPayloadParser
{
    /// <summary>
    /// Segment names are matched exactly in ResolveModel, while the header segment is recognised by
    /// a substring check in Parse.
    /// </summary>
    private const string AssetSegment = "资金状况";
    private const string BankSegment = "出入金明细";
    private const string CloseSegment = "平仓明细";
    private const string TradeSegment = "成交记录";
    private const string PositionSegment = "持仓明细";

    /// <summary>
    /// Returns null when the payload is not a JSON array or no header gave a non-blank date;
    /// otherwise all five section keys are present, possibly with empty arrays.
    /// </summary>
    internal static ParsedSettlementDay? Parse(string luaResult, CounterType counterType)
    {
        var rawDays = JsonHelper.ParseArray(luaResult);
        if (rawDays == null)
            return null;

        var settlementDate = string.Empty;
        var accountName = string.Empty;
        // Defaults: currency stays "人民币" unless some "币种" column has a non-blank value, and
        // markToMarket stays "1" when no header segment appears.
        var currency = "人民币";
        var markToMarket = "1";
        // These five keys are the only section names ResolveModel returns, so the indexer below
        // always finds its key.
        var sections = new Dictionary<string, JsonArray>(StringComparer.Ordinal)
        {
            ["zjmx"] = [],
            ["yhzh_info"] = [],
            ["yhcs_info"] = [],
            ["yhpc_info"] = [],
            ["cjjl"] = []
        };

        foreach (var item in rawDays)
        {
            if (item is not JsonObject day)
                continue;

            var name = day["segment"]?.ToString() ?? string.Empty;
            if (name.Contains("交易结算单", StringComparison.Ordinal)) {
                ReadAccount(day, ref accountName, ref settlementDate);
                // A header name containing "逐笔" gives "0" and any other header gives "1"; with
                // several headers the last one wins.
                markToMarket = name.Contains("逐笔", StringComparison.Ordinal) ? "0" : "1";
                continue;
            }

            // An unknown segment name gives a null section, and a known segment under an unmapped
            // counter type gives a null model; either way the segment is dropped.
            var (modelType, sectionName) = ResolveModel(counterType, name);
            if (modelType == null || sectionName == null)
                continue;

            // settlementDate is whatever the headers have supplied so far, and may still be empty
            // if the header comes later; the pass below corrects the date keys.
            foreach (var row in ConvertRows(day, modelType, counterType, settlementDate, ref currency))
                sections[sectionName].Add(row);
        }

        if (string.IsNullOrWhiteSpace(settlementDate))
            return null;

        // Only now are the final date and currency known, so they are written over every row,
        // including rows converted before the header or before the last "币种" column.
        foreach (var section in sections.Values) {
            foreach (var row in section) {
                if (row is not JsonObject jsonObject)
                    continue;

                // Only the first key present among 1001, 1301 and 1401, in that order, is
                // replaced; a row holding two of them keeps the other value.
                if (jsonObject.ContainsKey("1001") || jsonObject.ContainsKey("1301") || jsonObject.ContainsKey("1401")) {
                    var dateField = jsonObject.ContainsKey("1001") ? "1001"
                        : jsonObject.ContainsKey("1301") ? "1301" : "1401";
                    jsonObject[dateField] = settlementDate;
                }
                // Every 1206 field takes the last non-blank currency seen in the payload, so a day
                // with mixed currencies reports a single one.
                if (jsonObject.ContainsKey("1206"))
                    jsonObject["1206"] = currency;
            }
        }

        return new ParsedSettlementDay(settlementDate, accountName, currency, markToMarket, sections);
    }

    private static IReadOnlyList<JsonObject> ConvertRows(
        JsonObject segment,
        Type modelType,
        CounterType counterType,
        string settlementDate,
        ref string currency)
    {
        // "val" comes in two shapes: an array of arrays, e.g. [[a,b],[c,d]] giving two rows, or a
        // flat array such as [a,b] giving one row. The first element alone decides the shape; in
        // the nested case non-array elements are dropped, and an empty or missing "val" gives no
        // rows.
        var attrs = segment["attr"] as JsonArray ?? [];
        var rawValues = segment["val"];
        IEnumerable<JsonArray> rows = rawValues is JsonArray { Count: > 0 } firstGroup && firstGroup.FirstOrDefault() is JsonArray
            ? firstGroup.OfType<JsonArray>()
            : rawValues as JsonArray is { Count: > 0 } rawRows
                ? [rawRows]
                : [];

        var fields = modelType.GetFields(BindingFlags.Public | BindingFlags.Instance);
        var output = new List<JsonObject>();

        foreach (var row in rows) {
            var valueMap = new Dictionary<string, string>(StringComparer.Ordinal);
            // Values pair with header names by position, up to the shorter array; extras on either
            // side are ignored. Names are normalised first, and when two normalise to the same key
            // the later column wins.
            for (var index = 0; index < attrs.Count && index < row.Count; index++) {
                var key = NormalizeAttribute(attrs[index]?.ToString() ?? string.Empty);
                var value = row[index]?.ToString() ?? string.Empty;
                valueMap[key] = value;
                // currency is updated in place for the caller, so the last non-blank "币种" in the
                // whole payload is what Parse ends with.
                if (key == "币种" && !string.IsNullOrWhiteSpace(value))
                    currency = value;
            }

            // resolved holds one entry per descriptor field, "" when the row lacks that column, so
            // the counter rules can read and overwrite by name without checking for absence.
            var resolved = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var field in fields) {
                var descriptor = field.GetCustomAttribute<SettlementDescriptorAttribute>();
                if (descriptor == null)
                    continue;

                valueMap.TryGetValue(descriptor.SettleFieldName, out var value);
                resolved[descriptor.SettleFieldName] = value ?? string.Empty;
            }

            // Runs before output so derived values reach the JSON; a key added by a rule is
            // emitted only if the model declares a field with that name.
            ApplyCounterRules(counterType, modelType, resolved);

            var jsonObject = new JsonObject();
            foreach (var field in fields) {
                var descriptor = field.GetCustomAttribute<SettlementDescriptorAttribute>();
                // Fields without a capital code still feed the counter rules but are never
                // emitted.
                if (descriptor == null || string.IsNullOrEmpty(descriptor.CapitalCode))
                    continue;

                // "统计日期" and "币种" ignore the row's own value; Parse later rewrites the date keys
                // and 1206 with the final values.
                var value = descriptor.SettleFieldName switch {
                    "统计日期" => settlementDate,
                    "币种" => currency,
                    _ => resolved.GetValueOrDefault(descriptor.SettleFieldName, string.Empty)
                };
                jsonObject[descriptor.CapitalCode] = value;
            }
            output.Add(jsonObject);
        }

        return output;
    }

    /// <summary>
    /// Mutates values in place; each rule checks the counter type and most also check the model
    /// type, so other rows pass through unchanged.
    /// </summary>
    private static void ApplyCounterRules(
        CounterType counterType,
        Type modelType,
        Dictionary<string, string> values)
    {
        if (counterType == CounterType.UFX &&
            values.TryGetValue("买卖", out var orderSide))
        {
            // Applies to any UFX model with a 买卖 column and removes every underscore.
            values["买卖"] = orderSide.Replace("_", string.Empty, StringComparison.Ordinal);
        }

        if (counterType == CounterType.UFX &&
            modelType == typeof(UfxTrade) &&
            values.TryGetValue("开平", out var offset))
        {
            // For UFX trades only, every "仓" is removed, so "开仓" becomes "开" and "平仓" becomes "平".
            values["开平"] = offset.Replace("仓", string.Empty, StringComparison.Ordinal);
        }

        if (counterType == CounterType.UFX && modelType == typeof(UfxAsset))
        {
            // When 当前余额 is blank and both values parse with the invariant culture, it is derived:
            // 客户市值 1500.5 minus 期权市值 200 gives "1300.5". If either fails to parse, 当前余额 stays
            // blank and 客户权益 keeps its read value.
            var currentBalance = values.GetValueOrDefault("当前余额", string.Empty);
            if (string.IsNullOrWhiteSpace(currentBalance) &&
                double.TryParse(values.GetValueOrDefault("客户市值"), NumberStyles.Any, CultureInfo.InvariantCulture,
                    out var marketValue) &&
                double.TryParse(values.GetValueOrDefault("期权市值"), NumberStyles.Any, CultureInfo.InvariantCulture,
                    out var optionValue)) {
                currentBalance = (marketValue - optionValue).ToString(CultureInfo.InvariantCulture);
                values["当前余额"] = currentBalance;
            }

            if (!string.IsNullOrWhiteSpace(currentBalance))
                values["客户权益"] = currentBalance;
        }

        // The row carries one 金额 plus a 方向; only the exact text "入金" fills 入金, and any other
        // direction, including a missing one, fills 出金.
        if (counterType == CounterType.XONE && modelType == typeof(KsftBankSerial))
        {
            var amount = values.GetValueOrDefault("金额", string.Empty);
            var direction = values.GetValueOrDefault("方向");
            if (direction == "入金")
                values["入金"] = amount;
            else
                values["出金"] = amount;
        }
    }

    /// <summary>
    /// Names are compared exactly, without normalisation, and "val" is read as a flat array; a
    /// repeated name leaves the later value, and an absent name leaves the ref argument unchanged.
    /// </summary>
    private static void ReadAccount(JsonObject segment, ref string accountName, ref string settlementDate)
    {
        var attrs = segment["attr"] as JsonArray ?? [];
        var values = segment["val"] as JsonArray ?? [];

        for (var index = 0; index < attrs.Count && index < values.Count; index++) {
            var name = attrs[index]?.ToString() ?? string.Empty;
            if (name == "客户名称")
                accountName = values[index]?.ToString() ?? string.Empty;
            else if (name == "日期")
                settlementDate = values[index]?.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// The model type depends on counter and segment together, the section key on the segment
    /// alone; CounterType.XONE selects the Ksft models and CounterType.XinYuan the Xone models.
    /// </summary>
    private static (Type? Type, string? Section) ResolveModel(CounterType type, string segment)
    {
        var modelType = (type, segment) switch {
            (CounterType.CTP, AssetSegment) => typeof(CtpAsset),
            (CounterType.CTP, BankSegment) => typeof(CtpBankSerial),
            (CounterType.CTP, CloseSegment) => typeof(CtpClosePosition),
            (CounterType.CTP, TradeSegment) => typeof(CtpTrade),
            (CounterType.CTP, PositionSegment) => typeof(CtpPositionDetail),
            (CounterType.UFX, AssetSegment) => typeof(UfxAsset),
            (CounterType.UFX, BankSegment) => typeof(UfxBankSerial),
            (CounterType.UFX, CloseSegment) => typeof(UfxClosePosition),
            (CounterType.UFX, TradeSegment) => typeof(UfxTrade),
            (CounterType.UFX, PositionSegment) => typeof(UfxPositionDetail),
            (CounterType.XONE, AssetSegment) => typeof(KsftAsset),
            (CounterType.XONE, BankSegment) => typeof(KsftBankSerial),
            (CounterType.XONE, CloseSegment) => typeof(KsftClosePosition),
            (CounterType.XONE, TradeSegment) => typeof(KsftTrade),
            (CounterType.XONE, PositionSegment) => typeof(KsftPositionDetail),
            (CounterType.FEMAS, AssetSegment) => typeof(FemasAsset),
            (CounterType.FEMAS, BankSegment) => typeof(FemasBankSerial),
            (CounterType.FEMAS, CloseSegment) => typeof(FemasClosePosition),
            (CounterType.FEMAS, TradeSegment) => typeof(FemasTrade),
            (CounterType.FEMAS, PositionSegment) => typeof(FemasPositionDetail),
            (CounterType.XinYuan, AssetSegment) => typeof(XoneAsset),
            (CounterType.XinYuan, BankSegment) => typeof(XoneBankSerial),
            (CounterType.XinYuan, CloseSegment) => typeof(XoneClosePosition),
            (CounterType.XinYuan, TradeSegment) => typeof(XoneTrade),
            (CounterType.XinYuan, PositionSegment) => typeof(XonePositionDetail),
            _ => null
        };

        var section = segment switch {
            AssetSegment => "yhzh_info",
            BankSegment => "zjmx",
            CloseSegment => "yhpc_info",
            TradeSegment => "cjjl",
            PositionSegment => "yhcs_info",
            _ => null
        };
        return (modelType, section);
    }

    /// <summary>
    /// Matches any character outside the CJK range 一 to 龥 other than '*'.
    /// </summary>
    [GeneratedRegex("[^一-龥*]")]
    private static partial Regex NonChineseRegex();

    /// <summary>
    /// Reduces a header to CJK characters and '*', so "成交价格(元)" becomes "成交价格" and can match a
    /// descriptor name; a header with none of these becomes "".
    /// </summary>
    private static string NormalizeAttribute(string value) =>
        NonChineseRegex().Replace(value, string.Empty);
}

/// <summary>保存一个交易日的结算明细。</summary>
internal sealed record ParsedSettlementDay(
    string Date,
    string AccountName,
    string Currency,
    string MarkToMarket,
    Dictionary<string, JsonArray> Sections);
