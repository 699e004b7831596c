/*
 * Routes each incoming GMS push envelope to typed events on the shared event bus. Dispatch always
 * publishes a raw event first and then branches on PushType: type 1 goes to notification handling,
 * type 2 goes to key-based event handling, and anything else is only logged. Both branches drop
 * envelopes whose AppId differs from the protocol default before they publish anything more.
 * Notification pushes are classified by parsing a nested protocol object out of the Data JSON,
 * while event pushes are classified by their Key string.
 */
using System;
using GalvaRia.Interface.Events;
using GalvaRia.Interface.Gms;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Model.Events.Gms;
using GalvaRia.Model.Events.Grid;
using GalvaRia.Model.Events.Instrument;
using GalvaRia.Model.Gms;
using GalvaRia.Util;
using System.Text.Json;


namespace GalvaRia.Business.Gms
{
    /// <summary>
    /// GMS 推送分发器
    /// </summary>
    public sealed class GmsPushDispatcher : IGmsPushDispatcher
    {
        /// <summary>
        /// 事件总线
        /// </summary>
        private readonly CalreVioEventBus _eventBus;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="eventBus">事件总线</param>
        public GmsPushDispatcher(CalreVioEventBus eventBus)
        {
            ArgumentNullException.ThrowIfNull(eventBus);
            _eventBus = eventBus;
        }

        /// <summary>
        /// 分发推送
        /// </summary>
        /// <param name="envelope">推送包体</param>
        public void Dispatch(GmsPushEnvelope envelope)
        {
            ArgumentNullException.ThrowIfNull(envelope);

            // This is published before any validation or routing, so subscribers to the raw event
            // see every envelope, including unsupported push types and foreign app ids.
            _eventBus.Publish(new GmsRawPushedEvent
            {
                Envelope = envelope
            });

            switch (envelope.PushType)
            {
                case 1:
                    DispatchNotificationMessage(envelope);
                    break;
                case 2:
                    DispatchEventMessage(envelope);
                    break;
                default:
                    // An unknown push type produces only the raw event and this log entry.
                    LogHelper.Quote.LogError($"[GMS] Unsupported push_type={envelope.PushType}");
                    break;
            }
        }

        /// <summary>
        /// 分发通知推送, 先校验 app_id, 再按 data.protocol.type 发布细分事件
        /// </summary>
        /// <param name="envelope">推送包体</param>
        private void DispatchNotificationMessage(GmsPushEnvelope envelope)
        {
            // The comparison is ordinal and case-sensitive; a mismatching or null AppId ends
            // processing silently after the raw event has already gone out.
            if (!string.Equals(envelope.AppId, GmsProtocolDefaults.AppId, StringComparison.Ordinal))
            {
                return;
            }

            // The generic notification event is sent before the type is resolved, so it fires even
            // when Data is blank or its protocol cannot be parsed.
            _eventBus.Publish(new GmsNotificationPushedEvent
            {
                Data = envelope.Data
            });

            if (!TryResolveNotificationType(envelope.Data, out int notificationType))
            {
                return;
            }

            // Types other than 11 to 14 publish nothing beyond the generic notification event.
            switch (notificationType)
            {
                case 11:
                    _eventBus.Publish(new GmsAuthUpdatePushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
                case 12:
                    _eventBus.Publish(new CloudWarnTriggeredPushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
                case 13:
                    _eventBus.Publish(new GmsFeedbackPushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
                case 14:
                    _eventBus.Publish(new GmsCommunityPushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
            }
        }


        /// <summary>
        /// 分发普通事件推送, 先校验 app_id, 再按 key 发布细分事件
        /// </summary>
        /// <param name="envelope">推送包体</param>
        private void DispatchEventMessage(GmsPushEnvelope envelope)
        {
            if (!string.Equals(envelope.AppId, GmsProtocolDefaults.AppId, StringComparison.Ordinal))
            {
                return;
            }

            // Only these three indicator keys get an info log; it runs before the switch and does
            // not change which event is published.
            if (string.Equals(envelope.Key, "indicator_custom", StringComparison.Ordinal)
                || string.Equals(envelope.Key, "indicator_extras", StringComparison.Ordinal)
                || string.Equals(envelope.Key, "futures_square_indicator_install_change", StringComparison.Ordinal))
            {
                LogHelper.Quote.LogInfo($"[GMS] Indicator push routed: key={envelope.Key}, app_id={envelope.AppId}");
            }

            // Matching is exact and case-sensitive; a key not listed here publishes nothing and is
            // not logged.
            switch (envelope.Key)
            {
                case "drawline_client_sync":
                    _eventBus.Publish(new DrawLineSyncPushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
                case "indicator_custom":
                    _eventBus.Publish(new IndicatorCustomPushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
                case "indicator_extras":
                    _eventBus.Publish(new IndicatorExtrasPushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
                case "mobileweb_optdata_futures_diyarbitrage_modify_notify":
                    _eventBus.Publish(new DiyArbitragePushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
                case "LJ_Stock_Code_Table":
                    _eventBus.Publish(new CodeDbUpdatePushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
                case "futures_square_indicator_install_change":
                    _eventBus.Publish(new IndicatorSquareInstallChangedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
                case "mobileweb_optdata_futures_headersetting_modify_notify":
                    _eventBus.Publish(new GridHeaderSchemePushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
                case "jalsavan_security_alert_config_change":
                    _eventBus.Publish(new CloudWarnConfigChangedPushedEvent
                    {
                        Data = envelope.Data
                    });
                    break;
            }
        }

        /// <summary>
        /// 解析通知类型, 以 data.protocol.type 为准.
        /// </summary>
        private static bool TryResolveNotificationType(string data, out int notificationType)
        {
            // The out value is reset up front so that every early false return leaves it at zero.
            notificationType = 0;
            if (string.IsNullOrWhiteSpace(data))
            {
                return false;
            }

            try
            {
                using JsonDocument document = JsonHelper.ParseDocument(data);
                JsonElement root = document.RootElement;
                // If the root is not a JSON object, TryGetProperty throws
                // InvalidOperationException, and the catch below turns that into a false result.
                if (!root.TryGetProperty("protocol", out JsonElement protocolElement))
                {
                    return false;
                }

                // The protocol field may be double-encoded JSON text or an inline object, and both
                // become text that is parsed again. For {"protocol":"{\"type\":11}"} the string
                // content {"type":11} is parsed, and for {"protocol":{"type":11}} the raw object
                // text is used; each gives type 11.
                string protocolText = protocolElement.ValueKind == JsonValueKind.String
                    ? protocolElement.GetString() ?? string.Empty
                    : protocolElement.GetRawText();
                if (string.IsNullOrWhiteSpace(protocolText))
                {
                    return false;
                }

                using JsonDocument protocolDocument = JsonHelper.ParseDocument(protocolText);
                JsonElement protocolRoot = protocolDocument.RootElement;
                // comefrom wins over come_from, and the second spelling is read only when the
                // first is missing or blank.
                string comeFrom = ReadProtocolString(protocolRoot, "comefrom");
                if (string.IsNullOrWhiteSpace(comeFrom))
                {
                    comeFrom = ReadProtocolString(protocolRoot, "come_from");
                }
                // A matching comefrom value forces type 12 regardless of any type field present.
                if (string.Equals(comeFrom, "999695", StringComparison.Ordinal))
                {
                    notificationType = 12;
                    return true;
                }

                // ToString yields the text of a string value or the raw digits of a number, so
                // both "13" and 13 parse to 13. A non-numeric type makes TryParse set the out
                // value to 0 and return false.
                return protocolRoot.TryGetProperty("type", out JsonElement typeElement)
                    && int.TryParse(typeElement.ToString(), out notificationType);
            }
            catch (Exception exception)
            {
                // Only the exception type and the data length are logged, not the payload. data is
                // non-null here because blank input returned earlier.
                LogHelper.Quote.LogError($"[GMS] Parse notification protocol failed: {exception.GetType().Name}, dataLength={data.Length}");
                return false;
            }
        }

        /// <summary>
        /// 读取协议字段
        /// </summary>
        private static string ReadProtocolString(JsonElement protocolRoot, string propertyName)
        {
            if (!protocolRoot.TryGetProperty(propertyName, out JsonElement element))
            {
                return string.Empty;
            }

            // Non-string values come back as their JSON text, so a numeric comefrom still compares
            // equal to the string literal the caller checks.
            return element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? string.Empty
                : element.ToString();
        }
    }
}
