/*
 * Builds real-time quote snapshots for a batch of securities by asking the quote core for one
 * field list that covers every security in the batch. A second request fetches option Greeks for
 * any option securities, and its data is merged into each snapshot. Reply rows are matched back to
 * the caller's security metadata by the security's string form. The two public entry points differ
 * only in whether best bid/ask level-1 fields are requested. Missing or unparseable quote values
 * become null, or fall back to the latest price or the caller's metadata.
 */
using System.Globalization;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities;

public sealed class MarketRealtimeQuotePort : IMarketRealtimeQuotePort
{
   private readonly IQuoteDataCore _quoteDataCore;

   public MarketRealtimeQuotePort(IQuoteDataCore quoteDataCore)
   {
      _quoteDataCore = quoteDataCore;
   }

   /// <summary>
   /// Returns snapshots without level-1 bid/ask data; those snapshot fields stay null because the
   /// fields are never requested.
   /// </summary>
   public async Task<IReadOnlyList<MarketRealtimeSnapshot>> GetSnapshotsAsync(
      IReadOnlyList<MarketSecuritySnapshot> securities,
      CancellationToken cancellationToken = default)
   {
      return await GetSnapshotsCoreAsync(securities, false, cancellationToken).ConfigureAwait(false);
   }

   /// <summary>
   /// Same as GetSnapshotsAsync, but also requests bid_price_1, ask_price_1, bid_count_1 and
   /// ask_count_1.
   /// </summary>
   public async Task<IReadOnlyList<MarketRealtimeSnapshot>> GetSnapshotsWithLiquidityAsync(
      IReadOnlyList<MarketSecuritySnapshot> securities,
      CancellationToken cancellationToken = default)
   {
      return await GetSnapshotsCoreAsync(securities, true, cancellationToken).ConfigureAwait(false);
   }

   private async Task<IReadOnlyList<MarketRealtimeSnapshot>> GetSnapshotsCoreAsync(
      IReadOnlyList<MarketSecuritySnapshot> securities,
      bool includeLiquidity,
      CancellationToken cancellationToken)
   {
      // The token is not passed to the quote core, so cancellation is only checked before and
      // after each awaited request.
      cancellationToken.ThrowIfCancellationRequested();
      var targets = securities.Select(item => item.Security).ToList();
      if (targets.Count == 0)
      {
         return Array.Empty<MarketRealtimeSnapshot>();
      }

      // One option in the batch adds the option fields to the request for every security, because
      // a single field list is sent for the whole batch.
      bool hasOption = securities.Any(IsOptionSecurity);
      var fields = BuildRealtimeFields(securities, hasOption, includeLiquidity);
      var reply = await _quoteDataCore.RequestRealtimeV2(targets, fields).ConfigureAwait(false);
      var replyData = reply.data;
      cancellationToken.ThrowIfCancellationRequested();
      // An empty realtime reply ends the call here, so option Greeks are not requested for a batch
      // that produced no quotes.
      if (replyData.Count == 0)
      {
         return Array.Empty<MarketRealtimeSnapshot>();
      }

      // Distinct keeps a security that is listed twice from being sent twice in the Greeks
      // request.
      var optionTargets = securities
         .Where(IsOptionSecurity)
         .Select(item => item.Security)
         .Distinct()
         .ToList();
      var optionArgData = await RequestOptionArgDataAsync(optionTargets, cancellationToken).ConfigureAwait(false);

      // Keys are the security's string form, compared case-insensitively; if the caller passed
      // duplicates, the first entry's metadata wins.
      var securityLookup = securities
         .GroupBy(item => item.Security.ToString(), StringComparer.OrdinalIgnoreCase)
         .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

      var result = new List<MarketRealtimeSnapshot>();
      // Output follows the order of the reply, not the input, and has one entry per reply row that
      // matches a requested security; rows that match none are dropped.
      foreach ((var security, var values) in replyData)
      {
         if (!securityLookup.TryGetValue(security.ToString(), out var info))
         {
            continue;
         }

         result.Add(CreateSnapshot(security, info, values, optionArgData));
      }

      return result;
   }

   /// <summary>
   /// Starts from a fixed base list and adds, for each security, the change-percentage field and
   /// reference-price fields its display strategy needs; the requested set keeps each field in the
   /// list once.
   /// </summary>
   private static List<QuoteField> BuildRealtimeFields(
      IReadOnlyList<MarketSecuritySnapshot> securities,
      bool includeOptionFields,
      bool includeLiquidity)
   {
      var fields = new List<QuoteField>
      {
         QuoteFields.security_name,
         QuoteFields.date_time,
         QuoteFields.latest,
         QuoteFields.rise_percentage,
         QuoteFields.open,
         QuoteFields.high,
         QuoteFields.low,
         QuoteFields.transaction_volume,
         QuoteFields.transaction_amount,
         QuoteFields.position,
         QuoteFields.upperlim,
         QuoteFields.lowerlim
      };
      var requested = new HashSet<QuoteField>(fields);

      foreach (var info in securities)
      {
         var strategy = RiseFallReferenceResolver.GetDisplayStrategy(info.Security);
         AddField(fields, requested, RiseFallReferenceResolver.GetRisePercentageField(strategy));
         foreach (var referenceField in GetReferencePriceFields(strategy))
         {
            AddField(fields, requested, referenceField);
         }
      }

      if (includeOptionFields)
      {
         // These go in without the duplicate check because no earlier step adds option fields.
         fields.Add(QuoteFields.option_callput_flag);
         fields.Add(QuoteFields.option_exercise_price);
         fields.Add(QuoteFields.option_expire_day);
         fields.Add(QuoteFields.option_exercise_day);
      }

      if (includeLiquidity)
      {
         AddField(fields, requested, QuoteFields.bid_price_1);
         AddField(fields, requested, QuoteFields.ask_price_1);
         AddField(fields, requested, QuoteFields.bid_count_1);
         AddField(fields, requested, QuoteFields.ask_count_1);
      }

      return fields;
   }

   /// <summary>
   /// Gives the prices CreateSnapshot needs to label the change reference; for example,
   /// OpenPreferred asks for open, pre_settlement and prev_close, and any unlisted strategy asks
   /// only for prev_close.
   /// </summary>
   private static QuoteField[] GetReferencePriceFields(RiseFallReferenceStrategy strategy)
   {
      return strategy switch
      {
         RiseFallReferenceStrategy.SettlementPreferred => new[]
         {
            QuoteFields.pre_settlement,
            QuoteFields.prev_close
         },
         RiseFallReferenceStrategy.OpenOnly => new[] { QuoteFields.open },
         RiseFallReferenceStrategy.OpenPreferred => new[]
         {
            QuoteFields.open,
            QuoteFields.pre_settlement,
            QuoteFields.prev_close
         },
         _ => new[] { QuoteFields.prev_close }
      };
   }

   /// <summary>
   /// Appends the field only when the set has not seen it, which keeps the list order while
   /// removing duplicates.
   /// </summary>
   private static void AddField(List<QuoteField> fields, HashSet<QuoteField> requested, QuoteField field)
   {
      if (requested.Add(field))
      {
         fields.Add(field);
      }
   }

   private async Task<Dictionary<Security, Dictionary<QuoteField, object?>>> RequestOptionArgDataAsync(
      IReadOnlyList<Security> optionTargets,
      CancellationToken cancellationToken)
   {
      // With no option securities, the Greeks request is skipped entirely.
      if (optionTargets.Count == 0)
      {
         return new Dictionary<Security, Dictionary<QuoteField, object?>>();
      }

      try
      {
         cancellationToken.ThrowIfCancellationRequested();
         var reply = await _quoteDataCore.RequestOptionArg(
            optionTargets,
            new[]
            {
               QuoteFields.implied_volatility,
               QuoteFields.delta,
               QuoteFields.gamma,
               QuoteFields.rho,
               QuoteFields.theta,
               QuoteFields.vega
            }).ConfigureAwait(false);
         cancellationToken.ThrowIfCancellationRequested();
         return reply.data;
      }
      catch (OperationCanceledException)
      {
         throw;
      }
      catch (Exception ex)
      {
         LogHelper.Quote.LogError($"[MarketRealtimeQuotePort] option arg fields unavailable: securities={optionTargets.Count} {ex}");
         return new Dictionary<Security, Dictionary<QuoteField, object?>>();
      }
   }

   private static MarketRealtimeSnapshot CreateSnapshot(
      Security security,
      MarketSecuritySnapshot info,
      IReadOnlyDictionary<QuoteField, object?> values,
      IReadOnlyDictionary<Security, Dictionary<QuoteField, object?>> optionArgData)
   {
      // optionValues stays null for non-options or when the Greeks request failed; GetDouble
      // returns null for a null map.
      _ = optionArgData.TryGetValue(security, out var optionValues);
      // Without a latest price the snapshot carries 0.0, and open, high and low below fall back to
      // this value when their own fields are missing.
      var latest = GetDouble(values, QuoteFields.latest) ?? 0.0;
      var upper = GetDouble(values, QuoteFields.upperlim);
      var lower = GetDouble(values, QuoteFields.lowerlim);
      var name = GetString(values, QuoteFields.security_name) ?? info.Name;
      var referenceStrategy = RiseFallReferenceResolver.GetDisplayStrategy(security);
      var risePercentage = GetDouble(values, RiseFallReferenceResolver.GetRisePercentageField(referenceStrategy));
      // A reference label is set only when the strategy-specific change field has a value; if only
      // the generic rise_percentage is present, the snapshot uses it with a null reference.
      var riseReference = risePercentage is null
         ? null
         : QuoteChangeReferenceMapper.ToWireName(RiseFallReferenceResolver.GetReferenceKind(
            QuoteChangeReferenceMapper.ToReferencePrice(GetDouble(values, QuoteFields.prev_close)),
            QuoteChangeReferenceMapper.ToReferencePrice(GetDouble(values, QuoteFields.pre_settlement)),
            QuoteChangeReferenceMapper.ToReferencePrice(GetDouble(values, QuoteFields.open)),
            referenceStrategy));

      return new MarketRealtimeSnapshot(
         security,
         string.IsNullOrWhiteSpace(name) ? info.Name : name,
         latest,
         GetDouble(values, QuoteFields.open) ?? latest,
         GetDouble(values, QuoteFields.high) ?? latest,
         GetDouble(values, QuoteFields.low) ?? latest,
         risePercentage ?? GetDouble(values, QuoteFields.rise_percentage),
         GetDouble(values, QuoteFields.transaction_volume),
         GetDouble(values, QuoteFields.position),
         riseReference,
         GetOptionType(values),
         GetDouble(values, QuoteFields.option_exercise_price),
         GetString(values, QuoteFields.option_expire_day) ?? GetString(values, QuoteFields.option_exercise_day),
         GetDouble(optionValues, QuoteFields.implied_volatility),
         GetDouble(optionValues, QuoteFields.delta),
         GetDouble(optionValues, QuoteFields.gamma),
         GetDouble(optionValues, QuoteFields.rho),
         GetDouble(optionValues, QuoteFields.theta),
         GetDouble(optionValues, QuoteFields.vega),
         upper,
         lower,
         QuotePriceLimitStatusResolver.Resolve(security, latest, upper, lower),
         GetDouble(values, QuoteFields.bid_price_1),
         GetDouble(values, QuoteFields.ask_price_1),
         GetDouble(values, QuoteFields.bid_count_1),
         GetDouble(values, QuoteFields.ask_count_1),
         GetDouble(values, QuoteFields.transaction_amount),
         QuoteEffectiveTimeParser.Parse(values));
   }

   private static bool IsOptionSecurity(MarketSecuritySnapshot info)
   {
      // Matches both general option markets and stock option markets.
      return info.Security.Market.IsOption() || info.Security.Market.IsStockOption();
   }

   /// <summary>
   /// Turns the call/put flag into a label: " c " or "Call" gives "call", "P" or "PUT" gives "put",
   /// any other non-blank value is returned trimmed and upper-cased, and blank or missing gives
   /// null.
   /// </summary>
   private static string? GetOptionType(IReadOnlyDictionary<QuoteField, object?> values)
   {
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
   /// Turns a quote value into a double: a FieldValue that reads as NaN gives null, boxed double,
   /// float, int and long convert directly, and a string is parsed in the invariant culture with
   /// NumberStyles.Any, so "1,234.5" gives 1234.5; any other type gives null.
   /// </summary>
   private static double? GetDouble(IReadOnlyDictionary<QuoteField, object?>? values, QuoteField field)
   {
      if (values is null || !values.TryGetValue(field, out var raw) || raw is null)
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
         double d => d,
         float f => f,
         int i => i,
         long l => l,
         string s when double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) => parsed,
         _ => null
      };
   }

   private static string? GetString(IReadOnlyDictionary<QuoteField, object?> values, QuoteField field)
   {
      if (values is null || !values.TryGetValue(field, out var raw) || raw is null)
      {
         return null;
      }

      // FieldValue instances use their own string conversion, and any other object uses ToString.
      return raw is FieldValue fieldValue ? fieldValue.ValueAsString() : raw.ToString();
   }
}
