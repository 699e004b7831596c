/*
 * Subscribes once to three process-wide unhandled-exception sources: AppDomain, TaskScheduler and
 * the Avalonia UI dispatcher. Each exception goes through one pipeline: it is logged to Trade and
 * Quote, reported to APM with de-duplication, and may then be shown in GlobalExceptionDialog. APM
 * reporting flattens AggregateExceptions and records a key built from subname, type, message and
 * stack trace. As a result, each distinct failure is uploaded once per process. The dialog appears
 * only for inner users, at most one at a time, and never when the exception chain contains a
 * timeout or network failure. Task and UI-thread exceptions are marked observed or handled after
 * processing.
 */
using System.Collections.Concurrent;
using Avalonia.Threading;
using GalvaRia.Logging;
using GalvaRia.Business.Authentication;

namespace GalvaRia.Desktop;

internal static class GlobalExceptionHandler
{
    private const string GlobalExceptionApmBusiness = "Application";
    private const string UiExceptionApmSubname = "UIException";
    private const string NonUiExceptionApmSubname = "UnUIException";
    private const string TaskExceptionApmSubname = "TaskException";
    /// <summary>
    /// Used as a concurrent set: the byte value is ignored. Keys are never removed, so the set
    /// grows for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _reportedGlobalExceptionKeys = new();
    /// <summary>
    /// Holds 0 or 1. Interlocked.Exchange makes concurrent or repeated Register calls subscribe
    /// only once.
    /// </summary>
    private static int _registered;
    /// <summary>
    /// Set to 1 while a dialog is queued or open. It is reset in the posted callback's finally
    /// block.
    /// </summary>
    private static int _showingExceptionDialog;

    internal static void Register()
    {
        if (Interlocked.Exchange(ref _registered, 1) != 0)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception. A non-Exception object is replaced by a
            // generic Exception with a fixed message.
            HandleGlobalException(args.ExceptionObject as Exception ?? new Exception("未知未处理异常"), "AppDomain.UnhandledException", NonUiExceptionApmSubname);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            HandleGlobalException(args.Exception, "TaskScheduler.UnobservedTaskException", TaskExceptionApmSubname);
            // Marking the exception observed after handling stops it from being treated as
            // unobserved again by the task runtime.
            args.SetObserved();
        };

        Dispatcher.UIThread.UnhandledException += (_, args) =>
        {
            HandleGlobalException(args.Exception, "Dispatcher.UIThread.UnhandledException", UiExceptionApmSubname);
            // Handled = true keeps the dispatcher from rethrowing, so UI-thread faults do not end
            // the app.
            args.Handled = true;
        };
    }

    private static void HandleGlobalException(Exception exception, string source, string apmSubname)
    {
        // Logging failures are swallowed, so APM reporting and the dialog still run.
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
            foreach (Exception reportException in EnumerateApmReportExceptions(exception))
            {
                string exceptionKey = CreateGlobalExceptionReportKey(reportException, apmSubname);
                // TryAdd is atomic, so if two threads raise the same failure only one uploads it.
                // For example, the same exception type, message and stack seen twice under
                // UIException is reported once. The same failure under TaskException has a
                // different key and is reported again.
                if (_reportedGlobalExceptionKeys.TryAdd(exceptionKey, 0))
                {
                    APMException.AddUnhandledException(GlobalExceptionApmBusiness, apmSubname, reportException);
                }
            }
        }
        catch (Exception reportException)
        {
            try
            {
                LogHelper.Quote.LogError($"[GlobalException][{source}] APM upload failed: {reportException}");
            }
            catch
            {
            }
        }
    }

    private static void ShowExceptionDialogForInnerUser(Exception exception, string source)
    {
        // An exception that arrives while a dialog is already open is dropped, not queued. This
        // read is only a cheap early exit; the Interlocked exchange below decides.
        if (!CurrentUser.IsInnerUser || Volatile.Read(ref _showingExceptionDialog) != 0)
        {
            return;
        }

        if (ShouldSuppressGlobalExceptionDialog(exception))
        {
            try
            {
                LogHelper.Trade.LogInfo($"[GlobalException][{source}] dialog suppressed for transient network exception.");
                LogHelper.Quote.LogInfo($"[GlobalException][{source}] dialog suppressed for transient network exception.");
            }
            catch
            {
            }

            return;
        }

        // The flag is claimed atomically, so a concurrent caller that also passed the Volatile
        // read returns here.
        if (Interlocked.Exchange(ref _showingExceptionDialog, 1) != 0)
        {
            return;
        }

        // AppDomain and TaskScheduler events can fire off the UI thread, so the dialog is posted
        // to the dispatcher. The finally block clears the flag once ShowAsync finishes, even if
        // showing the dialog threw.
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
                Interlocked.Exchange(ref _showingExceptionDialog, 0);
            }
        });
    }

    private static IEnumerable<Exception> EnumerateApmReportExceptions(Exception exception)
    {
        // Flatten unwraps nested aggregates, so each leaf is reported on its own. A non-aggregate
        // exception is reported as itself, without its inner chain.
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

    private static string CreateGlobalExceptionReportKey(Exception exception, string apmSubname)
    {
        // A null StackTrace concatenates as empty. Thrown-and-caught copies of one failure share a
        // key only when their stack text matches.
        return string.Concat(
            apmSubname,
            "|",
            exception.GetType().FullName,
            "|",
            exception.Message,
            "|",
            exception.StackTrace);
    }

    private static bool ShouldSuppressGlobalExceptionDialog(Exception exception)
    {
        foreach (Exception item in EnumerateExceptions(exception))
        {
            // A match anywhere in the chain suppresses the dialog. Suppression applies to direct
            // timeout, HTTP or socket exceptions. It also applies to cancellations whose immediate
            // inner is one of those, or whose message mentions HttpClient.Timeout.
            // TaskCanceledException derives from OperationCanceledException, so either type check
            // catches it. For example, an AggregateException wrapping a TaskCanceledException
            // whose inner is a TimeoutException matches at the TaskCanceledException.
            if (item is TimeoutException
                || item is System.Net.Http.HttpRequestException
                || item is System.Net.Sockets.SocketException
                || ((item is TaskCanceledException || item is OperationCanceledException)
                    && (item.InnerException is TimeoutException
                        || item.InnerException is System.Net.Http.HttpRequestException
                        || item.InnerException is System.Net.Sockets.SocketException
                        || item.Message.Contains("HttpClient.Timeout", StringComparison.OrdinalIgnoreCase)))
                || (string.Equals(item.GetType().FullName, "GalvaRia.Http.HttpRequestFailedException", StringComparison.Ordinal)
                    && item.Message.Contains("HTTP request timeout", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<Exception> EnumerateExceptions(Exception exception)
    {
        // Depth-first walk with an explicit stack over aggregate children and InnerException
        // links. An aggregate's InnerException is also one of its children, so that child can be
        // yielded twice; this does not change the any-match result above.
        Stack<Exception> pending = new();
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

            if (current.InnerException is not null)
            {
                pending.Push(current.InnerException);
            }
        }
    }
}
