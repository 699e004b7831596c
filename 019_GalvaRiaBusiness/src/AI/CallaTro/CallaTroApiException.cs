/*
 * Exception that carries a CallaTro error code, an HTTP status and an optional detail. The Is*
 * properties let callers branch on the code directly. The main constructor builds its message with
 * BuildMessage. The shorter constructor keeps the given message unchanged, sets HttpStatus to 0
 * and leaves Detail null.
 */
using System;

namespace GalvaRia.Business.AI.CallaTro;

/// <summary>
/// Signals an CallaTro runtime API error.
/// </summary>
public sealed class CallaTroApiException : InvalidOperationException
{
    public CallaTroApiErrorCode ErrorCode { get; }
    public int HttpStatus { get; }
    public string? Detail { get; }

    public CallaTroApiException(
        CallaTroApiErrorCode errorCode,
        int httpStatus,
        string message,
        string? detail = null,
        Exception? inner = null)
        : base(BuildMessage(errorCode, httpStatus, message, detail), inner)
    {
        ErrorCode = errorCode;
        HttpStatus = httpStatus;
        Detail = detail;
    }

    /// <summary>
    /// Each flag is true only for its single matching error code.
    /// </summary>
    public bool IsTokenStale => ErrorCode == CallaTroApiErrorCode.TokenStale;
    public bool IsSessionLost => ErrorCode == CallaTroApiErrorCode.SessionLost;
    public bool IsPendingExpired => ErrorCode == CallaTroApiErrorCode.PendingExpired;
    public bool IsTransient => ErrorCode == CallaTroApiErrorCode.Transient;
    public bool IsSessionBusy => ErrorCode == CallaTroApiErrorCode.SessionBusy;

    public CallaTroApiException(CallaTroApiErrorCode errorCode, string message, Exception inner)
        : base(message, inner)
    {
        ErrorCode = errorCode;
        HttpStatus = 0;
    }

    private static string BuildMessage(CallaTroApiErrorCode errorCode, int httpStatus, string message, string? detail)
    {
        // For example, TokenStale with status 401, the message "expired" and no detail gives
        // "[TokenStale] HTTP 401: expired". When a detail is present, it is added after an em
        // dash.
        var head = $"[{errorCode}] HTTP {httpStatus}";
        return string.IsNullOrWhiteSpace(detail)
            ? $"{head}: {message}"
            : $"{head}: {message} — {detail}";
    }
}
