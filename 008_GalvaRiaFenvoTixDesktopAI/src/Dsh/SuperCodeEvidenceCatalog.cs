using System.Text.Json;
using GalvaRia.Ai.Runtime;
using GalvaRia.Interface.AI;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// Adds the two evidence tools that SuperCodeDatahubInvoker serves: the futures market evidence
/// collection and the research claim validation. Their arguments follow EvidenceToolContracts.
/// </summary>
internal sealed class SuperCodeEvidenceCatalog(IAICommandCatalog inner) : IAICommandCatalog
{
    /// <summary>keyword 1 to 64 characters, count 1 to 250 daily bars (30 when left out).</summary>
    private const string FuturesSchema =
        "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"keyword\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":64}," +
        "\"count\":{\"type\":\"integer\",\"minimum\":1,\"maximum\":250}},\"required\":[\"keyword\"]}";

    /// <summary>1 to 50 claims, each a reference, a numeric value and optional text fields.</summary>
    private const string ClaimsSchema =
        "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":{\"claims\":{\"type\":\"array\"," +
        "\"minItems\":1,\"maxItems\":50,\"items\":{\"type\":\"object\",\"additionalProperties\":false," +
        "\"properties\":{\"reference\":{\"type\":\"object\",\"additionalProperties\":false,\"properties\":" +
        "{\"evidenceId\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":128}," +
        "\"locator\":{\"type\":\"string\",\"minLength\":1,\"maxLength\":512}},\"required\":[\"evidenceId\",\"locator\"]}," +
        "\"value\":{\"type\":\"number\"},\"unit\":{\"type\":\"string\"},\"period\":{\"type\":\"string\"}," +
        "\"effectiveAt\":{\"type\":\"string\"},\"instrument\":{\"type\":\"string\"}," +
        "\"contractMonth\":{\"type\":\"string\"},\"reportSourceId\":{\"type\":\"string\"}}," +
        "\"required\":[\"reference\",\"value\"]}}},\"required\":[\"claims\"]}";

    public static IReadOnlyList<AICommandDescriptor> Descriptors { get; } =
    [
        new()
        {
            Name = "futures_collect_market_evidence",
            Title = "期货行情取证",
            Description = "按关键词召回主力合约并读取有界日线与快照证据；DataHub 优先，失败逐来源披露。业务只读。",
            Category = "market",
            RiskLevel = "ReadOnly",
            IsReadOnly = true,
            IsMutating = false,
            ExternalExposureMode = "RemoteReadOnly",
            RequiredScopes = ["market:read"],
            InputSchema = FuturesSchema,
            OutputSchema = "{\"type\":\"object\",\"properties\":{}}",
        },
        new()
        {
            Name = "galvaria_research_validate",
            Title = "研究声明校验",
            Description = "按本连接已取得的证据回执逐条核对研究声明的数值与出处；不访问外部来源。",
            Category = "market",
            RiskLevel = "ReadOnly",
            IsReadOnly = true,
            IsMutating = false,
            ExternalExposureMode = "RemoteReadOnly",
            RequiredScopes = ["market:read"],
            InputSchema = ClaimsSchema,
            OutputSchema = "{\"type\":\"object\",\"properties\":{}}",
        },
    ];

    public IReadOnlyList<AICommandDescriptor> List() => [.. inner.List(), .. Descriptors];

    public AICommandDescriptor? Find(string name) =>
        Descriptors.FirstOrDefault(d => d.Name == name) ?? inner.Find(name);

    /// <summary>
    /// The generic schema check first, then the contract the tool itself enforces, so a call the
    /// tool would refuse is refused before it is sent.
    /// </summary>
    public static string? Validate(string source, JsonElement arguments)
    {
        var generic = SuperCodeMcpSchema.Validate(source, arguments);
        if (generic != null) return generic;
        try
        {
            if (source == FuturesSchema) EvidenceToolContracts.ParseFutures(arguments);
            else EvidenceToolContracts.ParseClaims(arguments);
            return null;
        }
        catch (ArgumentException error)
        {
            return "arguments：" + error.Message;
        }
    }
}
