/*
 * Exposes a fixed set of grouped read-only market tools, each of which bundles several atomic
 * operations under one tool name. ListDescriptors turns every entry into a descriptor whose input
 * schema requires an operation from that entry's list plus an arguments object. When a resolver
 * supplies the schema for every atomic operation, the input schema is refined into one branch per
 * operation, and numeric fields in those branches also accept digit strings. At call time, TryGet
 * finds the entry by name, ignoring case, and TryParseInvocation checks the operation against that
 * entry and extracts the raw arguments JSON for the atomic call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GalvaRia.Interface.AI;

namespace GalvaRia.Business.AI.Capabilities;

internal static class GalvariaIntentToolCatalog
{
    /// <summary>
    /// Array order sets the order of the listed descriptors. An operation may belong to more than
    /// one tool: market_list_contracts sits under both the security and futures entries, and
    /// quote_get_security_summary under both the security and quote entries.
    /// </summary>
    private static readonly Definition[] Definitions =
    [
        new("galvaria_resolve_security", "GalvaRia 标的解析", "security",
            "搜索证券、读取精确标的摘要、解析主力合约或列出合约。先根据任务选择 operation，再按该原子工具 schema 填写 arguments。",
            ["security_search", "quote_get_security_summary", "security_resolve_main_contract", "market_list_contracts"]),
        new("galvaria_get_quote", "GalvaRia 行情与盘口", "quote",
            "读取单标或集合行情、买卖盘、成交明细、大单及价量结构。",
            ["quote_get_security_summary", "quote_get_security_summaries", "quote_get_bid_ask", "quote_get_trade_history", "quote_get_big_orders", "quote_get_price_volume_distribution", "quote_get_price_volume_statistics"]),
        new("galvaria_get_history", "GalvaRia 历史行情与指标", "quote",
            "读取历史 K 线或计算技术指标。",
            ["security_get_history_bars", "indicator_calculate"]),
        new("galvaria_get_fundamentals", "GalvaRia 基本面", "f10",
            "读取单标结构化 F10 或多标基本面比较。",
            ["f10_get_structured", "f10_compare_securities"]),
        new("galvaria_get_futures", "GalvaRia 期货产业数据", "futures",
            "读取期货基本面目录与序列、仓单、基差、会员持仓或合约目录。",
            ["futures_list_fundamental_datasets", "futures_get_fundamental_series", "futures_get_warehouse_receipts", "futures_get_spot_basis", "futures_get_member_position_ranking", "market_list_contracts"]),
        new("galvaria_get_options", "GalvaRia 期权", "option",
            "读取期权链或计算到期收益。",
            ["option_get_chain", "option_calculate_payoff"]),
        new("galvaria_get_sector", "GalvaRia 板块与集合", "sector",
            "读取市场集合、板块目录、成分、归属或集合概览。",
            ["market_list_collections", "sector_list", "sector_get_constituents", "sector_get_membership", "market_get_collection_overview"]),
        new("galvaria_search_news", "GalvaRia 资讯与异动归因", "news",
            "读取标的或集合资讯、搜索新闻或解释异动。",
            ["news_get_for_collection", "news_get_related", "news_search", "market_explain_movers"]),
        new("galvaria_search_market", "GalvaRia 市场排名与板块", "market",
            "读取市场或板块排名、历史排名、集合行情或按板块分组。",
            ["market_rank_securities", "market_query_collection", "market_rank_history", "market_compare_rank_history", "sector_rank_performance", "sector_rank_valuation", "sector_group_securities"]),
        new("galvaria_search_screen", "GalvaRia 筛选与形态", "analytics",
            "执行条件扫描、因子选股、形态相似搜索或期权排名。",
            ["market_scan", "market_factor_select", "market_find_similar_patterns", "option_rank"]),
        new("galvaria_search_compare", "GalvaRia 多标比较", "analytics",
            "对齐多标历史序列、比较收益与相关性，或读取单标区间统计。",
            ["quote_get_aligned_series", "quote_compare_securities", "quote_get_range_stats"])
    ];

    /// <summary>
    /// Lookup ignores case. Two names that differ only in case would make ToDictionary throw during
    /// type initialization; all eleven names here are distinct.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Definition> ByName =
        Definitions.ToDictionary(item => item.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Select is lazy, so each enumeration rebuilds every descriptor and calls the resolver again
    /// for each operation.
    /// </summary>
    public static IEnumerable<AICommandDescriptor> ListDescriptors(Func<string, string?>? inputSchemaResolver = null)
    {
        return Definitions.Select(definition => BuildDescriptor(definition, inputSchemaResolver));
    }

    /// <summary>
    /// On a miss, definition is left as null despite the non-nullable signature.
    /// </summary>
    public static bool TryGet(string toolName, out Definition definition) => ByName.TryGetValue(toolName, out definition!);

    /// <summary>
    /// The out values start as empty operation, "{}" arguments and no error, so every false return
    /// leaves them in that state apart from the error text.
    /// </summary>
    public static bool TryParseInvocation(Definition definition, string? argumentsJson,
        out string operation, out string atomicArgumentsJson, out string? error)
    {
        operation = string.Empty;
        atomicArgumentsJson = "{}";
        error = null;
        try
        {
            // Null or blank input is parsed as an empty object, which then fails the operation
            // check below.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("operation", out var opElement) ||
                opElement.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(opElement.GetString()))
            {
                error = $"工具 {definition.Name} 缺少 operation";
                return false;
            }
            operation = opElement.GetString()!;
            // The match ignores case, but operation keeps the caller's casing, so "News_Search" is
            // returned as typed.
            if (!definition.Operations.Contains(operation, StringComparer.OrdinalIgnoreCase))
            {
                error = $"工具 {definition.Name} 不支持 operation={operation}";
                return false;
            }
            // A missing arguments property is accepted here even though the schema requires it,
            // and the atomic call then receives "{}". An explicit null fails because its kind is
            // not Object.
            if (root.TryGetProperty("arguments", out var args))
            {
                if (args.ValueKind != JsonValueKind.Object)
                {
                    error = "arguments 必须是对象";
                    return false;
                }
                // Example: {"operation":"option_get_chain","arguments":{"a":1}} yields operation
                // option_get_chain and atomic arguments {"a":1}.
                atomicArgumentsJson = args.GetRawText();
            }
            return true;
        }
        catch (JsonException ex)
        {
            // Only malformed JSON is caught; the parser's message becomes the error text.
            error = ex.Message;
            return false;
        }
    }

    private static AICommandDescriptor BuildDescriptor(Definition definition,
        Func<string, string?>? inputSchemaResolver)
    {
        // Each name is JSON-encoded with its quotes, so for the options entry enumJson is
        // "option_get_chain","option_calculate_payoff".
        var enumJson = string.Join(',', definition.Operations.Select(operation =>
            JsonSerializer.Serialize(operation)));
        var schema = "{\"type\":\"object\",\"properties\":{" +
                     $"\"operation\":{{\"type\":\"string\",\"enum\":[{enumJson}]}}," +
                     "\"arguments\":{\"type\":\"object\",\"description\":\"所选原子工具的入参\"}" +
                     "},\"required\":[\"operation\",\"arguments\"],\"additionalProperties\":false}";
        // Without a resolver, the descriptor keeps the plain schema, which only restricts
        // operation to the enum and leaves arguments as any object.
        if (inputSchemaResolver is not null)
        {
            var branches = new JsonArray();
            foreach (var operation in definition.Operations)
            {
                var atomicSchema = inputSchemaResolver(operation);
                var argumentsSchema = string.IsNullOrWhiteSpace(atomicSchema)
                    ? null
                    : JsonNode.Parse(atomicSchema);
                // A blank resolver result, or one that parses to JSON null, gives no branch for
                // this operation. That later blocks the whole refinement.
                if (argumentsSchema is null)
                    continue;
                AllowNumericStrings(argumentsSchema);
                if (operation == "quote_compare_securities" && argumentsSchema is JsonObject securityCompareSchema)
                {
                    // 精确列表与关键词互斥，二者至少提供一个。
                    securityCompareSchema["oneOf"] = JsonNode.Parse(
                        """
                        [{"required":["securities"],"not":{"anyOf":[{"required":["keywordsCsv"]},{"required":["keywords"]}]}},
                         {"anyOf":[{"required":["keywordsCsv"]},{"required":["keywords"]}],"not":{"required":["securities"]}}]
                        """);
                }
                branches.Add(new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["operation"] = new JsonObject { ["const"] = operation },
                        ["arguments"] = argumentsSchema
                    },
                    ["required"] = new JsonArray("operation", "arguments"),
                    ["additionalProperties"] = false
                });
            }
            // oneOf is attached only if every operation produced a branch. A partial set would
            // wrongly reject operations that have no branch, so the enum-only schema is kept
            // instead.
            if (branches.Count == definition.Operations.Length)
            {
                var refined = (JsonObject)JsonNode.Parse(schema)!;
                refined["oneOf"] = branches;
                schema = refined.ToJsonString();
            }
        }

        // Every tool gets the same read-only metadata and a fixed, property-less output schema;
        // only the name, title, description, category and input schema vary.
        return new AICommandDescriptor
        {
            Name = definition.Name,
            Title = definition.Title,
            Description = definition.Description,
            Category = definition.Category,
            RiskLevel = "ReadOnly",
            IsReadOnly = true,
            ExternalExposureMode = "RemoteReadOnly",
            RequiredScopes = ["market:read"],
            RecommendedClientProfiles = ["readonly", "market"],
            ComponentTags = ["market-data"],
            InputSchema = schema,
            OutputSchema = "{\"type\":\"object\",\"properties\":{}}"
        };
    }

    /// <summary>
    /// Walks the whole schema tree, including property maps, items and combinators. Any object
    /// whose type is the single string integer or number is widened to also allow a string, plus a
    /// pattern. A type given as an array, such as ["number","null"], is left unchanged.
    /// </summary>
    private static void AllowNumericStrings(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // LLM 工具调用常把数值写成 JSON 字符串。
            if (obj["type"] is JsonValue typeValue &&
                typeValue.TryGetValue<string>(out var schemaType) &&
                schemaType is "integer" or "number")
            {
                // The pattern applies only to string values, so real numbers still validate. For
                // integer, "42" and "-7" match but "007" and "1.5" do not. For number, "3.14" and
                // "-0.5" match but ".5" and "1e3" do not. Any existing pattern on that node is
                // replaced.
                obj["type"] = new JsonArray(schemaType, "string");
                obj["pattern"] = schemaType == "integer"
                    ? "^-?(0|[1-9][0-9]*)$"
                    : "^-?(0|[1-9][0-9]*)(\\.[0-9]+)?$";
            }
            // Iterates over a snapshot of the properties. The new type array and pattern are also
            // visited, but they hold only strings and change nothing.
            foreach (var (_, valueNode) in obj.ToArray())
            {
                if (valueNode is not null)
                    AllowNumericStrings(valueNode);
            }
            return;
        }

        if (node is JsonArray array)
        {
            foreach (var childNode in array.ToArray())
            {
                if (childNode is not null)
                    AllowNumericStrings(childNode);
            }
        }
    }

    /// <summary>
    /// Operations order drives both the enum order and the branch order in the generated schema.
    /// </summary>
    internal sealed record Definition(string Name, string Title, string Category, string Description, string[] Operations);
}
