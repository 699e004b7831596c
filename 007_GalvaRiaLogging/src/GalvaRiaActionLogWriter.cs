/*
 * Writes user action JSON to the action log directory, encrypted, one line per message, through
 * one background consumer thread. Log accepts a string or a factory, refuses every message while
 * no encryptor is configured, caps pending messages at 4096 and queues the factory. ConsumeLoop
 * runs each factory, Base64-encodes the result, encrypts it and writes it after the cipher prefix.
 * Files are named GalvaRiaAction_yyyyMMdd[_N].log, roll on a date change and at 20 MB, and only
 * the 10 most recently written are kept. StateLock guards the writer and the file state.
 */
using System.Collections.Concurrent;
using System.Text;

namespace GalvaRia.Logging
{
    /// <summary>
    /// 独立用户行为日志 sink：加密写入结构化 JSON。
    /// </summary>
    internal static class GalvaRiaActionLogWriter
    {
        private const string LogFilePrefix = "GalvaRiaAction";
        private const string CipherVersionPrefix = "PRIVOTEC1|";
        private const int QueueCapacity = 4096;
        private const int RetainedFileCount = 10;
        private const long MaxFileSizeBytes = 20L * 1024L * 1024L;
        private static readonly ConcurrentQueue<Func<string>> PendingMessages =
            new ConcurrentQueue<Func<string>>();
        private static readonly AutoResetEvent WriteEvent = new AutoResetEvent(false);
        private static readonly object StateLock = new object();
        /// <summary>
        /// Created together with the type, but started only by EnsureConsumerStarted when the first
        /// message is accepted.
        /// </summary>
        private static readonly Thread ConsumerThread =
            new Thread(ConsumeLoop) { IsBackground = true, Name = "GalvaRia.GalvaRiaActionLogWriter" };
        private static Func<string, string>? _encryptor;
        private static StreamWriter? _writer;
        private static string _logDirectory = LoggingPaths.GetActionLogDir(LoggingPaths.GetLogDir());
        private static string _currentDate = string.Empty;
        private static int _currentFileIndex;
        /// <summary>
        /// Counts messages from reservation in Log until ConsumeLoop finishes them. It bounds the
        /// queue and tells Flush when all work has been written.
        /// </summary>
        private static int _pendingCount;
        private static int _consumerStarted;
        /// <summary>
        /// 0/1 flag so that the missing-encryptor error is logged once, until an encryptor is
        /// configured again.
        /// </summary>
        private static int _encryptionUnavailableReported;

        internal static void ConfigureEncryptor(Func<string, string>? encryptor)
        {
            // Setting a non-null encryptor re-arms the one-time error report.
            Volatile.Write(ref _encryptor, encryptor);
            if (encryptor != null)
                Interlocked.Exchange(ref _encryptionUnavailableReported, 0);
        }

        internal static void Log(string json)
        {
            // Blank JSON is dropped here; for the factory overload, blank output is dropped later
            // on the consumer thread.
            if (string.IsNullOrWhiteSpace(json))
                return;

            Log(() => json);
        }

        /// <summary>
        /// Nothing reaches the caller: a null factory, a missing encryptor, a thread start failure
        /// or a full queue all just drop the message.
        /// </summary>
        internal static void Log(Func<string> jsonFactory)
        {
            var reserved = false;
            try
            {
                ArgumentNullException.ThrowIfNull(jsonFactory);
                // Action JSON is encrypted by the externally configured encryptor.
                // Without an encryptor, never fall back to plaintext.
                if (Volatile.Read(ref _encryptor) == null)
                {
                    ReportEncryptionUnavailableOnce();
                    return;
                }
                EnsureConsumerStarted();
                // Reserve first, then check. Example: with 4096 pending, the next call gets 4097
                // and undoes its own reservation, so the count settles back at the cap.
                var pending = Interlocked.Increment(ref _pendingCount);
                reserved = true;
                if (pending > QueueCapacity)
                {
                    Interlocked.Decrement(ref _pendingCount);
                    reserved = false;
                    return;
                }

                PendingMessages.Enqueue(jsonFactory);
                // The queued item now owns the reservation and ConsumeLoop releases it, so the
                // catch below must not decrement it.
                reserved = false;
                WriteEvent.Set();
            }
            catch
            {
                if (reserved) Interlocked.Decrement(ref _pendingCount);
                // 丢弃或失败都不向调用者传播
            }
        }

        /// <summary>
        /// Polls every 10 ms, signalling the consumer each time, until nothing is pending or the
        /// deadline passes, then flushes the writer. It returns whether everything was written; a
        /// zero timeout only flushes.
        /// </summary>
        internal static bool Flush(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow.Add(timeout);
            while (Volatile.Read(ref _pendingCount) > 0 && DateTime.UtcNow < deadline)
            {
                WriteEvent.Set();
                Thread.Sleep(10);
            }

            lock (StateLock) _writer?.Flush();
            return Volatile.Read(ref _pendingCount) == 0;
        }

        private static void EnsureConsumerStarted()
        {
            // Only the caller that swaps 0 to 1 starts the thread. If Start throws, the flag is
            // reset and the exception goes to Log's catch, which drops that message.
            if (Interlocked.CompareExchange(ref _consumerStarted, 1, 0) == 0)
            {
                try
                {
                    ConsumerThread.Start();
                }
                catch
                {
                    Volatile.Write(ref _consumerStarted, 0);
                    throw;
                }
            }
        }

        private static void ConsumeLoop()
        {
            while (true)
            {
                try
                {
                    // Drains the whole queue before the single flush below. The decrement in
                    // finally releases each slot even when a factory throws.
                    while (PendingMessages.TryDequeue(out var jsonFactory))
                    {
                        try
                        {
                            // The factory is executed only by this consumer thread.
                            var json = jsonFactory();
                            // Blank factory output is not written but still counts as done.
                            if (!string.IsNullOrWhiteSpace(json))
                                WriteEncryptedMessage(json);
                        }
                        finally { Interlocked.Decrement(ref _pendingCount); }
                    }

                    lock (StateLock)
                    {
                        _writer?.Flush();
                    }
                }
                catch (Exception exception)
                {
                    // A failure ends the current drain pass; messages still queued are handled on
                    // the next pass.
                    LogHelper.Quote.LogError($"GalvaRiaActionLogWriter.ConsumeLoop failed: {exception}");
                }

                // Wakes at least every 500 ms even without a signal.
                WriteEvent.WaitOne(500);
            }
        }

        private static void WriteEncryptedMessage(string message)
        {
            // Read again on the consumer thread: if the encryptor was removed after a message was
            // queued, the message is dropped and the error is reported.
            var encryptor = Volatile.Read(in _encryptor);
            if (encryptor == null)
            {
                ReportEncryptionUnavailableOnce();
                return;
            }

            // The UTF-8 text is Base64-encoded before encryption; each line is "PRIVOTEC1|" followed
            // by the cipher.
            var envelope = Convert.ToBase64String(Encoding.UTF8.GetBytes(message));
            var cipher = encryptor(envelope);
            // An empty cipher throws. The exception leaves the drain loop after the slot is
            // released and is logged by ConsumeLoop.
            if (string.IsNullOrWhiteSpace(cipher))
                throw new InvalidOperationException("GalvaRiaAction 加密器返回了空密文。");

            lock (StateLock)
            {
                EnsureWriter();
                _writer!.WriteLine(CipherVersionPrefix + cipher);
            }
        }

        /// <summary>
        /// Called under StateLock. The writer is kept unless the date changed or the stream length
        /// reached 20 MB; BaseStream.Length leaves out text still buffered in the StreamWriter.
        /// </summary>
        private static void EnsureWriter()
        {
            var currentDate = DateTime.Now.ToString("yyyyMMdd");
            if (_writer != null && _currentDate == currentDate && _writer.BaseStream.Length < MaxFileSizeBytes)
                return;

            CloseWriter();
            Directory.CreateDirectory(_logDirectory);
            _currentDate = currentDate;
            // Picks the first file of the day that is under the cap, so a restart keeps appending
            // to the same file.
            _currentFileIndex = ResolveFileIndex(currentDate);
            _writer = new StreamWriter(
                new FileStream(GetFilePath(currentDate, _currentFileIndex), FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                new UTF8Encoding(false));
            // Runs on every reopen: the first write, a date change and a size roll.
            DeleteExpiredFiles();
        }

        /// <summary>
        /// Example: if the base file and _1 for the date are both 20 MB or more and _2 does not
        /// exist, the result is 2.
        /// </summary>
        private static int ResolveFileIndex(string currentDate)
        {
            var index = 0;
            while (File.Exists(GetFilePath(currentDate, index)) && new FileInfo(GetFilePath(currentDate, index)).Length >= MaxFileSizeBytes)
                index++;
            return index;
        }

        private static string GetFilePath(string date, int index)
        {
            var suffix = index == 0 ? string.Empty : $"_{index}";
            return Path.Combine(_logDirectory, $"{LogFilePrefix}_{date}{suffix}.log");
        }

        private static void DeleteExpiredFiles()
        {
            try
            {
                // Orders by last write time, not by name, and keeps the first 10, counting the
                // file just opened.
                var logFiles = new DirectoryInfo(_logDirectory).GetFiles("GalvaRiaAction_*.log")
                    .OrderByDescending(@file => @file.LastWriteTimeUtc)
                    .ToList();
                foreach (var file in logFiles.Skip(RetainedFileCount))
                    file.Delete();
            }
            catch (Exception exception)
            {
                LogHelper.Quote.LogError($"GalvaRiaActionLogWriter.DeleteExpiredFiles failed: {exception}");
            }
        }

        private static void CloseWriter()
        {
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }

        private static void ReportEncryptionUnavailableOnce()
        {
            if (Interlocked.Exchange(ref _encryptionUnavailableReported, 1) == 0)
                LogHelper.Quote.LogError("GalvaRiaAction 加密器未配置，已拒绝写入用户行为日志。");
        }

        /// <summary>
        /// Drains for up to 2 s, closes the current file and points the writer at the new root; the
        /// next write opens a fresh file there.
        /// </summary>
        internal static void ConfigureForTests(string logRoot, Func<string, string>? encryptor)
        {
            Flush(TimeSpan.FromSeconds(2));
            lock (StateLock)
            {
                CloseWriter();
                _logDirectory = LoggingPaths.GetActionLogDir(logRoot);
                _currentDate = string.Empty;
                _currentFileIndex = 0;
            }
            ConfigureEncryptor(encryptor);
        }
    }
}
