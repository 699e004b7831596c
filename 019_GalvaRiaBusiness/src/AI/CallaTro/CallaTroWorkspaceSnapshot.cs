/*
 * Builds a compact snapshot of the GalvaRia workspace from the single context returned by
 * IAIContextProvider. The snapshot holds the focused security, page keys, a capped widget list,
 * the displayed-widgets JSON cut to a length limit, and fixed notes for layout, watchlist and
 * account. Every copied string passes through SanitizeText. SanitizeText sends JSON-looking text
 * and free text to different AISensitiveDataRedactor methods, then masks bare 11-digit and
 * 18-character digit runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.AI;

namespace GalvaRia.Business.AI.CallaTro
{
    /// <summary>
    /// GalvaRia 工作台快照。
    /// 这是自研 Host 对外提供的核心数据之一，用于告诉 Core 当前账户、投资组合、策略和价格状态。
    /// </summary>
    public sealed class CallaTroWorkspaceSnapshot
    {
        /// <summary>
        /// Copied unchanged from the hostId argument of BuildAsync.
        /// </summary>
        [JsonPropertyName("host_id")]
        public string HostId { get; set; } = string.Empty;

        [JsonPropertyName("active_surface")]
        public string ActiveSurface { get; set; } = "galvaria.workspace";

        /// <summary>
        /// 当前工作台最应该聚焦的标的编码。
        /// </summary>
        [JsonPropertyName("focused_symbols")]
        public List<string> FocusedSymbols { get; set; } = new();

        /// <summary>
        /// Values are anonymous objects, so their member names as written here, such as
        /// active_page_key, become the JSON keys.
        /// </summary>
        [JsonPropertyName("summary")]
        public Dictionary<string, object?> Summary { get; set; } = new();
    }

    /// <summary>
    /// GalvaRia 工作台快照构建器。
    /// 不直接把满 UI tree 放进 Prompt，而是优先提供结构化摘要，避免上下文爆炸。
    /// </summary>
    public sealed class CallaTroWorkspaceSnapshotBuilder
    {
        private readonly IAIContextProvider _contextProvider;

        public CallaTroWorkspaceSnapshotBuilder(IAIContextProvider contextProvider)
        {
            _contextProvider = contextProvider;
        }

        /// <summary>
        /// 构建发送给 GalvaRia Core 的工作台快照。
        /// 这里只放摘要，不放完整持仓、资金、撮合或监控树，避免每轮 Prompt 都携带过大上下文。
        /// 敏感交易资料走按需工具路径，当前页面状态作为补充层注入。
        /// </summary>
        public Task<CallaTroWorkspaceSnapshot> BuildAsync(string hostId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Read once, so every part of the snapshot comes from the same context state.
            var context = _contextProvider.GetCurrent();
            var focusedSymbols = new List<string>();
            // The list ends up empty or with exactly one entry; a blank security code leaves it
            // empty.
            if (!string.IsNullOrWhiteSpace(context.CurrentSecurityCode))
            {
                // The code is sanitized like every other field, so an 11-digit code such as
                // 13912345678 would appear as [REDACTED_PHONE].
                focusedSymbols.Add(SanitizeText(context.CurrentSecurityCode!) ?? string.Empty);
            }

            // Runs synchronously and returns a completed task; cancellation is checked only once,
            // at the start. Page keys are capped at 50 and widgets at 80. A widget without a
            // display name falls back to its key.
            return Task.FromResult(new CallaTroWorkspaceSnapshot
            {
                HostId = hostId,
                ActiveSurface = "galvaria.workspace",
                FocusedSymbols = focusedSymbols,
                Summary = new Dictionary<string, object?>
                {
                    ["workspace"] = new
                    {
                        active_page_key = SanitizeText(context.CurrentPageKey),
                        available_page_keys = context.AvailablePageKeys.Take(50).Select(SanitizeText).ToArray()
                    },
                    ["security"] = new
                    {
                        code = SanitizeText(context.CurrentSecurityCode),
                        name = SanitizeText(context.CurrentSecurityName)
                    },
                    ["widgets"] = new
                    {
                        available = context.AvailableWidgetKeys.Take(80).Select(key => new
                        {
                            id = SanitizeText(key),
                            display_name = SanitizeText(context.WidgetDisplayNames.TryGetValue(key, out var displayName) ? displayName : key)
                        }).ToArray(),
                        displayed_widgets_summary_json = Truncate(SanitizeText(context.DisplayedWidgetsJson), 4_000)
                    },
                    ["layout"] = new
                    {
                        note = "Full layout details must be fetched through GalvaRia tools instead of embedding large UI trees in the snapshot."
                    },
                    ["watchlist"] = new
                    {
                        note = "Use watchlist tools for full list operations."
                    },
                    ["account_context"] = new
                    {
                        note = "Sensitive account and trading details are intentionally omitted from workspace snapshot."
                    }
                }
            });
        }

        /// <summary>
        /// Example: a 5,000-character string with maxChars 4,000 becomes the first 4,000 characters
        /// plus "...[truncated]", giving 4,014 characters.
        /// </summary>
        private static string Truncate(string text, int maxChars)
        {
            if (string.IsNullOrWhiteSpace(text)) return text!;
            if (text.Length > maxChars) return text[..maxChars] + "...[truncated]";
            return text;
        }
        /// <summary>
        /// Null or empty input is returned as is, so fields missing from the context stay null in
        /// the snapshot.
        /// </summary>
        private static string SanitizeText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Leading whitespace is ignored only when choosing the redactor; the whole original
            // text is still passed on.
            var looksLikeJson = text.TrimStart().StartsWith('{') || text.TrimStart().StartsWith('[');
            var result = looksLikeJson ? AISensitiveDataRedactor.RedactJsonText(text) : AISensitiveDataRedactor.RedactFreeText(text);
            // 仅在纯数字上下文中匹配，避免误伤正常价格和日期。
            result = Regex.Replace(result, @"(?<!\d)1[3-9]\d{9}(?!\d)", "[REDACTED_PHONE]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            // Matches 17 digits followed by a digit or X/x, not touching other digits. Phone
            // masking runs first, but its lookarounds stop it from matching inside an 18-digit
            // run. Such runs therefore reach this pattern intact. A match taking over 100 ms
            // throws RegexMatchTimeoutException out of BuildAsync.
            result = Regex.Replace(result, @"(?<!\d)\d{17}[\dXx](?!\d)", "[REDACTED_ID_CARD]", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
            return result;
        }
    }
}
