/*
 * Checks that ResearchValidationRules.Validate grades each claim against evidence receipts from
 * the same run. Each claim's locator is resolved inside the receipt data, and its value and unit
 * are compared with what the receipt holds. The per-claim statuses then roll up into an overall
 * status with separate error and gap lists.
 */
using System.Text.Json;
using GalvaRia.Ai.Runtime;
using Xunit;

namespace GalvaRia.Tests.AiRuntime;

public class ResearchValidationRulesTests
{
    /// <summary>
    /// Builds a claim that cites evidence e1 at a JSON-pointer locator, with a fixed period of
    /// 2025Q4.
    /// </summary>
    private static object Claim(string locator, decimal value, string unit) =>
        new { reference = new { evidenceId = "e1", locator }, value, unit, period = "2025Q4" };

    [Fact]
    public void ClaimsAreCheckedAgainstTheRunsOwnReceiptInTheSourceUnit()
    {
        var data = JsonSerializer.SerializeToElement(new { unit = "亿元", rows = new[] { new { locator = "rev", value = "3", period = "2025Q4" } } });
        // The receipt ties evidence e1 to run1 only, and its rows hold the value as a string.
        var receipts = new[] { new ResearchEvidenceReceipt("e1", "run1", "data", data) };
        var args = JsonSerializer.SerializeToElement(new
        {
            claims = new[]
            {
                // 3 亿元 read in 万元 is 30000; the unit comes from the enclosing scope.
                Claim("/rows/0", 30000, "万元"),
                Claim("/rows/0", 30001, "万元"),
                Claim("/rows/0", 3, "股"),
                Claim("/rows/01", 30000, "万元"),
            }
        });

        // The four claims trace as follows: 30000 万元 equals 3 亿元 and is verified, 30001 is off by
        // one, 股 is the wrong kind of unit, and /rows/01 has a leading zero and resolves to no
        // row.
        var result = ResearchValidationRules.Validate(args, "run1", receipts);

        Assert.Equal(new[] { "verified", "mismatch", "mismatch", "unverified" }, result.claims.Select(c => c.status));
        // One mismatching claim makes the overall status mismatch, even though another claim is
        // only unverified.
        Assert.Equal("mismatch", result.status);
        Assert.Equal(new[] { "value_or_sign_mismatch", "unit_mismatch" }, result.errors);
        Assert.Equal(new[] { "locator_missing_or_ambiguous" }, result.gaps);

        // The same evidence id from another run is no evidence at all.
        var other = ResearchValidationRules.Validate(args, "run2", receipts);
        // Under run2 the receipt is ignored, so no claim can be checked.
        Assert.Equal("unverified", other.status);
        Assert.Equal(new[] { "trusted_evidence_missing" }, other.gaps);
    }
}
