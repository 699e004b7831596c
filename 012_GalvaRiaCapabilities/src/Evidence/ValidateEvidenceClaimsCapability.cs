/*
 * Runs claim validation as a read-only client capability. ExecuteAsync first checks the claim list
 * with EvidenceClaimRules.TryValidateInput, then runs EvidenceClaimRules.Validate with a lookup
 * that asks the receipt port for each evidence ID on behalf of the caller. It turns the result's
 * status into a summary line. All work runs synchronously, and both exits return already completed
 * tasks.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Evidence
{
    public sealed class ValidateEvidenceClaimsCapability : ClientCapabilityBase<ValidateEvidenceClaimsCapabilityRequest>
    {
        private readonly IResearchEvidenceReceiptPort _evidenceReceiptPort;

        /// <summary>
        /// OutputSchema repeats the JsonPropertyName values of EvidenceClaimValidationResult and
        /// EvidenceClaimCheck, so renaming one needs a matching edit here. Both status fields allow
        /// only verified, unverified or mismatch.
        /// </summary>
        public override CapabilityDescriptor Descriptor { get; } = new CapabilityDescriptor(
            Id: "evidence_validate_claims",
            DisplayName: "结构化证据校验",
            Category: "evidence",
            Risk: CapabilityRisk.ReadOnly,
            RequiresConfirmation: false,
            Description: "确定性校验 claims 的数值、单位、期间、生效时点与标的是否与可信证据一致。reference.evidenceId 引用 futures_get_market_evidence 或 equity_get_deep_research_evidence（issueEvidenceId=true）签发的 sourceEvidenceId，locator 沿用叶级 locator。claims[].unit 省略或 null 表示不声明；来源也未声明时只比较原值并标 unitStatus=source_undeclared。证据缺失、过期或不属于当前调用方时返回 unverified。不校验自由正文，不访问网络，不写状态。",
            Examples: new[]
            {
                "核对报告中螺纹主力最新价 3521 是否与刚取得的行情证据一致",
                "校验深度研究报告里的营业收入数值与证据 locator 是否一致"
            },
            OutputSchema: "{\n" +
                "  \"type\": \"object\",\n" +
                "  \"required\": [\"status\", \"claims\", \"errors\", \"gaps\"],\n" +
                "  \"properties\": {\n" +
                "    \"status\": { \"type\": \"string\", \"enum\": [\"verified\", \"unverified\", \"mismatch\"] },\n" +
                "    \"claims\": {\n" +
                "      \"type\": \"array\",\n" +
                "      \"items\": {\n" +
                "        \"type\": \"object\",\n" +
                "        \"required\": [\"index\", \"status\", \"errors\", \"missing\"],\n" +
                "        \"properties\": {\n" +
                "          \"index\": { \"type\": \"integer\" },\n" +
                "          \"status\": { \"type\": \"string\", \"enum\": [\"verified\", \"unverified\", \"mismatch\"] },\n" +
                "          \"errors\": { \"type\": \"array\", \"items\": { \"type\": \"string\" } },\n" +
                "          \"missing\": { \"type\": \"array\", \"items\": { \"type\": \"string\" } },\n" +
                "          \"unitStatus\": { \"type\": \"string\" }\n" +
                "        }\n" +
                "      }\n" +
                "    },\n" +
                "    \"errors\": { \"type\": \"array\", \"items\": { \"type\": \"string\" } },\n" +
                "    \"gaps\": { \"type\": \"array\", \"items\": { \"type\": \"string\" } }\n" +
                "  }\n" +
                "}");

        /// <summary>
        /// A null port is not rejected here. It is absorbed by the null-conditional call at lookup
        /// time.
        /// </summary>
        public ValidateEvidenceClaimsCapability(IResearchEvidenceReceiptPort evidenceReceiptPort)
        {
            _evidenceReceiptPort = evidenceReceiptPort;
        }

        public override Task<CapabilityResult> ExecuteAsync(
            ValidateEvidenceClaimsCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // Input is checked before any lookup, so a malformed list fails the whole call with
            // invalid_claims instead of producing per-claim results.
            if (!EvidenceClaimRules.TryValidateInput(request.Claims, out var inputGap))
                return Task.FromResult(CapabilityResult.Fail("invalid_claims", inputGap));

            // Lookups pass context.Caller so evidence is resolved for the current caller. If the
            // port is null or Find returns null, the fallback lookup carrying
            // trusted_evidence_store_unavailable is used, and Validate never receives null.
            var result = EvidenceClaimRules.Validate(request.Claims, evidenceId => _evidenceReceiptPort?.Find(evidenceId, context.Caller)
                ?? new ResearchEvidenceLookup(null, "trusted_evidence_store_unavailable"), cancellationToken);
            // Any status other than verified or mismatch, including unverified, gets the
            // cannot-be-verified summary. Even a mismatch returns Ok, with the full result as
            // payload.
            var summary = result.Status switch
            {
                "verified" => "全部声明与可信证据一致",
                "mismatch" => "存在与可信证据不一致的声明",
                _ => "存在无法用可信证据核实的声明"
            };
            return Task.FromResult(CapabilityResult.Ok(summary, result));
        }
    }
}
