/*
 * Hooks three process-wide sources of unhandled exceptions (AppDomain, unobserved tasks and the
 * Avalonia UI dispatcher) and sends each one down one path: log to the Trade and Quote logs,
 * report to APM, then possibly show GlobalExceptionDialog. APM reports are deduplicated for the
 * life of the process, and AggregateExceptions are first split into their flattened inner
 * exceptions. The dialog is shown only for inner users and skipped for transient network and
 * timeout failures. At most one dialog is pending at a time, guarded by an interlocked flag shared
 * by the raising thread and the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using GalvaRia.Business.Authentication;
using GalvaRia.Logging;

namespace GalvaRia.FenvoTix.Desktop;

/// <summary>
/// 全局未处理异常处理器
/// </summary>
internal static class GlobalExceptionHandler
{
    /// <summary>前台 APM 上报 business 分类</summary>
    private const string GlobalExceptionApmBusiness = "Application";
    /// <summary>APM subname：UI 线程未处理异常</summary>
    private const string UiExceptionApmSubname = "UIException";
    /// <summary>APM subname：非 UI 线程未处理异常</summary>
    private const string NonUiExceptionApmSubname = "UnUIException";
    /// <summary>APM subname：Task 未观察异常</summary>
    private const string TaskExceptionApmSubname = "TaskException";
    /// <summary>
    /// Set of keys already sent to APM. Entries are never removed, so an identical failure is
    /// reported once per process; only the key matters and the byte value is unused.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _reportedGlobalExceptionKeys = new();
    /// <summary>
    /// 0 until the first Register call, then 1 permanently.
    /// </summary>
    private static int _registered;
    /// <summary>
    /// 1 from the moment a dialog is claimed until the posted UI callback finishes, otherwise 0.
    /// </summary>
    private static int _showingExceptionDialog;

    internal static void Register()
    {
        // Exchange makes Register idempotent even under concurrent calls: only the caller that
        // sees the old value 0 subscribes, so handlers are never attached twice.
        if (Interlocked.Exchange(ref _registered, 1) != 0)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject can be a non-Exception object or null, in which case a placeholder
            // exception is used so the rest of the pipeline always receives an Exception.
            HandleGlobalException(args.ExceptionObject as Exception ?? new Exception("未知未处理异常"), "AppDomain.UnhandledException", NonUiExceptionApmSubname);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            HandleGlobalException(args.Exception, "TaskScheduler.UnobservedTaskException", TaskExceptionApmSubname);
            // Marking the task exception observed after handling it stops it from being escalated
            // further by the task scheduler.
            args.SetObserved();
        };

        Dispatcher.UIThread.UnhandledException += (_, args) =>
        {
            HandleGlobalException(args.Exception, "Dispatcher.UIThread.UnhandledException", UiExceptionApmSubname);
            // Marks the dispatcher exception as handled so that it stops here after it has been
            // logged, reported and shown.
            args.Handled = true;
        };
    }

    private static void HandleGlobalException(Exception exception, string source, string apmSubname)
    {
        // A failing logger is ignored so that APM reporting and the dialog still run.
        try
        {
            LogHelper.Trade.LogError($"[GlobalException][{source}] {exception}");
            LogHelper.Quote.LogError($"[GlobalException][{source}] {exception}");
        }
        catch
        {
        }

        ReportGlobalExceptionToApm(exception, source, apmSubname);
        ShowExceptionDialogForInnerUser(exception, source);
    }

    private static void ReportGlobalExceptionToApm(Exception exception, string source, string apmSubname)
    {
        try
        {
            foreach (Exception apmException in EnumerateApmReportExceptions(exception))
            {
                string key = CreateGlobalExceptionReportKey(apmException, apmSubname);
                // TryAdd returns false when the same key was added earlier. For example, a second
                // UIException with the same type, message and stack trace is skipped.
                if (!_reportedGlobalExceptionKeys.TryAdd(key, 0))
                {
                    continue;
                }

                GalvaRia.Logging.APMException.AddUnhandledException(
                    GlobalExceptionApmBusiness,
                    apmSubname,
                    apmException);
            }
        }
        catch (Exception apmError)
        {
            try
            {
                LogHelper.Quote.LogError($"[GlobalException][{source}] APM upload failed: {apmError}");
            }
            catch
            {
            }
        }
    }

    private static void ShowExceptionDialogForInnerUser(Exception exception, string source)
    {
        // The Volatile.Read is only a cheap pre-check before the suppression test. Two threads can
        // both pass it, and the Exchange below decides which one proceeds.
        if (!CurrentUser.IsInnerUser || Volatile.Read(in _showingExceptionDialog) != 0)
        {
            return;
        }

        if (ShouldSuppressGlobalExceptionDialog(exception))
        {
            try
            {
                LogHelper.Trade.LogInfo("[GlobalException][" + source + "] dialog suppressed for transient network exception.");
                LogHelper.Quote.LogInfo("[GlobalException][" + source + "] dialog suppressed for transient network exception.");
            }
            catch
            {
            }

            return;
        }

        // Only the caller that swaps 0 for 1 posts a dialog, and later exceptions are dropped
        // until the flag is reset.
        if (Interlocked.Exchange(ref _showingExceptionDialog, 1) != 0)
        {
            return;
        }

        // The handler can run on any thread, so the window is created on the UI thread through
        // Post.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await GlobalExceptionDialog.ShowAsync(exception, source);
            }
            catch
            {
            }
            finally
            {
                // Runs when ShowAsync completes. For a modal dialog that is after it closes, but
                // for the non-modal fallback it is immediate, so the flag reopens right away.
                Interlocked.Exchange(ref _showingExceptionDialog, 0);
            }
        });
    }

    private static IEnumerable<Exception> EnumerateApmReportExceptions(Exception exception)
    {
        if (exception is AggregateException aggregateException)
        {
            foreach (Exception innerException in aggregateException.Flatten().InnerExceptions)
            {
                yield return innerException;
            }

            yield break;
        }

        yield return exception;
    }

    /// <summary>
    /// Keys join the subname, full type name, message and stack trace with "|". A null stack trace
    /// adds nothing, so thrown and never-thrown instances of the same exception get different keys.
    /// </summary>
    private static string CreateGlobalExceptionReportKey(Exception exception, string apmSubname)
    {
        return string.Concat(
            apmSubname,
            "|",
            exception.GetType().FullName,
            "|",
            exception.Message,
            "|",
            exception.StackTrace);
    }

    /// <summary>
    /// Returns true if any exception in the whole tree is a network or timeout failure. A
    /// cancellation counts only when its direct inner exception is a timeout, HTTP or socket
    /// exception, or its message mentions HttpClient.Timeout. A bare OperationCanceledException
    /// with no inner exception therefore still shows the dialog.
    /// </summary>
    private static bool ShouldSuppressGlobalExceptionDialog(Exception exception)
    {
        foreach (Exception current in EnumerateExceptions(exception))
        {
            if (current is TimeoutException)
            {
                return true;
            }

            if (current is TaskCanceledException || current is OperationCanceledException)
            {
                if (current.InnerException is TimeoutException ||
                    current.InnerException is HttpRequestException ||
                    current.InnerException is SocketException ||
                    current.Message.Contains("HttpClient.Timeout", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // The type is matched by full name string, so this check needs no compile-time
            // reference to that exception type.
            if (string.Equals(current.GetType().FullName, "GalvaRia.Http.HttpRequestFailedException", StringComparison.Ordinal) &&
                current.Message.Contains("HTTP request timeout", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (current is HttpRequestException || current is SocketException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Depth-first walk over both InnerException chains and flattened AggregateException children
    /// using an explicit stack. Order and repeat visits do not change the caller's any-match
    /// result.
    /// </summary>
    private static IEnumerable<Exception> EnumerateExceptions(Exception exception)
    {
        var pending = new Stack<Exception>();
        pending.Push(exception);

        while (pending.Count > 0)
        {
            Exception current = pending.Pop();
            yield return current;

            if (current is AggregateException aggregateException)
            {
                foreach (Exception innerException in aggregateException.Flatten().InnerExceptions)
                {
                    pending.Push(innerException);
                }
            }

            if (current.InnerException != null)
            {
                pending.Push(current.InnerException);
            }
        }
    }
}
