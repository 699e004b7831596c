/*
 * Turns a list of security descriptors into realtime quote snapshots. It makes one batch request
 * for realtime fields and, when any input is an option, a second batch request for option argument
 * fields such as implied volatility and the greeks. GetSnapshotsAsync runs the flow: it builds the
 * field list, requests realtime data, then requests option data. It then pairs each returned
 * security with its input descriptor and hands both to CreateSnapshot. The GetDouble and GetString
 * helpers read loosely typed values and return null when a value is missing, so snapshot fields
 * can fall back to other values.
 */
using System.Runtime.InteropServices;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Business-side market port implementation. Keeps Quote Core and UI out of Capability Core.
/// </summary>
public sealed class MarketRealtimeQuotePort : IMarketRealtimeQuotePort
{
    /// <summary>
    /// Both the realtime request and the option argument request go through this one instance.
    /// </summary>
    private readonly IQuoteDataCore _quoteDataCore;

    public MarketRealtimeQuotePort(IQuoteDataCore quoteDataCore)
    {
        _quoteDataCore = quoteDataCore;
    }

    /// <summary>
    /// Results follow the order of the reply, not the input. A returned security with no matching
    /// descriptor is dropped. An empty input or an empty reply returns an empty list, and the
    /// option request is never made.
    /// </summary>
    public async Task<IReadOnlyList<MarketRealtimeSnapshot>> GetSnapshotsAsync(
        IReadOnlyList<MarketSecuritySnapshot> securities,
        CancellationToken cancellationToken = default)
    {
        // The token is only checked between steps, because neither quote request takes it.
        cancellationToken.ThrowIfCancellationRequested();

        var targets = securities.Select(item => item.Security).ToList();
        if (targets.Count == 0)
        {
            return [];
        }

        // Option fields are added to the whole batch when any input is an option, so non-option
        // rows are asked for them too.
        var fields = BuildRealtimeFields(securities.Any(IsOptionSecurity));
        var response = await _quoteDataCore.RequestRealtimeV2(targets, fields).ConfigureAwait(false);
        var replyData = response.data;
        cancellationToken.ThrowIfCancellationRequested();

        if (replyData.Count == 0)
        {
            return [];
        }

        var optionTargets = securities
            .Where(IsOptionSecurity)
            .Select(item => item.Security)
            .Distinct()
            .ToList();
        // A failed option request yields an empty dictionary, so the greeks come back null and the
        // whole call still succeeds.
        var optionArgData = await RequestOptionArgDataAsync(optionTargets, cancellationToken).ConfigureAwait(false);
        // Keyed by the security's string form, ignoring case, and the first descriptor wins on
        // duplicates. The lookup below uses the same string form, so matching does not depend on
        // Security equality.
        var infoBySecurity = securities
            .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var results = new List<MarketRealtimeSnapshot>();
        foreach (var (security, values) in replyData)
        {
            if (!infoBySecurity.TryGetValue(security.ToString(), out var info))
            {
                continue;
            }

            results.Add(CreateSnapshot(security, info, values, optionArgData));
        }

        return results;
    }

    private static List<QuoteField> BuildRealtimeFields(bool includeOptionFields)
    {
        List<QuoteField> fields = [
            QuoteFields.security_name,
            QuoteFields.latest,
            QuoteFields.rise_percentage,
            QuoteFields.rise_amount,
            QuoteFields.open,
            QuoteFields.high,
            QuoteFields.low,
            QuoteFields.transaction_volume,
            QuoteFields.position
        ];
        if (includeOptionFields)
        {
            fields.Add(QuoteFields.option_callput_flag);
            fields.Add(QuoteFields.option_exercise_price);
            fields.Add(QuoteFields.option_expire_day);
            fields.Add(QuoteFields.option_exercise_day);
        }
        return fields;
    }

    private async Task<Dictionary<Security, Dictionary<QuoteField, object>>> RequestOptionArgDataAsync(
        IReadOnlyList<Security> optionTargets,
        CancellationToken cancellationToken)
    {
        if (optionTargets.Count == 0)
        {
            return [];
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only options reach this call. Its result is keyed by Security itself, not by string.
            var response = await _quoteDataCore.RequestOptionArg(optionTargets, [
                QuoteFields.implied_volatility,
                QuoteFields.delta,
                QuoteFields.gamma,
                QuoteFields.rho,
                QuoteFields.theta,
                QuoteFields.vega
            ]).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return response.data;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation is not logged and swallowed by the general catch
            // below.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged with the target count, and then the snapshots proceed
            // without option arguments.
            LogHelper.Quote.LogError($"[MarketRealtimeQuotePort] option arg fields unavailable: securities={optionTargets.Count} {ex}");
            return [];
        }
    }

    private static MarketRealtimeSnapshot CreateSnapshot(
        Security security,
        MarketSecuritySnapshot info,
        IReadOnlyDictionary<QuoteField, object> values,
        IReadOnlyDictionary<Security, Dictionary<QuoteField, object>> optionArgData)
    {
        // Non-options, and options whose request failed, leave optionArgValues null. GetDouble
        // accepts a null dictionary and returns null for each greek.
        optionArgData.TryGetValue(security, out var optionArgValues);
        // A missing latest price becomes 0, and open, high and low fall back to it. For example,
        // latest 12.5 with no high gives a high of 12.5, and with no latest all four are 0.
        var last = GetDouble(values, QuoteFields.latest) ?? 0D;
        // The descriptor's name is used both when the field is missing and when it is blank.
        var name = GetString(values, QuoteFields.security_name) ?? info.Name;
        return new MarketRealtimeSnapshot(
            security,
            string.IsNullOrWhiteSpace(name) ? info.Name : name,
            last,
            GetDouble(values, QuoteFields.open) ?? last,
            GetDouble(values, QuoteFields.high) ?? last,
            GetDouble(values, QuoteFields.low) ?? last,
            GetDouble(values, QuoteFields.rise_percentage),
            GetDouble(values, QuoteFields.transaction_volume),
            GetDouble(values, QuoteFields.position),
            GetOptionType(values),
            GetDouble(values, QuoteFields.option_exercise_price),
            GetString(values, QuoteFields.option_expire_day) ??
                GetString(values, QuoteFields.option_exercise_day),
            GetDouble(optionArgValues, QuoteFields.implied_volatility),
            GetDouble(optionArgValues, QuoteFields.delta),
            GetDouble(optionArgValues, QuoteFields.gamma),
            GetDouble(optionArgValues, QuoteFields.rho),
            GetDouble(optionArgValues, QuoteFields.theta),
            GetDouble(optionArgValues, QuoteFields.vega));
    }

    private static bool IsOptionSecurity(MarketSecuritySnapshot info)
        => info.Security.Market.IsOption() || info.Security.Market.IsStockOption();

    private static string? GetOptionType(IReadOnlyDictionary<QuoteField, object> values)
    {
        // Trimmed and uppercased, so " c " maps to "call". Other non-blank codes pass through
        // uppercased, and a blank or missing code gives null.
        var value = GetString(values, QuoteFields.option_callput_flag)?.Trim().ToUpperInvariant();
        return value switch
        {
            "C" or "CALL" => "call",
            "P" or "PUT" => "put",
            _ when !string.IsNullOrWhiteSpace(value) => value,
            _ => null
        };
    }

    /// <summary>
    /// The dictionary is nullable because option argument values may be absent. A NaN from a
    /// FieldValue counts as missing.
    /// </summary>
    private static double? GetDouble(IReadOnlyDictionary<QuoteField, object>? values, QuoteField field)
    {
        if (values == null || !values.TryGetValue(field, out var raw) || raw == null)
        {
            return null;
        }

        if (raw is FieldValue fieldValue)
        {
            var value = fieldValue.ValueAsDouble();
            return double.IsNaN(value) ? null : value;
        }

        return raw switch
        {
            double number => number,
            float number => number,
            int number => number,
            long number => number,
            string text when double.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value) => value,
            _ => null
        };
    }

    /// <summary>
    /// The null check on values is kept even though the parameter is declared non-nullable.
    /// </summary>
    private static string? GetString(IReadOnlyDictionary<QuoteField, object> values, QuoteField field)
    {
        if (values == null || !values.TryGetValue(field, out var raw) || raw == null)
        {
            return null;
        }

        return raw is FieldValue fieldValue ? fieldValue.ValueAsString() : raw.ToString();
    }
}
