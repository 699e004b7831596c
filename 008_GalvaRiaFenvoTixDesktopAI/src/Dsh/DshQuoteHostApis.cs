/*
 * Builds the list of quote host request APIs. Several APIs share one block source, one trend
 * source, and one online predicate that treats a missing realtime feed as online. The core is
 * passed with a null-forgiving operator, so a null core reaches every source.
 */
using GalvaRia.Interface.Quote;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh
{
    internal static class DshQuoteHostApis
    {
        internal static IReadOnlyList<IDshHostRequestApi> Create(
            IQuoteDataCore? core, IDshRealtimeFeed? realtime)
        {
            Func<bool> online = () => realtime == null || realtime.IsOnline;
            var blocks = new DshQuoteBlockSource(core!, online);
            var trendSource = new DshQuoteTrendTickSource(core!);
            var windowSource = new DshQuoteWindowDataSource(core!);
            var apis = new List<IDshHostRequestApi>
            {
                new DshSearchBlocksApi(blocks),
                new DshSortDataApi(blocks),
                new DshIndustryBreadthApi(core!, online),
                new DshHostCandleApi(
                    new DshQuoteCandleSource(core!, realtime)),
            };
            // The same trend source is passed in for three separate roles of
            // DshHostTrendTick.Create.
            apis.AddRange(DshHostTrendTick.Create(trendSource, trendSource, online,
                trendSource));
            apis.AddRange(DshPublicStockApis.Create(core!, blocks, online));
            apis.AddRange(DshHostWindowData.Create(windowSource, online));
            return apis.AsReadOnly();
        }
    }
}
