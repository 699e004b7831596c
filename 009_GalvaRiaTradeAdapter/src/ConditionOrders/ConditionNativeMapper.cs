/*
 * Turns snake_case condition-order callback JSON into model objects: snapshot pages, single event
 * snapshots, login results, kill notices, trigger price changes and order numbers. Each entry
 * point parses the text with AdapterJson.ParseObject and reads fields only through the private
 * Read helpers, which return empty strings, zero or false for missing or unparsable values.
 * ParseSnapshot builds one snapshot, using the string-to-enum switches to map named values, and
 * AppendNestConditions attaches nested legs to it as child snapshots. Text messages go through
 * DecodeMessage before they are stored.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Helpers;

namespace GalvaRia.TradeAdapter.ConditionOrders
{
    /// <summary>
    /// 条件单 Native JSON 到 GalvaRia Model 的转换工具。
    /// 注意：Native 侧回调使用 snake_case。
    /// </summary>
    internal static class ConditionNativeMapper
    {
        /// <summary>
        /// Nested items whose comb_offset_flag equals this value are left out of NestConditions, so
        /// only the other legs become child snapshots.
        /// </summary>
        private const string OpenOffsetFlag = "0";

        /// <summary>
        /// Returns an empty list, never null, when ParseObject yields null or "results" is not an
        /// array. For complex pages, the snapshot fields come from each entry's
        /// "condition_order_info" object, while nested conditions are still read from the entry
        /// itself.
        /// </summary>
        internal static List<ConditionOrderSnapshot> ParseSnapshotPage(string resultJson, bool isComplex)
        {
            var snapshots = new List<ConditionOrderSnapshot>();
            var root = AdapterJson.ParseObject(resultJson);
            if (root == null)
            {
                return snapshots;
            }

            if (root["results"] is not JsonArray results)
            {
                return snapshots;
            }

            foreach (var item in results)
            {
                if (item == null)
                {
                    continue;
                }

                try
                {
                    // If a complex entry has no "condition_order_info", ParseSnapshot receives
                    // null and returns null, so that entry is skipped without a warning.
                    var snapshot = ParseSnapshot(isComplex ? item["condition_order_info"] : item);
                    if (snapshot == null)
                    {
                        continue;
                    }
                    // The nest data is read from the outer entry rather than from the inner order
                    // object.
                    AppendNestConditions(item, snapshot);
                    snapshots.Add(snapshot);
                }
                catch (Exception ex)
                {
                    // An exception costs only this entry, so one malformed element does not
                    // discard the rest of the page.
                    AdapterLogger.Warn($"Condition snapshot parse failed, skipped one entry: {ex.Message}");
                }
            }
            return snapshots;
        }

        /// <summary>
        /// Accepts a payload either wrapped in "condition_order_info" or flat at the root, and
        /// returns null only when ParseObject yields null.
        /// </summary>
        internal static ConditionOrderSnapshot ParseEventSnapshot(string resultJson)
        {
            var root = AdapterJson.ParseObject(resultJson);
            if (root == null)
            {
                return null;
            }

            // The nest info is read from the root in both the wrapped and the flat shape.
            var snapshot = ParseSnapshot(root["condition_order_info"] ?? root);
            if (snapshot == null)
            {
                return null;
            }
            AppendNestConditions(root, snapshot);
            return snapshot;
        }

        /// <summary>
        /// Adds each non-null entry of nest_condition_info.condition_items to
        /// snapshot.NestConditions in array order. Any level that is missing or has the wrong JSON
        /// kind makes this a silent no-op.
        /// </summary>
        private static void AppendNestConditions(JsonNode element, ConditionOrderSnapshot snapshot)
        {
            if (element == null)
            {
                return;
            }
            if (element["nest_condition_info"] is not JsonObject nest)
            {
                return;
            }
            if (nest["condition_items"] is not JsonArray items)
            {
                return;
            }
            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }
                // ReadString gives an empty string when the key is absent, so items without
                // comb_offset_flag are kept.
                var offsetFlag = ReadString(item, "comb_offset_flag");
                if (offsetFlag == OpenOffsetFlag)
                {
                    continue;
                }
                var child = ParseSnapshot(item);
                if (child != null)
                {
                    snapshot.NestConditions.Add(child);
                }
            }
        }

        /// <summary>
        /// Reads every field tolerantly: absent strings become empty, and absent or non-numeric
        /// numbers become 0, whether the JSON holds a number or a numeric string. Enum fields fall
        /// back to each parser's default. SlidePriceType also depends on slide_value, so a zero
        /// slide value yields the unnamed -1 type.
        /// </summary>
        internal static ConditionOrderSnapshot ParseSnapshot(JsonNode node)
        {
            if (node == null)
            {
                return null;
            }

            return new ConditionOrderSnapshot
            {
                OrderNo = ReadString(node, "order_no"),
                PreOrderNo = ReadString(node, "pre_order_no"),
                InvestorId = ReadString(node, "investor_id"),
                InstrumentId = ReadString(node, "instrument_id"),
                ExchangeId = ReadString(node, "exchange_id"),
                CombOffsetFlag = ReadString(node, "comb_offset_flag"),
                ConditionExpression = ReadString(node, "condition"),
                InsertTime = ReadString(node, "insert_time"),
                ModifyTime = ReadString(node, "modify_time"),
                TriggerTime = ReadString(node, "trigger_time"),
                TriggerTips = ReadString(node, "trigger_tips"),
                RelationNo = ReadString(node, "relation_no"),
                EndTime = ReadString(node, "end_time"),
                Source = ReadString(node, "source"),
                Message = DecodeMessage(ReadString(node, "message")),
                LimitPrice = ReadDouble(node, "limit_price"),
                TriggerPrice = ReadDouble(node, "trigger_price"),
                PriceDifference = ReadDouble(node, "price_difference"),
                SlideValue = ReadDouble(node, "slide_value"),
                Volume = ReadInt(node, "volume_total_original"),
                ValidPeriodCount = ReadInt(node, "valid_period_count"),
                ExpireDate = ReadInt(node, "expire_date"),
                ConditionType = ReadInt(node, "condition_type"),
                BusinessType = ReadInt(node, "business_type"),
                StopLossType = ReadInt(node, "stop_loss_type"),
                BasePriceType = ReadInt(node, "base_price_type"),
                Direction = ParseActionType(ReadString(node, "direction")),
                OrderPriceType = ParseOrderPriceType(ReadString(node, "order_price_type")),
                Status = ParseStatus(ReadString(node, "condition_status")),
                InstrumentType = ParseInstrumentType(ReadString(node, "instrument_type")),
                SlidePriceType = ParseSlidePriceType(ReadString(node, "slideprice_type"), ReadDouble(node, "slide_value"))
            };
        }

        /// <summary>
        /// Fails with -1 when the payload has no "login" node. A nonzero login code is passed
        /// through with its decoded message and no data. A zero code still fails with -1 unless
        /// investor_key parses to a nonzero ulong.
        /// </summary>
        internal static ResultInfo<ConditionAccountLoginResult> ParseAccountLogin(string resultJson)
        {
            var root = AdapterJson.ParseObject(resultJson);
            var login = root?["login"];
            if (login == null)
            {
                return new ResultInfo<ConditionAccountLoginResult>(-1, "条件单账户登录回报解析失败", null);
            }

            var code = ReadInt(login, "code");
            var message = DecodeMessage(ReadString(login, "message"));
            if (code != 0)
            {
                return new ResultInfo<ConditionAccountLoginResult>(code, message, null);
            }
            var result = new ConditionAccountLoginResult
            {
                InvestorKey = ReadULong(login, "investor_key"),
                TradeToken = ReadString(login, "trade_token")
            };
            // ReadULong also returns 0 when investor_key is missing or unparsable, so those cases
            // land here as well.
            if (result.InvestorKey == 0)
            {
                return new ResultInfo<ConditionAccountLoginResult>(-1, "条件单获取投资者唯一编号失败", null);
            }
            return new ResultInfo<ConditionAccountLoginResult>(0, message, result);
        }

        /// <summary>
        /// Does no null check because ReadString already handles a null root. An unparsable payload
        /// therefore yields two empty strings.
        /// </summary>
        internal static (string InvestorId, string Message) ParseAccountKilled(string resultJson)
        {
            var root = AdapterJson.ParseObject(resultJson);
            return (ReadString(root, "investor_id"), DecodeMessage(ReadString(root, "message")));
        }

        /// <summary>
        /// Returns null when there is no order_no. A missing or unparsable trigger_price becomes 0.
        /// </summary>
        internal static ConditionTriggerPriceChanged ParseTriggerPriceChanged(string resultJson)
        {
            var root = AdapterJson.ParseObject(resultJson);
            if (root == null)
            {
                return null;
            }
            var orderNo = ReadString(root, "order_no");
            if (string.IsNullOrEmpty(orderNo))
            {
                return null;
            }
            return new ConditionTriggerPriceChanged
            {
                OrderNo = orderNo,
                TriggerPrice = ReadDouble(root, "trigger_price")
            };
        }

        /// <summary>
        /// Prefers nest_order_no and falls back to order_no. Returns an empty string when neither
        /// is present or the payload does not parse.
        /// </summary>
        internal static string ParseComplexOrderNo(string resultJson)
        {
            var root = AdapterJson.ParseObject(resultJson);
            if (root == null)
            {
                return string.Empty;
            }
            var nestOrderNo = ReadString(root, "nest_order_no");
            if (!string.IsNullOrEmpty(nestOrderNo))
            {
                return nestOrderNo;
            }
            return ReadString(root, "order_no");
        }

        /// <summary>
        /// Decodes the text with GarvitiaBase64Codec and reads the bytes as UTF-8. If decoding
        /// throws or yields no bytes, the input is returned unchanged, so plain-text messages pass
        /// through as they are.
        /// </summary>
        internal static string DecodeMessage(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return string.Empty;
            }

            try
            {
                var bytes = GarvitiaBase64Codec.Decode(encoded);
                return bytes == null || bytes.Length == 0 ? encoded : Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return encoded;
            }
        }

        /// <summary>
        /// Any unrecognised or empty value, including a missing field, maps to
        /// ConditionActionType.None.
        /// </summary>
        internal static ConditionActionType ParseActionType(string value)
        {
            return value switch
            {
                "ActionType_BUY" => ConditionActionType.Buy,
                "ActionType_SELL" => ConditionActionType.Sell,
                "ActionType_SUBSCRIBE" => ConditionActionType.Subscribe,
                "ActionType_PURCHASE" => ConditionActionType.Purchase,
                "ActionType_REDEMPTION" => ConditionActionType.Redemption,
                _ => ConditionActionType.None
            };
        }

        /// <summary>
        /// Unknown and empty values map to AnyPrice, so they look the same as a genuine
        /// "OrderPriceType_AnyPrice".
        /// </summary>
        internal static ConditionOrderPriceType ParseOrderPriceType(string value)
        {
            return value switch
            {
                "OrderPriceType_AnyPrice" => ConditionOrderPriceType.AnyPrice,
                "OrderPriceType_LimitPrice" => ConditionOrderPriceType.LimitPrice,
                "OrderPriceType_BestPrice" => ConditionOrderPriceType.BestPrice,
                "OrderPriceType_LastPrice" => ConditionOrderPriceType.LastPrice,
                "OrderPriceType_LastPricePlusOneTicks" => ConditionOrderPriceType.LastPricePlusOneTicks,
                "OrderPriceType_LastPricePlusTwoTicks" => ConditionOrderPriceType.LastPricePlusTwoTicks,
                "OrderPriceType_LastPricePlusThreeTicks" => ConditionOrderPriceType.LastPricePlusThreeTicks,
                "OrderPriceType_AskPrice1" => ConditionOrderPriceType.AskPrice1,
                "OrderPriceType_AskPrice1PlusOneTicks" => ConditionOrderPriceType.AskPrice1PlusOneTicks,
                "OrderPriceType_AskPrice1PlusTwoTicks" => ConditionOrderPriceType.AskPrice1PlusTwoTicks,
                "OrderPriceType_AskPrice1PlusThreeTicks" => ConditionOrderPriceType.AskPrice1PlusThreeTicks,
                "OrderPriceType_BidPrice1" => ConditionOrderPriceType.BidPrice1,
                "OrderPriceType_BidPrice1PlusOneTicks" => ConditionOrderPriceType.BidPrice1PlusOneTicks,
                "OrderPriceType_BidPrice1PlusTwoTicks" => ConditionOrderPriceType.BidPrice1PlusTwoTicks,
                "OrderPriceType_BidPrice1PlusThreeTicks" => ConditionOrderPriceType.BidPrice1PlusThreeTicks,
                "OrderPriceType_FiveLevelPrice" => ConditionOrderPriceType.FiveLevelPrice,
                "OrderPriceType_MarketPrice" => ConditionOrderPriceType.MarketPrice,
                "OrderPriceType_OverPrice" => ConditionOrderPriceType.OverPrice,
                _ => ConditionOrderPriceType.AnyPrice
            };
        }

        /// <summary>
        /// Unknown or missing statuses map to Init, so they look the same as a real
        /// "ConditionStatusType_INIT".
        /// </summary>
        internal static ConditionOrderStatus ParseStatus(string value)
        {
            return value switch
            {
                "ConditionStatusType_INIT" => ConditionOrderStatus.Init,
                "ConditionStatusType_PAUSE" => ConditionOrderStatus.Paused,
                "ConditionStatusType_TRIGGER" => ConditionOrderStatus.Triggered,
                "ConditionStatusType_CANCEL" => ConditionOrderStatus.Canceled,
                "ConditionStatusType_EXPIRE" => ConditionOrderStatus.Expired,
                "ConditionStatusType_ERROR" => ConditionOrderStatus.Error,
                "ConditionStatusType_TRADE_ERROR" => ConditionOrderStatus.TradeError,
                "ConditionStatusType_ING" => ConditionOrderStatus.Ing,
                "ConditionStatusType_END" => ConditionOrderStatus.End,
                "ConditionStatusType_TrigerAndEntrustFail" => ConditionOrderStatus.TriggerAndEntrustFail,
                "ConditionStatusType_ExpirdAndCancelAndWrong" => ConditionOrderStatus.ExpiredAndCancelAndWrong,
                "ConditionStatusType_DELETE" => ConditionOrderStatus.Delete,
                _ => ConditionOrderStatus.Init
            };
        }

        /// <summary>
        /// Returns the unnamed value -1 when the type text is empty, the slide value is 0, or the
        /// text is unrecognised. For example, "SlidePriceType_Direct" with slide_value missing
        /// reads as 0 and yields -1, not Direct.
        /// </summary>
        internal static ConditionSlidePriceType ParseSlidePriceType(string value, double slideValue)
        {
            if (string.IsNullOrEmpty(value) || slideValue == 0)
            {
                return (ConditionSlidePriceType)(-1);
            }
            return value switch
            {
                "SlidePriceType_Direct" => ConditionSlidePriceType.Direct,
                "SlidePriceType_Slippage" => ConditionSlidePriceType.Slippage,
                _ => (ConditionSlidePriceType)(-1)
            };
        }

        /// <summary>
        /// Returns true only when auto_cancel's text parses as a boolean true; bool.TryParse
        /// ignores case. A missing field or a null root yields false.
        /// </summary>
        internal static bool ParseAutoCancel(string resultJson)
        {
            var root = AdapterJson.ParseObject(resultJson);
            return ReadBool(root, "auto_cancel");
        }

        /// <summary>
        /// Anything other than the option marker, including empty, is treated as Future.
        /// </summary>
        internal static ConditionInstrumentType ParseInstrumentType(string value)
        {
            return value == "InstrumentType_Option"
                ? ConditionInstrumentType.Option
                : ConditionInstrumentType.Future;
        }

        /// <summary>
        /// A null node or a missing key gives an empty string. A non-string value gives its JSON
        /// text, which is what lets the numeric readers parse both numbers and numeric strings.
        /// </summary>
        private static string ReadString(JsonNode node, string name)
        {
            var value = node?[name];
            return value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses the same on any machine locale. Failure
        /// gives 0.
        /// </summary>
        private static double ReadDouble(JsonNode node, string name)
        {
            return double.TryParse(ReadString(node, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;
        }

        /// <summary>
        /// NumberStyles.Integer rejects fractional text, so "3.0" gives 0.
        /// </summary>
        private static int ReadInt(JsonNode node, string name)
        {
            return int.TryParse(ReadString(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
        }

        private static ulong ReadULong(JsonNode node, string name)
        {
            return ulong.TryParse(ReadString(node, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0UL;
        }

        /// <summary>
        /// Accepts "true" or "false" in any case; anything else gives false.
        /// </summary>
        private static bool ReadBool(JsonNode node, string name)
        {
            return bool.TryParse(ReadString(node, name), out var result) && result;
        }
    }
}
