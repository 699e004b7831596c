using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Reads the time a realtime quote took effect from its date_time field. The field holds legacy
/// Unix seconds counted on Beijing wall time (see TimeHelper.FromLegacyUnixSeconds), so the result
/// carries a +08:00 offset. A missing, non-positive or out-of-range value gives null.
/// </summary>
internal static class QuoteEffectiveTimeParser
{
    private static readonly TimeSpan BeijingOffset = TimeSpan.FromHours(8);

    public static DateTimeOffset? Parse(IReadOnlyDictionary<QuoteField, object?>? values)
    {
        if (values is null || !values.TryGetValue(QuoteFields.date_time, out var raw) || raw is null)
        {
            return null;
        }

        long seconds = raw switch
        {
            FieldValue fieldValue => fieldValue.ValueAsInt64(),
            long value => value,
            int value => value,
            string text when long.TryParse(text, out var parsed) => parsed,
            _ => 0L
        };
        if (seconds <= 0)
        {
            return null;
        }

        try
        {
            var wallTime = DateTime.SpecifyKind(TimeHelper.FromLegacyUnixSeconds(seconds), DateTimeKind.Unspecified);
            return new DateTimeOffset(wallTime, BeijingOffset);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
