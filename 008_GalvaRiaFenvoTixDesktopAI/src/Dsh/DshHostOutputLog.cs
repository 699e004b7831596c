/*
 * Records lines that a host process writes to stdout or stderr into daily log files with the
 * prefix dsh-host-, after scrubbing likely secrets and user home paths from them. The Serilog
 * logger is built lazily in AppPaths.LogDir on the first Write and then shared by every call.
 * Write tags each line with its stream and passes it through Redact, which applies the regex
 * patterns below in a fixed order.
 */
using System.Text.RegularExpressions;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using Serilog;
using Serilog.Core;
using LogEventLevel = Serilog.Events.LogEventLevel;
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static partial class DshHostOutputLog
{
    private const long MaxBytesPerFile = 10 * 1024 * 1024;
    private const int RetentionDays = 7;
    private const int RetainedFileCount = 10;
    private const int MaxLineChars = 4096;
    private const RegexOptions Options = RegexOptions.CultureInvariant;
    /// <summary>
    /// Lazy defaults to thread-safe creation, so concurrent first writes still build a single
    /// logger.
    /// </summary>
    private static readonly Lazy<Logger> Output = new(() => CreateLogger(AppPaths.LogDir));
    /// <summary>
    /// Passes the 10 MiB per-file, 10-file and 7-day limits to DailyLogFileSink; the template
    /// prints the Stream property unquoted before the message.
    /// </summary>
    internal static Logger CreateLogger(string directory)
    {
        return new LoggerConfiguration()
            .WriteTo.Sink(new DailyLogFileSink(directory, "dsh-host-",
                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Stream:l}] {Message:lj}{NewLine}",
                MaxBytesPerFile, RetainedFileCount, RetentionDays))
            .CreateLogger();
    }

    /// <summary>
    /// The value must not start with a quote, so a quoted value such as cookie: "abc" is left to
    /// SecretField, which keeps the quotes.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(set-cookie|cookie|proxy-authorization|authorization)\s*:\s*(?![""'\s])[^\r\n]*",
        RegexOptions.CultureInvariant)]
    private static partial Regex SecretHeader();
     /// <summary>
     /// A name must stand as a whole word, so "signal" is untouched while "sign=" matches; for
     /// example "password": "abc" becomes "password": "***" and token=abc123&amp;x=1 becomes
     /// token=***&amp;x=1.
     /// </summary>
     [GeneratedRegex(@"(?i)\b(set-cookie|cookie|authorization|proxy-authorization|x-api-key|api[_-]?key|access[_-]?key|secret|client[_-]?secret|password|passwd|pwd|access[_-]?token|refresh[_-]?token|id[_-]?token|token|ticket|session[_-]?id|sessionid|signature|sign|phone|mobile)\b(\s*[""']?\s*[:=]\s*)(""[^""]*""|'[^']*'|[^\s,;&}\]]+)",
         RegexOptions.CultureInvariant)]
    private static partial Regex SecretField();
     [GeneratedRegex(@"(?i)\b(bearer|basic)\s+[A-Za-z0-9._~+/=-]+", RegexOptions.CultureInvariant)]
    private static partial Regex Bearer();
    [GeneratedRegex(@"(https?://[^\s?#""'<>]+)\?[^\s""'<>]*", RegexOptions.CultureInvariant)]
    private static partial Regex UrlQuery();
    /// <summary>
    /// Flags standalone runs of 40 or more letters, digits, +, _ or - that contain at least one
    /// digit, with up to two = of padding; a 40-letter run with no digit is kept.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9+_=-])(?=[A-Za-z+_-]*[0-9])[A-Za-z0-9+_-]{40,}={0,2}(?![A-Za-z0-9+_=-])",
        RegexOptions.CultureInvariant)]
    private static partial Regex LongCredential();
    /// <summary>
    /// Keeps the home prefix and replaces only the user segment, so /home/someone/app becomes
    /// /home/~/app.
    /// </summary>
    [GeneratedRegex(@"(/Users/|/home/|[A-Za-z]:\\Users\\)[^/\\\s""']+", RegexOptions.CultureInvariant)]
    private static partial Regex HomeDirectory();

    internal static void Write(string stream, string line)
    {
        try
        {
            // Any stream name other than "stderr" is logged as stdout.
            Output.Value.ForContext("Stream", stream == "stderr" ? "stderr" : "stdout")
                .Information("{Line:l}", Redact(line));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Service output is diagnostic only; its log failures must not enter request control flow.
        }
    }

    internal static string Redact(string line)
    {
        // Lines longer than 4096 characters are cut first, so the patterns never scan more than
        // that plus the marker.
        string redacted = line.Length > MaxLineChars ? line[..MaxLineChars] + " [truncated]" : line;
        var safe = new System.Text.StringBuilder(redacted.Length);
        // Control characters other than tab, including CR and LF, become spaces, which keeps each
        // host line on one log line.
        foreach (char ch in redacted) safe.Append(char.IsControl(ch) && ch != '\t' ? ' ' : ch);
        redacted = safe.ToString();
        // Headers and bearer or basic tokens are masked before SecretField runs, so its pass over
        // an already masked "authorization: ***" only rewrites the same mask.
        redacted = SecretHeader().Replace(redacted, "$1: ***");
        redacted = Bearer().Replace(redacted, "$1 ***");
        // A quoted value keeps its quote character on both sides of the mask; an unquoted value
        // becomes plain ***.
        redacted = SecretField().Replace(redacted, match =>
            match.Groups[1].Value + match.Groups[2].Value +
            (match.Groups[3].Value[0] is '"' or '\'' ? match.Groups[3].Value[0] + "***" +
            match.Groups[3].Value[0] : "***"));
        redacted = UrlQuery().Replace(redacted, "$1?***");
        redacted = HomeDirectory().Replace(redacted, "$1~");
        return LongCredential().Replace(redacted, "***");
    }
}
