/*
 * Sorts five local securities descending on QuoteFields.ETF_ZJZ with a paged request and checks
 * that two securities come back while the total still reports five.
 */
using GalvaRia.Business.SecurityRequests;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using Xunit;

namespace GalvaRia.Tests.Business;

public class BlockSecurityRequestManagerTests
{
    [Fact]
    public async Task AForbiddenSortFieldPageReportsTheWholeListAsItsTotal()
    {
        var securities = new List<Security>
        {
            new("USHA", "600000"), new("USHA", "600001"), new("USHA", "600002"), new("USHA", "600003"), new("USHA", "600004")
        };

        var reply = await BlockSecurityRequestManager.GetSortLocalSecurities(securities, new SortArgs(0, 2, SortOrder.Descending, QuoteFields.ETF_ZJZ));

        // The page size and the total are counted separately, so a short page still reports the
        // whole input list.
        Assert.Equal(2, reply.securities.Count);
        Assert.Equal(5, reply.total);
    }
}
