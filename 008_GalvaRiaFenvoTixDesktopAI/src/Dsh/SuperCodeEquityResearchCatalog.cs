/*
 * Wraps another command catalog and adds four read-only equity research commands, whose inputs are
 * limited by hand-written JSON Schema strings. List returns the inner commands followed by these
 * four. Find checks these four first, so a same-named inner command is hidden from Find but still
 * listed. Contains checks only these four. Every input schema goes through
 * SuperCodeMcpSchema.Project once when the type is first used. Validate first rejects duplicate
 * JSON keys at any depth and then defers to SuperCodeMcpSchema.Validate.
 */
using System.Text.Json;
using GalvaRia.Interface.AI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed class SuperCodeEquityResearchCatalog(IAICommandCatalog inner) : IAICommandCatalog
{
    /// <summary>
    /// Shared pattern for free-text fields: one or more characters other than the control
    /// characters U+0000 to U+001F, colon, slash, backslash, question mark, hash, percent,
    /// ampersand and equals. The escapes are doubled because the pattern is spliced into JSON text:
    /// the C# literal yields \\x00, which the JSON parser turns into the regex escape \x00.
    /// </summary>
    private const string EvidenceChunk = "^[^\\\\x00-\\\\x1f:/\\\\\\\\?#%&=]+$";
    private const string GlobalKey = "(XSHG|XSHE)";
    /// <summary>
    /// Security ids for peer comparison. For example, CN:XSHE:SECURITY:000001 matches, while
    /// CN:XSHE:SECURITY:00001, with five digits, does not.
    /// </summary>
    private const string Security = "^CN:" + GlobalKey + ":SECURITY:[0-9]{6}$";
    /// <summary>
    /// Matches DataHub field keys in four groups, such as datahub.income.revenue_1. The doubled
    /// escape becomes a literal dot once the JSON is parsed.
    /// </summary>
    private const string DataHubKey = "^datahub\\\\.(income|balance|cashflow|indicator)\\\\." +
        "[A-Za-z0-9_]+$";
    /// <summary>
    /// A call must give a keyword, or a code and a market together. {"code":"600000"} fails because
    /// dependentRequired demands market, and {"keyword":"bank","market":"SH"} fails because market
    /// demands code. Keyword plus code and market is accepted. fullYears is limited to 8–10,
    /// newsItems to 0–50, and unlisted fields are rejected.
    /// </summary>
    private const string EvidenceSchema =
        "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"keyword\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":80,\"pattern\":\"" +
        EvidenceChunk + "\"},\"code\":{\"type\":\"string\",\"pattern\":\"^[0-9]{6}$\"}," +
        "\"market\":{\"type\":\"string\",\"enum\":[\"SH\",\"SZ\",\"SSE\",\"SZSE\"," +
        "\"XSHG\",\"XSHE\",\"USHA\",\"USZA\"]}," +
        "\"fullYears\":{\"type\":\"integer\",\"minimum\":8,\"maximum\":10}," +
        "\"newsItems\":{\"type\":\"integer\",\"minimum\":0,\"maximum\":50}},\"required\":[]," +
        "\"anyOf\":[{\"required\":[\"keyword\"]},{\"required\":[\"code\",\"market\"]}]," +
        "\"dependentRequired\":{\"code\":[\"market\"],\"market\":[\"code\"]}}";
    /// <summary>
    /// Output schema shared by all four commands. It only requires an object, so the shape of a
    /// result is not constrained here.
    /// </summary>
    private const string ResearchSchema = "{\"type\":\"object\"}";
    /// <summary>
    /// sourceEvidenceId and mode are always required. Mode fields also needs category and
    /// fieldKeys, document_chunks needs documentId, and directory needs nothing more. Fields listed
    /// for another mode are still accepted if they pass their own limits: offset 0–12000, limit
    /// 1–30, and 1–12 distinct fieldKeys or periods.
    /// </summary>
    private const string ReadSchema =
        "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"sourceEvidenceId\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":64," +
        "\"pattern\":\"" + EvidenceChunk + "\"},\"mode\":{\"type\":\"string\"," +
        "\"enum\":[\"fields\",\"directory\",\"document_chunks\"]},\"category\":" +
        "{\"type\":\"string\",\"minLength\":1,\"maxLength\":120,\"pattern\":\"" +
        EvidenceChunk + "\"},\"fieldKeys\":{\"type\":\"array\",\"items\":{\"type\":\"string\"," +
        "\"minLength\":1,\"maxLength\":120,\"pattern\":\"" + EvidenceChunk + "\"}," +
        "\"minItems\":1,\"maxItems\":12,\"uniqueItems\":true},\"periods\":" +
        "{\"type\":\"array\",\"items\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":120," +
        "\"pattern\":\"" + EvidenceChunk + "\"},\"minItems\":1,\"maxItems\":12," +
        "\"uniqueItems\":true},\"documentId\":{\"type\":\"string\",\"minLength\":1," +
        "\"maxLength\":120,\"pattern\":\"" + EvidenceChunk + "\"},\"terms\":" +
        "{\"type\":\"array\",\"items\":{\"type\":\"string\",\"minLength\":2,\"maxLength\":40," +
        "\"pattern\":\"" + EvidenceChunk + "\"},\"minItems\":1,\"maxItems\":4," +
        "\"uniqueItems\":true},\"offset\":{\"type\":\"integer\",\"minimum\":0,\"maximum\":12000}," +
        "\"limit\":{\"type\":\"integer\",\"minimum\":1,\"maximum\":30}},\"required\":" +
        "[\"sourceEvidenceId\",\"mode\"],\"allOf\":[{\"if\":{\"properties\":{\"mode\":" +
        "{\"const\":\"fields\"}}},\"then\":{\"required\":[\"category\",\"fieldKeys\"]}}," +
        "{\"if\":{\"properties\":{\"mode\":{\"const\":\"document_chunks\"}}},\"then\":" +
        "{\"required\":[\"documentId\"]}}]}";
    /// <summary>
    /// Takes 1–3 distinct questions. Each has question and whyItMatters of 10–300 characters, a
    /// priority of high or medium, up to 8 existingLocators that skip the shared character pattern,
    /// and one action. oneOf needs exactly one action branch to match. The two peer_comparison
    /// branches never both match, because their fieldKeys are disjoint: one takes 1–3 peers with
    /// datahub keys, the other takes 1–10 peers with valuation keys and reportPeriod latest.
    /// </summary>
    private const string AdvanceSchema =
        "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"sourceEvidenceId\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":64," +
        "\"pattern\":\"" + EvidenceChunk + "\"},\"questions\":{\"type\":\"array\"," +
        "\"items\":{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"question\":{\"type\":\"string\",\"minLength\":10,\"maxLength\":300,\"pattern\":\"" +
        EvidenceChunk + "\"},\"whyItMatters\":{\"type\":\"string\",\"minLength\":10," +
        "\"maxLength\":300,\"pattern\":\"" + EvidenceChunk + "\"}," +
        "\"priority\":{\"type\":\"string\",\"enum\":[\"high\",\"medium\"]}," +
        "\"existingLocators\":{\"type\":\"array\",\"items\":{\"type\":\"string\",\"minLength\":1," +
        "\"maxLength\":512},\"minItems\":0,\"maxItems\":8,\"uniqueItems\":true}," +
        "\"action\":{\"oneOf\":[{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"kind\":{\"const\":\"financial_fields\",\"type\":\"string\"},\"category\":{\"type\":\"string\"," +
        "\"minLength\":1,\"maxLength\":120,\"pattern\":\"" + EvidenceChunk + "\"}," +
        "\"fieldKeys\":{\"type\":\"array\",\"items\":{\"type\":\"string\",\"minLength\":1," +
        "\"maxLength\":120,\"pattern\":\"" + EvidenceChunk + "\"},\"minItems\":1,\"maxItems\":8," +
        "\"uniqueItems\":true},\"periods\":{\"type\":\"array\",\"items\":{\"type\":\"string\"," +
        "\"minLength\":1,\"maxLength\":120,\"pattern\":\"" + EvidenceChunk + "\"}," +
        "\"minItems\":1,\"maxItems\":3,\"uniqueItems\":true}},\"required\":[\"kind\",\"category\",\"fieldKeys\",\"periods\"]}," +
        "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"kind\":{\"const\":\"peer_comparison\",\"type\":\"string\"},\"peerSecurityIds\":{\"type\":\"array\"," +
        "\"items\":{\"type\":\"string\",\"pattern\":\"" + Security + "\"},\"minItems\":1," +
        "\"maxItems\":3,\"uniqueItems\":true},\"fieldKeys\":{\"type\":\"array\",\"items\":" +
        "{\"type\":\"string\",\"pattern\":\"" + DataHubKey + "\"},\"minItems\":1,\"maxItems\":6," +
        "\"uniqueItems\":true},\"reportPeriod\":{\"type\":\"string\",\"minLength\":1," +
        "\"maxLength\":120,\"pattern\":\"" + EvidenceChunk + "\"}}," +
        "\"required\":[\"kind\",\"peerSecurityIds\",\"fieldKeys\",\"reportPeriod\"]}," +
        "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"kind\":{\"const\":\"peer_comparison\",\"type\":\"string\"},\"peerSecurityIds\":{\"type\":\"array\"," +
        "\"items\":{\"type\":\"string\",\"pattern\":\"" + Security + "\"},\"minItems\":1," +
        "\"maxItems\":10,\"uniqueItems\":true},\"fieldKeys\":{\"type\":\"array\",\"items\":" +
        "{\"type\":\"string\",\"enum\":[\"valuation.pe_ttm\",\"valuation.pe_mrq\"," +
        "\"valuation.pb_ratio\",\"valuation.ps_ttm\",\"valuation.pcf_ttm\"]},\"minItems\":1," +
        "\"maxItems\":6,\"uniqueItems\":true},\"reportPeriod\":{\"type\":\"string\",\"const\":" +
        "\"latest\"}},\"required\":[\"kind\",\"peerSecurityIds\",\"fieldKeys\",\"reportPeriod\"]}," +
        "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"kind\":{\"const\":\"official_documents\",\"type\":\"string\"},\"query\":{\"type\":\"string\"," +
        "\"minLength\":1,\"maxLength\":300,\"pattern\":\"" + EvidenceChunk + "\"},\"terms\":" +
        "{\"type\":\"array\",\"items\":{\"type\":\"string\",\"minLength\":2,\"maxLength\":40," +
        "\"pattern\":\"" + EvidenceChunk + "\"},\"minItems\":1,\"maxItems\":4," +
        "\"uniqueItems\":true},\"reportPeriod\":{\"type\":\"string\",\"minLength\":1," +
        "\"maxLength\":120,\"pattern\":\"" + EvidenceChunk + "\"}}," +
        "\"required\":[\"kind\",\"query\",\"terms\"]},{\"type\":\"object\"," +
        "\"additionalProperties\":false,\"properties\":{\"kind\":{\"const\":" +
        "\"technical_detail\",\"type\":\"string\"},\"period\":{\"type\":\"string\",\"enum\":[\"1d\",\"1w\"]}," +
        "\"fieldKeys\":{\"type\":\"array\",\"items\":{\"type\":\"string\",\"minLength\":1," +
        "\"maxLength\":120,\"pattern\":\"" + EvidenceChunk + "\"},\"minItems\":1,\"maxItems\":8," +
        "\"uniqueItems\":true}},\"required\":[\"kind\",\"period\",\"fieldKeys\"]}]}" +
        "},\"required\":[\"question\",\"whyItMatters\",\"priority\",\"existingLocators\"," +
        "\"action\"]},\"minItems\":1,\"maxItems\":3,\"uniqueItems\":true}},\"required\":" +
        "[\"sourceEvidenceId\",\"questions\"]}";
    /// <summary>
    /// Requires only the snapshot id and one of six stop reasons.
    /// </summary>
    private const string FinalizeSchema =
        "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"sourceEvidenceId\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":64," +
        "\"pattern\":\"" + EvidenceChunk + "\"},\"stopReason\":{\"type\":\"string\",\"enum\":" +
        "[\"sufficient_evidence\",\"no_material_questions\",\"no_information_gain\"," +
        "\"round_limit\",\"deadline\",\"capability_unavailable\"]}}," +
        "\"required\":[\"sourceEvidenceId\",\"stopReason\"]}";

    /// <summary>
    /// All four descriptors are read-only and non-mutating with the market:read scope. This
    /// initializer runs before the static constructor body, so the list is filled when that body
    /// iterates it.
    /// </summary>
    public static IReadOnlyList<AICommandDescriptor> Descriptors { get; } =
    [
        new()
        {
            Name = "equity_collect_deep_research_evidence",
            Title = "股票深度研究取证",
            Description = "固定计划读取原生股票证据与 DataHub 长期财务；保留叶级 locator、逐来源失败和有界 plannerView。仅进程内账户与客户端连接隔离，业务只读。",
            Category = "market",
            RiskLevel = "ReadOnly",
            IsReadOnly = true,
            IsMutating = false,
            ExternalExposureMode = "RemoteReadOnly",
            RequiredScopes = ["market:read"],
            InputSchema = EvidenceSchema,
            OutputSchema = ResearchSchema
        },
        new()
        {
            Name = "equity_read_research_evidence",
            Title = "读取研究证据",
            Description = "只读本连接已收集快照；每次最多30字段、每快照最多8次，续页使用 nextRequest；不访问外部来源。",
            Category = "market",
            RiskLevel = "ReadOnly",
            IsReadOnly = true,
            IsMutating = false,
            ExternalExposureMode = "RemoteReadOnly",
            RequiredScopes = ["market:read"],
            InputSchema = ReadSchema,
            OutputSchema = ResearchSchema
        },
        new()
        {
            Name = "equity_advance_research",
            Title = "追加研究取证",
            Description = "每批1至3个问题，每快照最多2批，失败也消耗额度；冻结后拒绝追加。官方原文渠道不可用时披露缺口，不新增网络出口。",
            Category = "market",
            RiskLevel = "ReadOnly",
            IsReadOnly = true,
            IsMutating = false,
            ExternalExposureMode = "RemoteReadOnly",
            RequiredScopes = ["market:read"],
            InputSchema = AdvanceSchema,
            OutputSchema = ResearchSchema
        },
        new()
        {
            Name = "equity_finalize_research",
            Title = "冻结研究证据",
            Description = "冻结当前证据与停止原因；冻结前须成功读取关键字段，冻结后内容不可追加；不访问外部来源。",
            Category = "market",
            RiskLevel = "ReadOnly",
            IsReadOnly = true,
            IsMutating = false,
            ExternalExposureMode = "RemoteReadOnly",
            RequiredScopes = ["market:read"],
            InputSchema = FinalizeSchema,
            OutputSchema = ResearchSchema
        }
    ];

    /// <summary>
    /// The results of Project are discarded. Any exception it throws becomes a
    /// TypeInitializationException, and every later use of the type fails the same way.
    /// </summary>
    static SuperCodeEquityResearchCatalog()
    {
        foreach (var descriptor in Descriptors)
            SuperCodeMcpSchema.Project(descriptor.InputSchema);
    }

    /// <summary>
    /// Ordinal name match against the four local commands only; the inner catalog is never
    /// consulted.
    /// </summary>
    public static bool Contains(string name) => Descriptors.Any(d => d.Name == name);
    /// <summary>
    /// Names are not de-duplicated, so a name shared with the inner catalog appears twice.
    /// </summary>
    public IReadOnlyList<AICommandDescriptor> List() => [.. inner.List(), .. Descriptors];
    /// <summary>
    /// The inner catalog is asked only when no local name matches.
    /// </summary>
    public AICommandDescriptor? Find(string name) =>
        Descriptors.FirstOrDefault(d => d.Name == name) ?? inner.Find(name);

    /// <summary>
    /// Repeated property names at any depth get a fixed message before the schema runs. Otherwise
    /// the result of SuperCodeMcpSchema.Validate is returned unchanged.
    /// </summary>
    public static string? Validate(string schema, JsonElement arguments)
    {
        // JsonElement keeps every occurrence of a repeated name, so
        // {"mode":"fields","mode":"directory"} is rejected here, before any schema rule runs.
        if (HasDuplicateKeys(arguments))
            return "arguments：不接受重复字段。";
        return SuperCodeMcpSchema.Validate(schema, arguments);
    }

    /// <summary>
    /// An object has duplicates when its distinct ordinal names are fewer than its properties, or
    /// when any property value has them. Arrays check each element, and scalars never have
    /// duplicates. Mode and mode count as different names.
    /// </summary>
    private static bool HasDuplicateKeys(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object =>
            value.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() !=
            value.EnumerateObject().Count() ||
            value.EnumerateObject().Any(p => HasDuplicateKeys(p.Value)),
        JsonValueKind.Array => value.EnumerateArray().Any(HasDuplicateKeys),
        _ => false
    };
}
