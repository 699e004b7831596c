/*
 * Folds a stream of CallaTro agent events into one shared AIAgentRunResult and a caller-owned
 * StringBuilder that holds the answer text. Callers pass each event to Apply in arrival order,
 * reusing the same result, builder and streamedText flag every time, then call BuildFinalAnswer to
 * choose the text to show. Text events fill the builder. Reasoning, goal, trace and error events
 * add short summaries. tool_pending queues an action that needs confirmation, and done sets the
 * final outcome through ApplyDone.
 */
using System;
using System.Linq;
using System.Text;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Business.AI.CallaTro;

/// <summary>
/// Aggregates CallaTro agent events into one agent run result.
/// </summary>
public static class CallaTroAgentEventAggregator
{
    /// <summary>
    /// An event type not listed in the switch changes nothing. streamedText only ever becomes true
    /// here, once some text has reached the builder.
    /// </summary>
    public static void Apply(
        CallaTroAgentEvent evt,
        AIAgentRunResult result,
        StringBuilder answerBuilder,
        ref bool streamedText)
    {
        switch (evt.Type)
        {
            case "text_delta":
                // This uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a delta made only of
                // spaces or newlines is still appended and the gaps between chunks survive.
                if (!string.IsNullOrEmpty(evt.Content))
                {
                    answerBuilder.Append(evt.Content);
                    streamedText = true;
                }
                break;
            case "text":
                if (!string.IsNullOrWhiteSpace(evt.Content))
                {
                    // A full text event replaces any deltas gathered so far, so it becomes the
                    // whole answer.
                    answerBuilder.Clear();
                    answerBuilder.Append(evt.Content);
                    streamedText = true;
                }
                break;
            case "reasoning_delta":
                if (!string.IsNullOrWhiteSpace(evt.Content))
                    result.ThoughtSummaries.Add("推理: " + Trim(evt.Content, 300));
                break;
            case "tool_pending":
                result.RequiresConfirmation = true;
                result.PendingCallaTroActions.Add(new CallaTroPendingAction
                {
                    SessionId = evt.SessionId,
                    ToolCallId = evt.ToolCallId,
                    ConnectorId = evt.ConnectorId,
                    ToolName = evt.ToolName,
                    Args = evt.Args,
                    Status = evt.Status ?? "pending"
                });
                break;
            case "goal_update":
                result.ThoughtSummaries.Add("目标: " + Trim(evt.Content, 300) + " " + evt.Status);
                break;
            case "trace":
                result.ThoughtSummaries.Add("Trace: " + Trim(evt.Content, 300));
                break;
            case "tool_call":
            case "tool_result":
                break;
            case "error":
                // Content is used first and Status second. A later error or done event can
                // overwrite this FailureReason.
                var message = Trim(evt.Content ?? evt.Status, 300);
                result.ThoughtSummaries.Add("错误诊断: " + message);
                result.FailureReason = message;
                break;
            case "done":
                ApplyDone(evt, result);
                break;
        }
    }

    public static string BuildFinalAnswer(AIAgentRunResult result, StringBuilder answerBuilder, bool includeNoTextFallback = true)
    {
        // The answer is chosen in priority order: the trimmed text in the builder, then
        // FailureReason, then the fixed notice, or an empty string when includeNoTextFallback is
        // false.
        var streamed = answerBuilder.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(streamed)) return streamed;
        if (!string.IsNullOrWhiteSpace(result.FailureReason)) return result.FailureReason;
        return includeNoTextFallback ? "CallaTro 已结束本轮会话，但没有返回可展示文本。" : string.Empty;
    }

    private static string Trim(string? text, int maxChars)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var s = text.Trim();
        // For a 350-character input, this keeps the first 300 characters and adds "...", giving
        // 303 characters.
        return s.Length <= maxChars ? s : s[..maxChars] + "...";
    }

    private static void ApplyDone(CallaTroAgentEvent evt, AIAgentRunResult result)
    {
        switch (evt.Status)
        {
            case "completed":
                result.Success = true;
                break;
            case "pending":
                result.RequiresConfirmation = true;
                result.Success = true;
                break;
            case "aborted":
                result.Success = false;
                // The event Content takes priority over a FailureReason already set by an earlier
                // error event.
                result.FailureReason = evt.Content ?? result.FailureReason ?? "CallaTro 会话已取消。";
                break;
            case "error":
                result.Success = false;
                result.FailureReason = evt.Content ?? result.FailureReason ?? "CallaTro runtime error.";
                break;
            // This branch also handles a null Status, which is written as "<null>".
            default:
                result.Success = false;
                result.FailureReason = "CallaTro 返回未知终态：" + (evt.Status ?? "<null>");
                break;
        }
    }
}
