/*
 * Builds the JSON body for modifying a nested condition order. Serialize copies the order numbers,
 * investor key and id, and nest type from the argument into a ModifyPayload. It turns each leg of
 * arg.Items into a NestItem through ToItem and then serializes the whole payload with the shared
 * options. Null strings become empty strings, and a null nest type falls back to
 * "NestConditionType_OpenAndStop". The private payload classes exist only to fix the snake_case
 * property names written to the wire.
 */
using GalvaRia.Model;
using GalvaRia.Interface.Trade;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.TradeCenter.ConditionOrders;

internal static class ConditionNestModifySerializer
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    internal static string Serialize(ConditionNestModifyArg arg, ulong investorKey, string investorId)
    {
        // The one resolved id goes into the payload and into every item, so a null id gives empty
        // strings at both levels rather than a mix.
        var resolvedInvestorId = investorId ?? string.Empty;
        // PreOrderNo is written as order_no and OrderNo as condition_order_no, so the two argument
        // fields cross over on the wire.
        var payload = new ModifyPayload
        {
            OrderNo = arg.PreOrderNo ?? string.Empty,
            ConditionOrderNo = arg.OrderNo ?? string.Empty,
            InvestorKey = investorKey,
            InvestorId = resolvedInvestorId,
            NestType = arg.NestType ?? "NestConditionType_OpenAndStop"
        };

        // Item order is kept: condition_items lists legs in the same order as arg.Items.
        foreach (var item in arg.Items)
            payload.ConditionItems.Add(ToItem(item, resolvedInvestorId));

        return JsonSerializer.Serialize(payload, Options);
    }

    /// <summary>
    /// Enum-like fields are cast to the numeric codes the JSON carries, and null text fields become
    /// empty strings. Action, QsId and WtId are not set here, so every item is written with action
    /// "modify" and empty qsid and wtid.
    /// </summary>
    private static NestItem ToItem(ConditionInsertArg arg, string investorId) =>
        new NestItem
        {
            InvestorId = investorId,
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

    /// <summary>
    /// Top-level request shape. The JSON names come from the attributes, not from the property
    /// names.
    /// </summary>
    private sealed class ModifyPayload
    {
        [JsonPropertyName("order_no")]
        public string OrderNo { get; set; } = string.Empty;

        [JsonPropertyName("condition_order_no")]
        public string ConditionOrderNo { get; set; } = string.Empty;

        [JsonPropertyName("investor_key")]
        public ulong InvestorKey { get; set; }

        [JsonPropertyName("investor_id")]
        public string InvestorId { get; set; } = string.Empty;

        [JsonPropertyName("condition_items")]
        public List<NestItem> ConditionItems { get; set; } = new List<NestItem>();

        [JsonPropertyName("nest_type")]
        public string NestType { get; set; } = string.Empty;
    }

    /// <summary>
    /// One leg of the nested order as it appears under condition_items.
    /// </summary>
    private sealed class NestItem
    {
        [JsonPropertyName("action")]
        public string Action { get; set; } = "modify";

        [JsonPropertyName("qsid")]
        public string QsId { get; set; } = string.Empty;

        [JsonPropertyName("wtid")]
        public string WtId { get; set; } = string.Empty;

        [JsonPropertyName("investor_id")]
        public string InvestorId { get; set; } = string.Empty;

        [JsonPropertyName("instrument_id")]
        public string InstrumentId { get; set; } = string.Empty;

        [JsonPropertyName("exchange_id")]
        public string ExchangeId { get; set; } = string.Empty;

        [JsonPropertyName("instrument_type")]
        public uint InstrumentType { get; set; }

        [JsonPropertyName("direction")]
        public int Direction { get; set; }

        [JsonPropertyName("comb_offset_flag")]
        public string CombOffsetFlag { get; set; } = string.Empty;

        [JsonPropertyName("order_price_type")]
        public int OrderPriceType { get; set; }

        [JsonPropertyName("limit_price")]
        public double LimitPrice { get; set; }

        /// <summary>
        /// The Volume property is written under the name volume_total_original.
        /// </summary>
        [JsonPropertyName("volume_total_original")]
        public int Volume { get; set; }

        [JsonPropertyName("valid_period_count")]
        public int ValidPeriodCount { get; set; }

        [JsonPropertyName("condition_type")]
        public int ConditionType { get; set; }

        [JsonPropertyName("condition")]
        public string Condition { get; set; } = string.Empty;

        [JsonPropertyName("slideprice_type")]
        public int SlidePriceType { get; set; }

        [JsonPropertyName("slide_value")]
        public double SlideValue { get; set; }

        [JsonPropertyName("stop_loss_type")]
        public int StopLossType { get; set; }

        [JsonPropertyName("base_price_type")]
        public int BasePriceType { get; set; }

        [JsonPropertyName("price_difference")]
        public double PriceDifference { get; set; }
    }
}
