/*
 * Turns a nested condition-order modification into JSON request text, and picks the offset flag
 * string for a condition order. SerializeNestModify copies the argument and each of its items into
 * private payload classes. Their JsonPropertyName attributes fix the wire field names, and one
 * shared options object serializes them. OffsetResolver sends opening orders straight to
 * ConditionProtocolMapper.ToOffsetFlag. For other offsets it first works out the exchange, whether
 * the account counts as simulated and whether to close today, then lets
 * StopOrderPositionRules.ResolveOffset choose the offset.
 */
namespace App.ConditionalOrder {
    using System;
    using System.Collections.Generic;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using GalvaRia.Interface.Trade;
    using GalvaRia.Model;

    internal static class ConditionNestSerializer {
        private static readonly JsonSerializerOptions SerializerOptions = new() {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Null strings in the argument become empty strings, and a null NestType becomes
        /// "NestConditionType_OpenAndStop", so these fields are never JSON null. arg.Items must not
        /// be null, because it is enumerated directly.
        /// </summary>
        internal static string SerializeNestModify(ConditionNestModifyArg arg, ulong investorKey, string investorId) {
            // The id is normalized once so that the top-level payload and every item carry the
            // same investor id.
            string id = investorId ?? string.Empty;
            NestModifyPayload payload = new NestModifyPayload {
                OrderNo = arg.PreOrderNo ?? string.Empty,
                ConditionOrderNo = arg.OrderNo ?? string.Empty,
                InvestorKey = investorKey,
                InvestorId = id,
                NestType = arg.NestType ?? "NestConditionType_OpenAndStop"
            };
            // Items keep their input order in condition_items; an empty Items list gives an empty
            // JSON array.
            foreach (var item in arg.Items) {
                payload.ConditionItems.Add(CreateItemPayload(item, id));
            }
            return JsonSerializer.Serialize(payload, SerializerOptions);
        }

        /// <summary>
        /// Enum fields are cast and written as numbers, and null strings become empty strings.
        /// Action keeps its default "modify", and QsId and WtId stay empty because nothing here
        /// sets them.
        /// </summary>
        private static ConditionItemPayload CreateItemPayload(ConditionInsertArg item, string investorId) {
            return new ConditionItemPayload {
                InvestorId = investorId,
                InstrumentId = item.InstrumentId ?? string.Empty,
                ExchangeId = item.ExchangeId ?? string.Empty,
                InstrumentType = (uint)item.InstrumentType,
                Direction = (int)item.Direction,
                CombOffsetFlag = item.CombOffsetFlag ?? string.Empty,
                OrderPriceType = (int)item.OrderPriceType,
                LimitPrice = item.LimitPrice,
                Volume = (int)item.Volume,
                ValidPeriodCount = (int)item.ValidPeriodCount,
                ConditionType = (int)item.ConditionType,
                Condition = item.ConditionExpression ?? string.Empty,
                SlidePriceType = (int)item.SlidePriceType,
                SlideValue = item.SlideValue,
                StopLossType = item.StopLossType,
                BasePriceType = item.BasePriceType,
                PriceDifference = item.PriceDifference
            };
        }

        /// <summary>
        /// Shape of the whole request on the wire. The JSON names come only from the attributes, so
        /// renaming a C# property does not change the output.
        /// </summary>
        private sealed class NestModifyPayload {
            [JsonPropertyName("order_no")]
            public string OrderNo { get; set; } = string.Empty;

            [JsonPropertyName("condition_order_no")]
            public string ConditionOrderNo { get; set; } = string.Empty;

            [JsonPropertyName("investor_key")]
            public ulong InvestorKey { get; set; }

            [JsonPropertyName("investor_id")]
            public string InvestorId { get; set; } = string.Empty;

            [JsonPropertyName("condition_items")]
            public List<ConditionItemPayload> ConditionItems { get; set; } = [];

            [JsonPropertyName("nest_type")]
            public string NestType { get; set; } = string.Empty;
        }

        private sealed class ConditionItemPayload {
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
            /// Volume goes out under the field name volume_total_original, not volume.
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

    internal static class OffsetResolver {
        /// <summary>
        /// Returns whatever string ConditionProtocolMapper.ToOffsetFlag produces; for Offset.Open
        /// it skips every exchange and account lookup.
        /// </summary>
        public static string ResolveOffsetFlag(BrokerAccount account, string symbol, string exchangeId, Offset offset) {
            if (offset == Offset.Open) return GalvaRia.TradeCenter.ConditionOrders.ConditionProtocolMapper.ToOffsetFlag(offset);

            // The parse ignores case; an unrecognised exchange id becomes Exchange_F.NONE instead
            // of failing.
            var exchange = Enum.TryParse<Exchange_F>(exchangeId, true, out var parsed) ? parsed : Exchange_F.NONE;
            // When isSimulated is true, the parsed exchange is kept as is and closeToday stays
            // false, whatever the symbol.
            var isSimulated = GalvaRia.ServiceBase.Instruments.CompanyCollection.IsMoNi(account);
            var closeToday = false;
            if (!isSimulated) {
                var code = new GalvaRia.ServiceBase.Instruments.Code_F(symbol, exchange);
                // The exchange taken from Code_F replaces the parsed one, so the symbol decides
                // which exchange is passed to ResolveOffset.
                exchange = code.Exchange;
                // Close-today is considered only for DCE and INE, and then only when
                // TradeHelper.ShouldPreferCloseToday agrees for this code.
                closeToday = (exchange == Exchange_F.DCE || exchange == Exchange_F.INE) && GalvaRia.TradeCenter.TradeHelper.ShouldPreferCloseToday(code);
            }

            return GalvaRia.TradeCenter.ConditionOrders.ConditionProtocolMapper.ToOffsetFlag(GalvaRia.Interface.Trade.StopOrderPositionRules.ResolveOffset(exchange, isSimulated, closeToday));
        }
    }
}
