/*
 * Runs AI conversations. A planning request plus an execution context is either run to one final
 * result, with optional streamed text progress, or run as an async stream of agent events. A
 * conversation is addressed on the caller side by a conversation key, which can be reset or bound
 * to an existing session id. Resuming, history, listing, deletion and pending-action handling all
 * work on session ids.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.AI.CallaTro.Models;

namespace GalvaRia.Interface.AI;

public interface IAIConversationRuntime
{
    Task<AIAgentRunResult> RunAsync(AIPlanningRequest request,
        AIExecutionContext context,
        IProgress<string> streamingProgress = null,
        CancellationToken cancellationToken = default);
    bool IsRuntimeReady { get; }

    IAsyncEnumerable<CallaTroAgentEvent> RunEventsAsync(AIPlanningRequest request,
        AIExecutionContext context,
        CancellationToken cancellationToken = default);

    void ResetConversation(string conversationKey);

    /// <summary>
    /// lastSeq defaults to 0 and comes after the cancellation token, so a caller who passes it by
    /// position must also pass a token, or else name the argument.
    /// </summary>
    Task AdoptConversationAsync(string conversationKey,
        string sessionId,
        CancellationToken cancellationToken = default,
        long lastSeq = 0);

    Task HydratePendingActionsAsync(string sessionId,
        IList<CallaTroPendingAction> actions,
        CancellationToken cancellationToken = default);

    Task ApprovePendingActionAsync(CallaTroPendingAction action, CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload that adds an approval scope string. The two-argument form takes no scope.
    /// </summary>
    Task ApprovePendingActionAsync(CallaTroPendingAction action,
        string approvalScope,
        CancellationToken cancellationToken = default);

    Task RejectPendingActionAsync(CallaTroPendingAction action, CancellationToken cancellationToken = default);

    IAsyncEnumerable<CallaTroAgentEvent> ResumeSessionEventsAsync(string sessionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// limit is nullable. Passing null sets no count here and leaves it to the implementation.
    /// </summary>
    Task<IReadOnlyList<CallaTroConversationSummary>> ListConversationsAsync(int? limit = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<CallaTroAgentEvent>> LoadConversationHistoryAsync(string sessionId,
        CancellationToken cancellationToken = default);

    Task<bool> DeleteConversationAsync(string sessionId, CancellationToken cancellationToken = default);

    Task ClearConversationHistoryAsync(CancellationToken cancellationToken = default);
}
