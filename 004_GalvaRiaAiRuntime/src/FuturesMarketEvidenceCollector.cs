/*
 * Resolves a futures keyword to one contract and collects its latest quote and daily bars as
 * evidence, all through the injected invoke delegate. The DataHub endpoints are tried first, and
 * any SourceFailure there falls through to a second path of galvaria tool calls. Both paths share
 * a deadline token capped at 45 seconds, along with the attempts list, the candidates, the
 * canonical instrument and the current operation name, which the local result function reads when
 * it builds the response. A contract already resolved by DataHub carries into the second path, so
 * that path skips the catalog search and queries the same contract. Static helpers read JSON
 * fields into null on any shape mismatch, normalize times to Unix milliseconds and flatten the
 * quote and bars into evidence fields.
 */
namespace GalvaRia.Ai.Runtime;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

// 后台期货行情证据采集：DataHub优先 -> FinNex有界回退。
public static class FuturesMarketEvidenceCollector
{
    // 读取召回合约和完成快照所需的有界字段。
    public static async Task<object> CollectAsync(JsonElement args, Func<string, JsonElement, CancellationToken, Task<FuturesSourceReceipt>> invoke, CancellationToken token)
    {
        // count is the number of daily bars requested; result later compares the returned bar
        // count against it.
        var (keyword, count) = EvidenceToolContracts.ParseFutures(args);
        // The linked source fires on caller cancellation or after 45 seconds, whichever comes
        // first, and is disposed when the method returns.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(45));
        var ct = deadline.Token;
        var attempts = new List<Attempt>();
        var candidates = Array.Empty<Instrument>();
        var resolver = new FuturesKeywordResolver(keyword);
        Instrument? canonical = null;
        // operation names the step in progress so each catch block can record which step failed;
        // it is reassigned before each step's calls.
        var operation = "resolve_main_contract";
        // Captured by result: it stays null when DataHub succeeds and holds the DataHub failure
        // code whenever the second path runs.
        string? fallbackReason = null;

        // GalvaRia 子调用使用本函数拿到的扣减后截止令牌；不得在内层另起完整预算。
        async Task<FuturesSourceReceipt> call(string name, object arguments)
        {
            // Every source call passes through here, so both paths see one error type:
            // cancellation is checked before and after, other exceptions become source_failed, and
            // an unsuccessful receipt becomes a SourceFailure.
            ct.ThrowIfCancellationRequested();
            FuturesSourceReceipt result;
            try
            {
                // WaitAsync(ct) stops waiting at the deadline even if the delegate does not
                // observe the token itself.
                result = await invoke(name, JsonSerializer.SerializeToElement(arguments), ct).WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Rethrown unchanged so cancellation escapes the method instead of being caught
                // below as source_failed and recorded as a failed attempt.
                throw;
            }
            catch (Exception)
            {
                throw new SourceFailure("source_failed");
            }
            ct.ThrowIfCancellationRequested();
            if (!result.Success)
            {
                // Only the listed codes pass through; any other code, including null, is reported
                // as source_failed.
                var code = result.ErrorCode switch
                {
                    "network" or "timeout" or "authentication" or "permission" or "http" or "business" or "response_format" or "invalid_request" or "response_too_large" => result.ErrorCode,
                    _ => "source_failed"
                };
                throw new SourceFailure(code);
            }
            // The payload is re-serialized to UTF-8 and measured; more than 1048576 bytes fails as
            // response_too_large even though the source reported success.
            if (JsonSerializer.SerializeToUtf8Bytes(result.Data).Length > 1048576) throw new SourceFailure("response_too_large");
            return result;
        }

        // Reads the captured state at the moment it is called. missingRequirements is
        // quote_or_daily_bars_unavailable when bars is null, or for example
        // daily_samples_insufficient:20/30 when 20 bars came back for a count of 30.
        object result(bool success, Quote? quote, Bars? bars, bool fallback, string? error = null) => new
        {
            schema = "galvaria.futures_market_evidence.v1",
            success,
            canonicalSecurity = canonical,
            quote,
            dailyBars = bars,
            evidenceFields = EvidenceFields(quote, bars, canonical),
            fallback,
            fallbackReason,
            attempts,
            candidateSecurities = candidates,
            warnings = fallback ? new[] { $"DataHub行情不可用，已尝试FinNex回退：{fallbackReason}" } : Array.Empty<string>(),
            missingRequirements = bars == null ? new[] { "quote_or_daily_bars_unavailable" } : bars.returnedCount < count ? new[] { $"daily_samples_insufficient:{bars.returnedCount}/{count}" } : Array.Empty<string>(),
            error
        };

        // 第一路使用DataHub的期货专用端点，无需用户提供合约代码。
        try
        {
            // Lists main contracts with an empty query; the keyword is matched locally below.
            var list = await call("datahub_http_get", new { path = "/api/futures/contracts/main-list", query = new { } });
            // An item matches when the resolver accepts it with either variety_name or name, using
            // exact code matching. For example, thscode "rb2410.shf" becomes "RB2410" as the code
            // and "SHF" as the exchange, and main_contract_thscode is used when thscode is absent.
            var found = Items(list.Data, "item").Where(item => resolver.Matches(
                (Text(item, "thscode") ?? Text(item, "main_contract_thscode") ?? "").ToUpperInvariant().Split('.')[0],
                Text(item, "variety_code"),
                Text(item, "variety_name"),
                (Text(item, "thscode") ?? Text(item, "main_contract_thscode") ?? "").ToUpperInvariant().Split('.').ElementAtOrDefault(1),
                exactCodeOnly: true) || resolver.Matches(
                (Text(item, "thscode") ?? Text(item, "main_contract_thscode") ?? "").ToUpperInvariant().Split('.')[0],
                Text(item, "variety_code"),
                Text(item, "name"),
                (Text(item, "thscode") ?? Text(item, "main_contract_thscode") ?? "").ToUpperInvariant().Split('.').ElementAtOrDefault(1),
                exactCodeOnly: true)).Select(item =>
                {
                    // The same thscode-or-main_contract_thscode value, uppercased, is checked
                    // against the shape below.
                    var resolved = (Text(item, "thscode") ?? Text(item, "main_contract_thscode") ?? "").ToUpperInvariant();
                    // A matched item that fails the pattern of letters, three or four digits and
                    // one of six exchange suffixes aborts the DataHub path instead of being
                    // skipped.
                    if (!Regex.IsMatch(resolved, @"^[A-Z]{1,8}[0-9]{3,4}\.(CFE|SHF|DCE|CZC|INE|GFE)$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) throw new SourceFailure("canonical_identity_missing");
                    // When the resolver exposes a ContractCode, it replaces the listed code while
                    // the item's exchange suffix is kept.
                    var codeOnly = resolver.ContractCode ?? resolved.Split('.')[0];
                    return new Instrument(codeOnly, $"{codeOnly}.{resolved.Split('.')[1]}", Text(item, "name") ?? Text(item, "variety_name"));
                }).DistinctBy(item => item.thscode!).ToArray();
            // Ambiguity returns at once with fallback false. Trying GalvaRia here would only guess
            // one of the listed candidates.
            if (found.Length > 1)
            {
                // The candidates appear as candidateSecurities in the returned object.
                candidates = found;
                attempts.Add(new("datahub", operation, "failed", "keyword_ambiguous"));
                return result(false, null, null, false, "keyword_ambiguous");
            }
            // No match, unlike ambiguity, is a SourceFailure and therefore moves on to the second
            // path.
            if (found.Length == 0) throw new SourceFailure("main_contract_not_found");
            // canonical is set before the quote calls, so a later DataHub failure still hands this
            // contract to the second path.
            canonical = found[0];
            var thscode = canonical.thscode!;
            attempts.Add(new("datahub", operation, "success"));

            // DataHub回退也必须固定同一合约代码，避免重新解析成另一个合约。
            operation = "quote";
            // The intraday request pins the resolved thscode rather than the keyword.
            var intraday = (await call("datahub_http_get", new { path = "/api/futures/prices/intraday", query = new { thscode, period = "intraday" } })).Data;
            // VerifyDatahub is applied to each DataHub price payload to confirm it is for the
            // requested contract.
            VerifyDatahub(intraday, thscode);
            // Rows are scanned from the end. The first qualifying row has a positive price and a
            // numeric timestamp; text times are refused here.
            var row = Items(intraday, "item").Reverse().FirstOrDefault(item => Positive(item, "price").HasValue && Time(item, "timestamp", false).HasValue);
            // FirstOrDefault on JsonElement yields a default element of kind Undefined when no row
            // qualifies.
            if (row.ValueKind != JsonValueKind.Object) throw new SourceFailure("quote_price_or_time_invalid");
            // A unit on the row is preferred over the payload-level unit.
            var quote = new Quote("datahub", Positive(row, "price")!.Value, Time(row, "timestamp", false)!.Value, Text(row, "unit") ?? Text(intraday, "unit"));
            attempts.Add(new("datahub", operation, "success"));
            operation = "daily_bars";
            var daily = (await call("datahub_http_get", new { path = "/api/futures/prices/daily", query = new { thscode } })).Data;
            VerifyDatahub(daily, thscode);
            // hub: true selects the item array, the *_price field names and numeric-only
            // timestamps.
            var bars = NormalizeBars(daily, hub: true, count);
            attempts.Add(new("datahub", operation, "success"));
            fallbackReason = null;
            return result(true, quote, new Bars("datahub", bars.Length, bars), false);
        }
        catch (SourceFailure ex)
        {
            // If the deadline or the caller has cancelled, OperationCanceledException escapes here
            // instead of the second path starting.
            ct.ThrowIfCancellationRequested();
            // The DataHub failure code stays in fallbackReason and warnings even if the second
            // path succeeds.
            fallbackReason = ex.Message;
            attempts.Add(new("datahub", operation, "failed", fallbackReason));
        }

        // 第二路从FinNex期货专用合约列表按关键词建立实际证券身份，随后沿用证券通用行情与日线。
        try
        {
            // The catalog is searched only when DataHub produced no contract.
            if (canonical == null)
            {
                operation = "resolve_contract";
                var matches = new List<Instrument>();
                // Paging rules: each page must report a boolean collection.truncated, and nextPage
                // must equal page + 1. Paging stops when truncated is false, and still being
                // truncated at page 10 fails, so at most 1000 items are read.
                var page = 1;
                while (true)
                {
                    // 无合约代码时查主力分类列表，有合约代码时按代码查期货合约列表。
                    object argumentsForPage = resolver.ContractCode == null
                        ? new { category = "main", page, pageSize = 100 }
                        : new { market = "futures", code = resolver.ContractCode, page, pageSize = 100 };
                    // A response without an items array fails as contract_catalog_incomplete, even
                    // before paging is checked.
                    var list = (await call("galvaria_resolve_security", new { tool = "market_list_contracts", arguments = argumentsForPage })).Data;
                    if (list.ValueKind != JsonValueKind.Object || !list.TryGetProperty("items", out var arrayValue) || arrayValue.ValueKind != JsonValueKind.Array) throw new SourceFailure("contract_catalog_incomplete");
                    foreach (var item in Items(list, "items"))
                    {
                        var code = Text(item, "code") ?? "";
                        var itemMarket = Text(item, "market") ?? "";
                        // Exchange names are mapped to the short suffixes that NativeMarket
                        // understands; anything else becomes null.
                        var exchange = Text(item, "exchange") switch
                        {
                            "SHFE" => "SHF",
                            "INE" => "INE",
                            "DCE" => "DCE",
                            "CZCE" => "CZC",
                            "CFFEX" => "CFE",
                            "GFEX" => "GFE",
                            _ => null
                        };
                        // An unrecognized exchange takes the resolver's exchange only when its
                        // market agrees, for example resolver.Exchange "DCE" with market "UCFD".
                        // The "_." prefix supplies the dot that NativeMarket splits on.
                        if (exchange == null && resolver.Exchange != null && NativeMarket("_." + resolver.Exchange) == itemMarket) exchange = resolver.Exchange;
                        // The market code is used as a last resort; UCFS maps to SHF, so an INE
                        // item without an exchange field is tagged SHF.
                        exchange ??= itemMarket switch { "UCFS" => "SHF", "UCFD" => "DCE", "UCFZ" => "CZC", "UIFF" => "CFE", "UGFF" => "GFE", _ => null };
                        // 任一别名匹配关键词即记为候选合约。
                        if (exchange != null && new[] { code, Text(item, "displayCode"), Text(item, "tradeCode") }.Any(alias => alias != null && resolver.Matches(alias, Text(item, "varietyCode"), Text(item, "name"), exchange, exactCodeOnly: false)))
                        {
                            // A matching item outside the futures markets aborts the whole second
                            // path with not_futures_identity instead of being skipped.
                            VerifyFuturesMarket(itemMarket);
                            // thscode is left null. The raw code and market are kept in the
                            // galvaRia fields for the quote call, and the ticker is uppercased.
                            matches.Add(new(code.ToUpperInvariant(), null, Text(item, "name"), code, itemMarket));
                        }
                    }
                    if (!list.TryGetProperty("collection", out var collection) || collection.ValueKind != JsonValueKind.Object || !collection.TryGetProperty("truncated", out var truncated) || (truncated.ValueKind is not (JsonValueKind.True or JsonValueKind.False))) throw new SourceFailure("contract_catalog_incomplete");
                    if (!truncated.GetBoolean()) break;
                    if (page >= 10 || !collection.TryGetProperty("nextPage", out var nextPage) || nextPage.ValueKind != JsonValueKind.Number || !nextPage.TryGetInt32(out var expectedNext) || expectedNext != page + 1) throw new SourceFailure("contract_catalog_incomplete");
                    page++;
                }
                // Deduplicating by ticker and market means a contract seen through several aliases
                // or pages counts once.
                var unique = matches.DistinctBy(item => (item.ticker, item.galvaRiaMarket)).ToArray();
                // Unlike the DataHub path, ambiguity here is thrown, so it is recorded as a failed
                // attempt with fallback true.
                if (unique.Length > 1) { candidates = unique; throw new SourceFailure("keyword_ambiguous"); }
                if (unique.Length == 0) throw new SourceFailure("keyword_not_found");
                canonical = unique[0];
                attempts.Add(new("galvaria", operation, "success"));
            }
            // 行情请求优先使用目录中的原生代码与市场，否则由THS代码推导市场。
            operation = "quote";
            // A DataHub-resolved contract has no galvaRia fields, so "RB2410.SHF" is queried as
            // code "RB2410" in market "UCFS".
            var financialArguments = new
            {
                code = canonical.galvaRiaCode ?? canonical.ticker,
                market = canonical.galvaRiaMarket ?? NativeMarket(canonical.thscode!)
            };
            var instrument = await call("galvaria_get_quote", new { tool = "quote_get_security_summary", arguments = financialArguments });
            var summary = instrument.Data;
            // resolvedCode is preferred over code, and resolvedMarket over market.
            var thscode = Text(summary, "resolvedCode") ?? Text(summary, "code") ?? throw new SourceFailure("canonical_identity_missing");
            var market = Text(summary, "resolvedMarket") ?? Text(summary, "market") ?? throw new SourceFailure("canonical_identity_missing");
            VerifyFuturesMarket(market);
            // The returned code must be bare letters plus three or four digits, with no exchange
            // suffix.
            if (!Regex.IsMatch(thscode, "^[A-Za-z]{1,8}[0-9]{3,4}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)))
                throw new SourceFailure("canonical_identity_missing");
            // 返回代码必须与所选合约一致。
            if (!string.Equals(thscode, canonical.ticker, StringComparison.OrdinalIgnoreCase))
                throw new SourceFailure("galvaria_identity_mismatch");
            // For a DataHub contract, the returned market must be the one its suffix maps to; SHF
            // and INE both map to UCFS.
            if (canonical.thscode != null && !MarketMatches(canonical.thscode, market)) throw new SourceFailure("galvaria_market_mismatch");
            // 返回市场必须与目录市场一致。
            if (canonical.galvaRiaMarket != null && canonical.galvaRiaMarket != market) throw new SourceFailure("galvaria_market_mismatch");
            // The with expression makes a new record, so the response shows the code and market
            // the source confirmed.
            canonical = canonical with { galvaRiaCode = thscode, galvaRiaMarket = market };
            // lastPrice is preferred over last, and only a positive value is accepted.
            var price = Positive(summary, "lastPrice") ?? Positive(summary, "last") ?? throw new SourceFailure("quote_price_or_time_invalid");
            // The receipt's EffectiveAtMs wins when it lies within the same bound Time applies;
            // otherwise summary fields are parsed, and text is allowed.
            var time = instrument.EffectiveAtMs.HasValue && instrument.EffectiveAtMs.Value is > 0 and <= 253402214399999 ? instrument.EffectiveAtMs.Value : Time(summary, "effectiveAtMs", true) ?? Time(summary, "timestamp", true) ?? throw new SourceFailure("quote_price_or_time_invalid");
            var quote = new Quote("galvaria", price, time, Text(summary, "unit"));
            attempts.Add(new("galvaria", operation, "success"));
            operation = "daily_bars";
            // History is requested with the confirmed code and market, not the catalog aliases.
            var financialHistoryArguments = new { code = thscode, market, period = "1d", count };
            var history = (await call("galvaria_get_history", new { tool = "security_get_history_bars", arguments = financialHistoryArguments })).Data;
            // The history response must echo the requested code and market, compared
            // case-insensitively.
            if (!string.Equals(Text(history, "resolvedCode") ?? Text(history, "code"), thscode, StringComparison.OrdinalIgnoreCase) || !string.Equals(Text(history, "resolvedMarket") ?? Text(history, "market"), market, StringComparison.OrdinalIgnoreCase)) throw new SourceFailure("galvaria_identity_mismatch");
            // hub: false selects the bars array, plain field names, several timestamp fields and
            // text times.
            var historyBars = NormalizeBars(history, hub: false, count);
            attempts.Add(new("galvaria", operation, "success"));
            // fallback is true even on success, so the warning carries the DataHub failure reason.
            return result(true, quote, new Bars("galvaria", historyBars.Length, historyBars), true);
        }
        catch (SourceFailure ex)
        {
            // 工具内请求统一只受扣减后45秒令牌约束；外部取消和超时不能写成成功的源回退证据。
            ct.ThrowIfCancellationRequested();
            // fallbackReason keeps the DataHub code, while error carries this path's failure code.
            attempts.Add(new("galvaria", operation, "failed", ex.Message));
            return result(false, null, null, true, ex.Message);
        }
    }

    // 只有关键源身份、报价和完整收盘日线进入用户可修正块。
    static object[] EvidenceFields(Quote? quote, Bars? bars, Instrument? canonical)
    {
        // Only fields with a value are emitted; an empty list results when both quote and bars are
        // null.
        var fields = new List<object>();
        // Labels every field with thscode when set, otherwise ticker.market, for example
        // "RB2410.UCFS"; it is null without a canonical contract.
        var instrument = canonical?.thscode ?? (canonical == null ? null : $"{canonical.ticker}.{canonical.galvaRiaMarket}");
        if (quote != null) Add("quote.lastPrice", quote.lastPrice, quote.Unit, quote.effectiveAtMs, quote.source);
        if (bars != null)
            for (var index = 0; index < bars.items.Length; index++)
            {
                var item = bars.items[index];
                var prefix = $"dailyBars.items.{index}.";
                // 日K时间戳统一落到北京时间交易日，避免DataHub 1691424000000被显示为8月7日。
                var period = DateTimeOffset.FromUnixTimeMilliseconds(item.timestamp).ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Each bar yields up to six fields; close is always present, while the other five
                // are skipped by Add when null.
                Add(prefix + "open", item.open, item.PriceUnit, item.timestamp, bars.source, period);
                Add(prefix + "high", item.high, item.PriceUnit, item.timestamp, bars.source, period);
                Add(prefix + "low", item.low, item.PriceUnit, item.timestamp, bars.source, period);
                Add(prefix + "close", item.close, item.PriceUnit, item.timestamp, bars.source, period);
                Add(prefix + "volume", item.volume, item.VolumeUnit, item.timestamp, bars.source, period);
                Add(prefix + "turnover", item.turnover, item.TurnoverUnit, item.timestamp, bars.source, period);
            }
        return fields.ToArray();
        void Add(string locator, decimal? value, string? unit, long timestamp, string source, string? period = null)
        {
            if (value == null) return;
            // The timestamp is emitted as an invariant-culture string; period stays null for quote
            // fields.
            fields.Add(new { locator, value, unit, period, instrument, timestamp = timestamp.ToString(CultureInfo.InvariantCulture), source });
        }
    }

    /// <summary>
    /// Throws canonical_identity_missing through NativeMarket when the suffix is unknown.
    /// </summary>
    static bool MarketMatches(string thscode, string market) => NativeMarket(thscode) == market;

    /// <summary>
    /// Maps the exchange suffix after the first dot to a market code; these five codes are the ones
    /// VerifyFuturesMarket accepts.
    /// </summary>
    static string NativeMarket(string thscode) => thscode.Split('.')[1] switch
    {
        "SHF" or "INE" => "UCFS",
        "DCE" => "UCFD",
        "CZC" => "UCFZ",
        "CFE" => "UIFF",
        "GFE" => "UGFF",
        _ => throw new SourceFailure("canonical_identity_missing")
    };

    // 金融结果必须落在期货市场。
    static void VerifyFuturesMarket(string market)
    {
        if (market is not ("UCFS" or "UCFD" or "UCFZ" or "UIFF" or "UGFF")) throw new SourceFailure("not_futures_identity");
    }

    static void VerifyDatahub(JsonElement data, string thscode)
    {
        // A missing or non-string thscode also fails, because Text returns null for it.
        if (!string.Equals(Text(data, "thscode"), thscode, StringComparison.OrdinalIgnoreCase)) throw new SourceFailure("datahub_identity_mismatch");
    }

    // 只保留有时间和正收盘价的日K，并取最后count个。
    static Bar[] NormalizeBars(JsonElement data, bool hub, int count)
    {
        // For non-DataHub data the timestamp is tried from timestamp, then dateTime, then date_ms.
        var bars = Items(data, hub ? "item" : "bars").Select(item => new
        {
            item,
            timestamp = Time(item, "timestamp", allowText: !hub) ?? (hub ? null : Time(item, "dateTime") ?? Time(item, "date_ms")),
            close = Positive(item, hub ? "close_price" : "close")
        }).Where(row => row.timestamp != null && row.close != null)
          .Select(row => new Bar(row.timestamp!.Value, Number(row.item, hub ? "open_price" : "open"), Number(row.item, hub ? "high_price" : "high"), Number(row.item, hub ? "low_price" : "low"), row.close!.Value, Number(row.item, "volume"), Number(row.item, hub ? "turnover" : "amount") ?? Number(row.item, "turnover"), Text(row.item, "unit") ?? Text(data, "unit"), Text(row.item, "volumeUnit") ?? Text(data, "volumeUnit"), Text(row.item, "turnoverUnit") ?? Text(data, "turnoverUnit")))
          .TakeLast(count).ToArray();
        // Rows without a time or a positive close are dropped, and TakeLast keeps the last count
        // rows in source order; if nothing remains, including when count is 0, this fails.
        if (bars.Length == 0) throw new SourceFailure("daily_bars_invalid");
        return bars;
    }

    /// <summary>
    /// Items that are not objects are skipped; a missing key or a non-array value yields an empty
    /// sequence.
    /// </summary>
    static IEnumerable<JsonElement> Items(JsonElement data, string key) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object) : [];
    static string? Text(JsonElement data, string key) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Returns null for a missing key, a non-number, or a number that does not fit in decimal.
    /// </summary>
    static decimal? Number(JsonElement data, string key) => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number) ? number : null;
    /// <summary>
    /// Zero and negative values become null, as do non-numbers.
    /// </summary>
    static decimal? Positive(JsonElement data, string key) => Number(data, key) is > 0 and var value ? value : null;
    // 源时间是毫秒数字、数字字符串或日期文本；只接受正数、非小数且落在支持范围内的五位年以下时间。
    static long? Time(JsonElement data, string key, bool allowText = true)
    {
        // Numeric times must be positive integral milliseconds within the upper bound; for example
        // 1691424000000 is returned unchanged.
        if (Number(data, key) is { } number && number > 0 && number <= 253402214399999 && decimal.Truncate(number) == number) return (long)number;
        if (!allowText) return null;
        var raw = Text(data, key);
        if (raw == null) return null;
        // 八位交易日按北京时间零点归一。
        if (raw is { Length: 8 } && DateTime.TryParseExact(raw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tradingDay)) return new DateTimeOffset(tradingDay, TimeSpan.FromHours(8)).ToUnixTimeMilliseconds();
        // 金融及未来源可能返回字符串数字；此处维持相同的正且五位年以内约束。
        if (long.TryParse(raw, out var parsed) && raw.Length >= 11 && parsed is > 0 and <= 253402214399999) return parsed;
        // Times without an offset are read as UTC+8, so "2023-08-08 15:00:00" becomes
        // 2023-08-08T07:00:00Z.
        if (DateTime.TryParseExact(raw, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            var unixMilliseconds = new DateTimeOffset(local, TimeSpan.FromHours(8)).ToUnixTimeMilliseconds();
            return unixMilliseconds > 0 ? unixMilliseconds : null;
        }
        if (DateTime.TryParseExact(raw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tradingDate))
        {
            // A dashed date is taken as UTC midnight, unlike the eight-digit form: "2023-08-08"
            // gives 1691452800000, while "20230808" gives 1691424000000.
            var unixMilliseconds = new DateTimeOffset(tradingDate, TimeSpan.Zero).ToUnixTimeMilliseconds();
            return unixMilliseconds > 0 ? unixMilliseconds : null;
        }
        // 仅接受明确带时区偏移的ISO时间，并要求正时间戳。
        return Regex.IsMatch(raw, @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d{1,7})?(?:Z|[+-]\d{2}:\d{2})$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)) && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedOffset) && parsedOffset.ToUnixTimeMilliseconds() > 0 ? parsedOffset.ToUnixTimeMilliseconds() : null;
    }
    /// <summary>
    /// reason is null for successful attempts.
    /// </summary>
    sealed record Attempt(string source, string operation, string status, string? reason = null);
    /// <summary>
    /// The DataHub path fills thscode, the catalog path fills the galvaRia fields, and the quote
    /// step sets both galvaRia fields.
    /// </summary>
    sealed record Instrument(string ticker, string? thscode = null, string? name = null, string? galvaRiaCode = null, string? galvaRiaMarket = null);
    /// <summary>
    /// Unit is left out of the serialized quote but copied into the evidence fields.
    /// </summary>
    sealed record Quote(string source, decimal lastPrice, long effectiveAtMs, [property: JsonIgnore] string? Unit);
    sealed record Bar(long timestamp, decimal? open, decimal? high, decimal? low, decimal close, decimal? volume, decimal? turnover, [property: JsonIgnore] string? PriceUnit, [property: JsonIgnore] string? VolumeUnit, [property: JsonIgnore] string? TurnoverUnit);
    /// <summary>
    /// returnedCount can be lower than the requested count, which result reports under
    /// missingRequirements.
    /// </summary>
    sealed record Bars(string source, int returnedCount, Bar[] items);
    /// <summary>
    /// The exception message is the error code that ends up in attempts, fallbackReason and error.
    /// </summary>
    sealed class SourceFailure(string code) : Exception(code);
}
