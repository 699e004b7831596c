/*
 * Builds the JSON insert payload for a combined (nested) condition order from a
 * ConditionNestInsertArg. Each item in arg.Items becomes one "new" condition item stamped with the
 * same qsId and wtId. Null strings become empty, and model enums are written as their integer
 * values.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Model;

namespace GalvaRia.TradeAdapter.ConditionOrders
{
    /// <summary>
    /// 组合条件单插入参数序列化。
    /// </summary>
    internal static class ConditionNestSerializer
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Falls back to "NestConditionType_OpenAndStop" when NestType is null. Items are
        /// serialised in the order arg.Items enumerates them.
        /// </summary>
        internal static string Serialize(ConditionNestInsertArg arg, ulong investorKey, string qsId, string wtId)
        {
            var payload = new NestPayload
            {
                InvestorKey = investorKey,
                InvestorId = arg.InvestorId ?? string.Empty,
                BrokerId = arg.BrokerId ?? string.Empty,
                NestType = arg.NestType ?? "NestConditionType_OpenAndStop"
            };
            // arg.Items is enumerated without a null check.
            foreach (var item in arg.Items)
            {
                payload.ConditionItems.Add(ToItem(item, qsId, wtId));
            }
            return JsonSerializer.Serialize(payload, Options);
        }

        /// <summary>
        /// Direction, order price type, instrument type, condition type and slide price type are
        /// sent as numeric enum values. ConditionNativeMapper, by contrast, parses these fields
        /// from named strings in incoming snapshots.
        /// </summary>
        private static NestItem ToItem(ConditionInsertArg arg, string qsId, string wtId)
        {
            return new NestItem
            {
                Action = "new",
                QsId = qsId ?? string.Empty,
                WtId = wtId ?? string.Empty,
                InvestorId = arg.InvestorId ?? string.Empty,
                InstrumentId = arg.InstrumentId ?? string.Empty,
                ExchangeId = arg.ExchangeId ?? string.Empty,
                InstrumentType = (uint)arg.InstrumentType,
                Direction = (int)arg.Direction,
                CombOffsetFlag = arg.CombOffsetFlag ?? string.Empty,
                OrderPriceType = (int)arg.OrderPriceType,
                LimitPrice = arg.LimitPrice,
                Volume = (int)arg.Volume,
                ValidPeriodCount = (int)arg.ValidPeriodCount,
                ConditionType = (int)arg.ConditionType,
                Condition = arg.ConditionExpression ?? string.Empty,
                SlidePriceType = (int)arg.SlidePriceType,
                SlideValue = arg.SlideValue,
                StopLossType = arg.StopLossType,
                BasePriceType = arg.BasePriceType,
                PriceDifference = arg.PriceDifference
            };
        }

        /// <summary>
        /// Top-level insert object; JsonPropertyName fixes the snake_case key names.
        /// </summary>
        private sealed class NestPayload
        {
            [JsonPropertyName("investor_key")] public ulong InvestorKey { get; set; }
            [JsonPropertyName("investor_id")] public string InvestorId { get; set; } = string.Empty;
            [JsonPropertyName("broker_id")] public string BrokerId { get; set; } = string.Empty;
            [JsonPropertyName("condition_items")] public List<NestItem> ConditionItems { get; set; } = [];
            [JsonPropertyName("nest_type")] public string NestType { get; set; } = string.Empty;
        }

        /// <summary>
        /// The keys match the ones ConditionNativeMapper.ParseSnapshot reads back, including
        /// volume_total_original and slideprice_type.
        /// </summary>
        private sealed class NestItem
        {
            [JsonPropertyName("action")] public string Action { get; set; } = string.Empty;
            [JsonPropertyName("qsid")] public string QsId { get; set; } = string.Empty;
            [JsonPropertyName("wtid")] public string WtId { get; set; } = string.Empty;
            [JsonPropertyName("investor_id")] public string InvestorId { get; set; } = string.Empty;
            [JsonPropertyName("instrument_id")] public string InstrumentId { get; set; } = string.Empty;
            [JsonPropertyName("exchange_id")] public string ExchangeId { get; set; } = string.Empty;
            [JsonPropertyName("instrument_type")] public uint InstrumentType { get; set; }
            [JsonPropertyName("direction")] public int Direction { get; set; }
            [JsonPropertyName("comb_offset_flag")] public string CombOffsetFlag { get; set; } = string.Empty;
            [JsonPropertyName("order_price_type")] public int OrderPriceType { get; set; }
            [JsonPropertyName("limit_price")] public double LimitPrice { get; set; }
            [JsonPropertyName("volume_total_original")] public int Volume { get; set; }
            [JsonPropertyName("valid_period_count")] public int ValidPeriodCount { get; set; }
            [JsonPropertyName("condition_type")] public int ConditionType { get; set; }
            [JsonPropertyName("condition")] public string Condition { get; set; } = string.Empty;
            [JsonPropertyName("slideprice_type")] public int SlidePriceType { get; set; }
            [JsonPropertyName("slide_value")] public double SlideValue { get; set; }
            [JsonPropertyName("stop_loss_type")] public int StopLossType { get; set; }
            [JsonPropertyName("base_price_type")] public int BasePriceType { get; set; }
            [JsonPropertyName("price_difference")] public double PriceDifference { get; set; }
        }
    }
}
