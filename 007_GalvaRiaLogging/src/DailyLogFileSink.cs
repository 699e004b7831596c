/*
 * Serilog sink that writes formatted events to one file per local day, named prefix + yyyyMMdd +
 * ".log", in the given directory. Emit formats each event outside the lock; under _gate it opens
 * or rolls the day's file, applies the size cap and appends. Each time a file is opened, Prune
 * deletes older files by age and by count. With a flush interval a timer calls Flush on that
 * schedule; otherwise every write is flushed at once. After Dispose, Emit drops events.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace GalvaRia.Logging
{
    public sealed class DailyLogFileSink : ILogEventSink, IDisposable
    {
        // The sink owns one append handle; we serialize around it for rollover.
        readonly Lock _gate = new();
        readonly string _directory;
        readonly string _prefix;
        readonly ITextFormatter _formatter;
        /// <summary>
        /// Byte cap for the current day's file, applied in Emit.
        /// </summary>
        readonly long _capacity;
        readonly int _retainedFileCount;
        readonly int? _retentionDays;
        readonly Timer? _flushTimer;
        FileStream? _file;
        DateTime _day;
        bool _disposed;

        public DailyLogFileSink(string directory, string prefix, string template,
            long capacity, int retainedFileCount, int? retentionDays = null, TimeSpan? flushInterval = null)
        {
            _directory = directory;
            _prefix = prefix;
            _formatter = new MessageTemplateTextFormatter(template, null);
            _capacity = capacity;
            // At least 1, because Prune counts the file currently in use as one retained file.
            _retainedFileCount = Math.Max(1, retainedFileCount);
            _retentionDays = retentionDays;
            if (flushInterval is { } interval)
                _flushTimer = new Timer(_ => Flush(), null, interval, interval);
        }

        public void Emit(LogEvent logEvent)
        {
            // Formatting and UTF-8 encoding happen before the lock is taken, so a slow formatter
            // does not hold up other writers.
            using var buffer = new StringWriter(CultureInfo.InvariantCulture);
            _formatter.Format(logEvent, buffer);
            var text = buffer.ToString();
            var message = Encoding.UTF8.GetBytes(text);
            using var _ = _gate.EnterScope();
            if (_disposed) return;
            var today = DateTime.Now.Date;
            // Opens a file on the first write or when the local date changes, closing the old
            // handle first.
            if (_file is null || today != _day) {
                _file?.Dispose();
                _file = null;
                Directory.CreateDirectory(_directory);
                var path = Path.Combine(_directory, _prefix + today.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
                    + ".log");
                // OpenOrCreate followed by a seek to the end appends to a file left by an earlier
                // run on the same day. FileShare.Read lets other readers open the file while the
                // sink holds it.
                _file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                _file.Seek(0, SeekOrigin.End);
                _day = today;
                Prune(path, today);
            }
            // When the message would pass the cap, the file is emptied and writing restarts at
            // offset 0. Example: capacity 1000, position 900, 150-byte message gives 150 > 100, so
            // the file is truncated. At position 0 a message is written even if it is larger than
            // the cap.
            if (_file.Position > 0 && message.Length > _capacity - _file.Position) {
                _file.SetLength(0);
                _file.Position = 0;
            }
            _file.Write(message);
            // Without a timer each event is flushed at once; with a timer, data can wait up to one
            // interval.
            if (_flushTimer is null) _file.Flush();
        }

        void Prune(string current, DateTime today)
        {
            try {
                // Matches the prefix, 8 digits, an optional _N and ".log". With prefix "app", both
                // appYYYYMMDD.log and appYYYYMMDD_3.log match.
                var pattern = "^" + Regex.Escape(_prefix) + "(?<day>[0-9]{8})(?:_[0-9]+)?\\.log$";
                // The current file takes one slot of the count budget. With retainedFileCount 3,
                // the current file and the two newest other files are kept.
                var remainingRetainedFiles = _retainedFileCount - 1;
                // A descending ordinal name sort puts the newest day first, because the 8-digit
                // date sorts lexically.
                foreach (var candidate in Directory.EnumerateFiles(_directory)
                    .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)) {
                    if (candidate == current) continue;
                    var match = Regex.Match(Path.GetFileName(candidate), pattern);
                    if (!match.Success || !DateTime.TryParseExact(match.Groups["day"].Value, "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var fileDay)) continue;
                    // 超出保留天数 → 删除
                    if (_retentionDays is { } retentionDays && fileDay < today.AddDays(-retentionDays)) {
                        File.Delete(candidate);
                        continue;
                    }
                    // 天数内（或没有天数限制）→ 按数量预算决定保留或删除
                    if (remainingRetainedFiles-- > 0) continue;
                    File.Delete(candidate);
                }
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            { SelfLog.WriteLine("Could not prune log files: {0}", exception.GetType().Name); }
        }

        /// <summary>
        /// Timer callback. It takes the same lock as Emit, so it never flushes in the middle of a
        /// write, and it sends IO errors to SelfLog instead of throwing on the timer thread.
        /// </summary>
        void Flush()
        { using var _ = _gate.EnterScope(); try { _file?.Flush(); } catch (IOException exception) { SelfLog.WriteLine("Could not flush log file: {0}", exception.GetType().Name); } }
        public void Dispose()
        {
            using var _ = _gate.EnterScope();
            // Repeated calls return at once.
            if (_disposed) return;
            _disposed = true;
            _flushTimer?.Dispose();
            _file?.Dispose();
            _file = null;
        }
    }
}
