/*
 * Turns trade-client user actions into structured JSON log events. ReportSemantic and
 * ReportControlAction both feed WriteEvent, which stamps each event with a process-wide sequence
 * number, the call time and a per-process session id, then passes the logging component a closure
 * that builds and serializes the event. Every string field goes through Normalize, and the current
 * account appears only as a SHA-256 hash. Failures at every stage are swallowed so that logging
 * never interrupts the user, and an optional test observer receives the same JSON synchronously.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.Common
{
    /// <summary>
    /// 交易客户端行为结构化日志工具。
    /// 语义事件与控件事件统一写入同一条日志。
    /// </summary>
    internal static class TradeActionLog
    {
        /// <summary>
        /// Schema number written into every event so that readers can tell event layouts apart.
        /// </summary>
        private const int EventSchemaVersion = 1;
        /// <summary>
        /// Upper bound on characters kept from each normalized string; longer values are cut, not
        /// rejected.
        /// </summary>
        private const int MaxSegmentLength = 128;
        /// <summary>
        /// Generated once per process, so all events from one run share it and can be grouped by
        /// run.
        /// </summary>
        private static readonly string SessionId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Shared counter advanced with Interlocked, so concurrent callers get distinct values; the
        /// first event gets 1.
        /// </summary>
        private static long _sequence;
        private static Action<string>? _testObserver;

        /// <summary>记录页面接口触发的业务语义事件。</summary>
        internal static void ReportSemantic(
            string pageName,
            string actionKind,
            params string[] pathSegments)
        {
            WriteEvent(pageName, actionKind, "semantic",
                controlId: null, pathSegments);
        }

        /// <summary>记录输入、滚轮、菜单、排序等操作事实；不记录控件业务值。</summary>
        internal static void ReportControlAction(
            string pageName,
            string actionKind,
            Control control,
            params string[] details)
        {
            // The try also covers a null control, whose Name access throws; that exception is
            // swallowed here.
            try
            {
                var controlId = GetStableControlId(control);
                WriteEvent(pageName, actionKind, "control", controlId, details);
            }
            catch
            {
                // 行为日志采集失败不能影响用户操作。
            }
        }

        private static void WriteEvent(
            string pageName, string actionKind, string source,
            string? controlId, IEnumerable<string> pathSegments)
        {
            try
            {
                // Sequence and time are taken now, outside the closure, so they reflect the call
                // even if the logger runs the delegate later.
                var sequence = Interlocked.Increment(ref _sequence);
                var occurredAt = DateTimeOffset.Now;
                // ToArray always builds a new array, so a caller who later changes its params
                // array cannot alter a deferred event.
                var capturedPathSegments = pathSegments.ToArray();

                // The factory can run twice, once for the test observer and once for the logger.
                // AccountHash is read inside it, so it reflects the account at build time, not at
                // call time. Segments that normalize to empty are dropped, so ["  ", "a"] becomes
                // ["a"].
                Func<TradeActionEvent> createEvent = () => new TradeActionEvent
                {
                    Version = EventSchemaVersion,
                    Sequence = sequence,
                    OccurredAt = occurredAt,
                    SessionId = SessionId,
                    Page = Normalize(pageName),
                    Action = Normalize(actionKind),
                    Source = source,
                    ControlId = Normalize(controlId),
                    Path = capturedPathSegments.Select(Normalize).Where(value => value.Length > 0).ToArray(),
                    AccountHash = GetCurrentAccountHash()
                };

                // Runs synchronously and before the logger, so tests see the event even if the
                // logger defers or skips it.
                _testObserver?.Invoke(JsonHelper.SerializeObjectByModel(createEvent()));

                // 事件构建与序列化交由日志组件延迟执行。
                LogHelper.GalvaRiaAction.Log(() => JsonHelper.SerializeObjectByModel(createEvent()));
            }
            catch
            {
                // 日志序列化或发送失败不影响交易客户端。
            }
        }

        /// <summary>
        /// Replaces the single shared observer for all callers; passing null detaches it.
        /// </summary>
        internal static void ConfigureObserverForTests(Action<string>? observer)
        {
            _testObserver = observer;
        }

        private sealed class TradeActionEvent
        {
            public int Version { get; init; }
            public long Sequence { get; init; }
            public DateTimeOffset OccurredAt { get; init; }
            public string SessionId { get; init; } = string.Empty;
            public string Page { get; init; } = string.Empty;
            public string Action { get; init; } = string.Empty;
            public string Source { get; init; } = string.Empty;
            public string ControlId { get; init; } = string.Empty;
            public IReadOnlyList<string> Path { get; init; } = Array.Empty<string>();
            public string AccountHash { get; init; } = string.Empty;
        }

        /// <summary>
        /// Returns "sha256:" plus the hash of the account text. It returns empty when there is no
        /// trade service, no current account, a blank account string, or any exception.
        /// </summary>
        private static string GetCurrentAccountHash()
        {
            try
            {
                var account = ServiceLocator.TryGetService<ITrade>()?
                    .TradeCallerManagerService?.CurrentAccount?.ToString();
                return string.IsNullOrWhiteSpace(account)
                    ? string.Empty
                    : "sha256:" + Cryptography.SHA256Encrypt(account!);
            }
            catch
            {
                // 当前账号不可用时仍保留其他行为事实，账号字段留空。
                return string.Empty;
            }
        }

        /// <summary>
        /// Resolution order is the control's own Name, then the nearest named Control ancestor plus
        /// the control's type name, then the bare type name. For example, an unnamed TextBox in a
        /// panel named "OrderPanel" gives "OrderPanel/TextBox". WriteEvent normalizes the result
        /// again, so the combined id is also capped at 128 characters.
        /// </summary>
        private static string GetStableControlId(Control control)
        {
            var name = Normalize(control.Name);
            if (name.Length > 0)
            {
                return name;
            }

            // 无名称控件退回父控件稳定标识 + 类型。
            for (var parent = control.Parent as Control; parent != null; parent = parent.Parent as Control)
            {
                var parentName = Normalize(parent.Name);
                if (parentName.Length > 0)
                {
                    return parentName + "/" + control.GetType().Name;
                }
            }

            return control.GetType().Name;
        }

        /// <summary>
        /// Null or whitespace becomes empty. Otherwise the value is trimmed and then CR and LF
        /// become spaces, so "  Buy\nNow " gives "Buy Now". A 200-character value keeps only its
        /// first 128 characters.
        /// </summary>
        private static string Normalize(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var normalized = value.Trim()
                .Replace('\r', ' ')
                .Replace('\n', ' ');

            return normalized.Length <= MaxSegmentLength
                ? normalized
                : normalized[..MaxSegmentLength];
        }
    }
}
