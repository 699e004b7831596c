/*
 * Checks that the coverage ledger reports a match only when the security is known and every
 * requested field was recorded for it.
 */
using GalvaRia.Widgets.SecurityPaintGrid;
using GalvaRia.Model;
using Xunit;

namespace Widgets.Tests.Layout.Widgets.Controls.SecurityPaintGrid;

/// <summary>
/// 报价表活动滚动快照覆盖账本测试
/// </summary>
public class WidgetActiveScrollSnapshotCoverage_Tests
{
    [Fact]
    public void Covers_allActivelySubscribedFields()
    {
        Security security = new("SH", "600000");
        ActiveScrollSnapshotCoverage coverage = new();
        coverage.Record([security], [new QuoteField(1), new QuoteField(2)]);

        // The fields come in a different order than recorded, but Covers compares ID sets, so the
        // result is still true.
        bool covered = coverage.Covers([security], [new QuoteField(2), new QuoteField(1)]);

        Assert.True(covered);
    }

    [Fact]
    public void Covers_returnsFalseWhenSecurityIsUnknown()
    {
        ActiveScrollSnapshotCoverage coverage = new();
        coverage.Record([new Security("SH", "600000")], [new QuoteField(1)]);

        // A different code means no entry exists for this security.
        bool covered = coverage.Covers([new Security("SH", "600001")], [new QuoteField(1)]);

        Assert.False(covered);
    }

    [Fact]
    public void Covers_returnsFalseWhenFieldIsMissing()
    {
        Security security = new("SH", "600000");
        ActiveScrollSnapshotCoverage coverage = new();
        coverage.Record([security], [new QuoteField(1)]);

        // Field 2 was never recorded, so the request is not covered.
        bool covered = coverage.Covers([security], [new QuoteField(1), new QuoteField(2)]);

        Assert.False(covered);
    }
}
