/*
 * Adapts the quote core to the candle-source interface. Availability follows the realtime feed and
 * counts as available when no feed is given. Each request is passed unchanged to
 * DshCandleData.RequestAsync together with the stored core, which may be null.
 */
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh
{
    internal sealed class DshQuoteCandleSource : IDshCandleSource
    {
        private readonly IQuoteDataCore? _core;
        private readonly IDshRealtimeFeed? _realtime;
        public DshQuoteCandleSource(IQuoteDataCore? core, IDshRealtimeFeed? realtime)
        {
            _core = core;
            _realtime = realtime;
        }
        public bool IsAvailable => _realtime == null || _realtime.IsOnline;

        public Task<IReadOnlyList<IReadOnlyDictionary<uint, object>>> RequestAsync(
            Security security, Period period, RightStatus adjustment,
            DshCandleRange range, IReadOnlyList<QuoteField> fields,
            CancellationToken token) => DshCandleData.RequestAsync(
                _core, security, period, adjustment, range, fields, token);
    }
}
