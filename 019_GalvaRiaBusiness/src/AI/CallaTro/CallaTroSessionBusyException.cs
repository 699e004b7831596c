using System;

namespace GalvaRia.Business.AI.CallaTro;

/// <summary>
/// Signals that the CallaTro session is still running and cannot take another message yet.
/// </summary>
public sealed class CallaTroSessionBusyException : InvalidOperationException
{
    /// <summary>The run_id of the in-flight run, if known.</summary>
    public string? RunId { get; }

    /// <summary>
    /// The run id is placed in the message only when it is not blank; otherwise a generic busy text
    /// is used.
    /// </summary>
    public CallaTroSessionBusyException(string? runId)
        : base(string.IsNullOrWhiteSpace(runId)
            ? "CallaTro 会话仍在运行，请等待当前 stream 收到 done 后再发送，或手动中止后重发。"
            : $"CallaTro 会话仍在运行（run_id={runId}），请等待当前 stream 收到 done 后再发送，或手动中止后重发。")
    {
        RunId = runId;
    }
}
