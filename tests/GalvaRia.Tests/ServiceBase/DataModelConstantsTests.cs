/*
 * Eight threads ask DataModelConstants.GetQuoteField for the same 20,000 unknown ids at the same
 * time, starting at 4,000,000,000. The last id stays below uint.MaxValue. For every id, all
 * threads must receive the very same QuoteField instance, so concurrent creation must not hand out
 * duplicates.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using Xunit;

namespace GalvaRia.Tests.ServiceBase;

public class DataModelConstantsTests
{
    [Fact]
    public void ThreadsAskingForTheSameUnknownFieldsAllGetTheOneCachedField()
    {
        const uint firstId = 4_000_000_000;
        const int count = 20_000;
        var results = new QuoteField[8][];
        Parallel.For(0, results.Length, new ParallelOptions { MaxDegreeOfParallelism = results.Length }, thread =>
        {
            results[thread] = new QuoteField[count];
            for (var i = 0; i < count; i++)
                results[thread][i] = DataModelConstants.GetQuoteField(firstId + (uint)i, 2);
        });

        for (var i = 0; i < count; i++)
            Assert.All(results, fields => Assert.Same(results[0][i], fields[i]));
    }
}
