/*
 * Writes user-action records as encrypted lines to separate daily log files on a background
 * thread. Callers submit strings or string factories; Log counts each one in _pendingCount, queues
 * it and signals a consumer thread that is started on first use. The consumer runs each factory,
 * encrypts the Base64 of its UTF-8 text and appends "PRIVOTEC1|" plus the ciphertext through a
 * writer that rotates by date and at 20 MB. StateLock guards the writer and rotation state, and
 * Flush polls _pendingCount until it reaches zero or time runs out. Without an encryptor, records
 * are dropped and one error is logged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace GalvaRia.Logging
{
    internal static class PrivotecActionLogWriter
    {
        private const string LogFilePrefix = "privotecAction";
        private const string CipherVersionPrefix = "PRIVOTEC1|";
        /// <summary>
        /// Limits _pendingCount, which counts queued items plus the one currently being written.
        /// </summary>
        private const int QueueCapacity = 4096;
        private const int RetainedFileCount = 10;
        /// <summary>
        /// 20 × 1024 × 1024 = 20,971,520 bytes, computed in long.
        /// </summary>
        private const long MaxFileSizeBytes = 20L * 1024 * 1024;

        /// <summary>
        /// Factories are queued instead of strings, so any formatting cost is paid on the consumer
        /// thread.
        /// </summary>
        private static readonly ConcurrentQueue<Func<string>> PendingMessages = new ConcurrentQueue<Func<string>>();
        /// <summary>
        /// Set wakes the consumer early; otherwise it polls every 500 ms.
        /// </summary>
        private static readonly AutoResetEvent WriteEvent = new AutoResetEvent(false);
        private static readonly object StateLock = new object();
        private static readonly Thread ConsumerThread = new Thread(ConsumeLoop)
        {
            IsBackground = true,
            Name = "GalvaRia.PrivotecActionLogWriter"
        };

        /// <summary>
        /// Resolved, and created, when the type is first initialised; ConfigureForTests is the only
        /// code here that changes it.
        /// </summary>
        private static string _logDirectory = LoggingPaths.GetLogDir();
        private static Func<string, string>? _encryptor;
        private static StreamWriter? _writer;
        /// <summary>
        /// The empty value never equals a date, so the first write always opens a file.
        /// </summary>
        private static string _currentDate = string.Empty;
        private static int _currentFileIndex;
        private static int _pendingCount;
        private static int _consumerStarted;
        private static int _encryptionUnavailableReported;

        internal static void ConfigureEncryptor(Func<string, string>? encryptor)
        {
            // Volatile.Write makes the new delegate visible to both submitting threads and the
            // consumer thread.
            Volatile.Write(ref _encryptor, encryptor);
            if (encryptor != null)
            {
                Interlocked.Exchange(ref _encryptionUnavailableReported, 0);
            }
        }

        /// <summary>
        /// 提交一条 privotecAction 原始字符串，文件写入在后台线程完成。
        /// </summary>
        internal static void Log(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            // Blank input is dropped above, before any closure is allocated.
            Log(() => json);
        }

        /// <summary>
        /// 提交一条延迟构建的 privotecAction 原始字符串，让格式化诊断移出 UI 线程。
        /// </summary>
        /// <param name="jsonFactory">日志字符串构造器。</param>
        internal static void Log(Func<string> jsonFactory)
        {
            // Records whether the catch must undo the increment, so a failure never leaves a slot
            // reserved for an item that was not queued.
            var pendingIncremented = false;
            try
            {
                // This throw is swallowed by the method's own catch, so a null factory is silently
                // ignored, as are all other failures here.
                ArgumentNullException.ThrowIfNull(jsonFactory);
                if (Volatile.Read(ref _encryptor) == null)
                {
                    ReportEncryptionUnavailableOnce();
                    return;
                }

                EnsureConsumerStarted();

                // Reserves a slot before enqueuing. With 4096 items pending, the next caller sees
                // 4097, gives the slot back and its record is dropped.
                var queued = Interlocked.Increment(ref _pendingCount);
                pendingIncremented = true;
                if (queued > QueueCapacity)
                {
                    Interlocked.Decrement(ref _pendingCount);
                    pendingIncremented = false;
                    return;
                }

                PendingMessages.Enqueue(jsonFactory);
                // Once the item is queued, the consumer owns the decrement, so a later exception
                // must not undo it.
                pendingIncremented = false;
                WriteEvent.Set();
            }
            catch
            {
                if (pendingIncremented)
                {
                    Interlocked.Decrement(ref _pendingCount);
                }
            }
        }

        internal static bool Flush(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow.Add(timeout);
            // With a zero or negative timeout, the loop is skipped and only the flush and final
            // check run.
            while (Volatile.Read(ref _pendingCount) > 0 && DateTime.UtcNow < deadline)
            {
                WriteEvent.Set();
                Thread.Sleep(10);
            }

            lock (StateLock)
            {
                _writer?.Flush();
            }

            // The consumer decrements only after writing, so true means every submitted record
            // reached the writer before the flush above.
            return Volatile.Read(ref _pendingCount) == 0;
        }

        private static void EnsureConsumerStarted()
        {
            // Only the caller that moves the flag from 0 to 1 starts the thread. If Start throws,
            // the flag is reset and the exception reaches Log's catch.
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

        /// <summary>
        /// 后台写入循环，退出高频 UI 回调路径。
        /// </summary>
        private static void ConsumeLoop()
        {
            while (true)
            {
                try
                {
                    while (PendingMessages.TryDequeue(out var jsonFactory))
                    {
                        try
                        {
                            // The factory runs here. If it throws, the finally still releases its
                            // slot, the outer catch logs the error, and the remaining items wait
                            // for the next pass.
                            var json = jsonFactory();
                            if (!string.IsNullOrWhiteSpace(json))
                            {
                                WriteEncryptedMessage(json);
                            }
                        }
                        finally
                        {
                            Interlocked.Decrement(ref _pendingCount);
                        }
                    }

                    // One flush per drained batch gets lines to disk without a flush per record.
                    lock (StateLock)
                    {
                        _writer?.Flush();
                    }
                }
                catch (Exception ex)
                {
                    // Failures are reported through the main text log, which also raises Quote's
                    // events when debug output is on.
                    LogHelper.Quote.LogError($"PrivotecActionLogWriter.ConsumeLoop failed: {ex}");
                }

                WriteEvent.WaitOne(500);
            }
        }

        /// <summary>
        /// 写入带版本前缀的密文；没有加密器时拒绝写明文。
        /// </summary>
        /// <param name="message">待加密诊断消息。</param>
        private static void WriteEncryptedMessage(string message)
        {
            // Checked again because the encryptor may be cleared after a record was queued. Such a
            // record is then consumed without being written.
            var encryptor = Volatile.Read(ref _encryptor);
            if (encryptor == null)
            {
                ReportEncryptionUnavailableOnce();
                return;
            }

            // The encryptor always receives ASCII Base64; for example, "{}" becomes "e30=".
            var plainText = Convert.ToBase64String(Encoding.UTF8.GetBytes(message));
            var cipherText = encryptor(plainText);
            if (string.IsNullOrWhiteSpace(cipherText))
            {
                // Thrown into ConsumeLoop, which logs it; the record is not written in clear.
                throw new InvalidOperationException("privotecAction 加密器返回了空密文。");
            }

            lock (StateLock)
            {
                EnsureWriter();
                _writer!.WriteLine(CipherVersionPrefix + cipherText);
            }
        }

        private static void EnsureWriter()
        {
            var now = DateTime.Now;
            var currentDate = now.ToString("yyyyMMdd");

            // Dates use local time. A writer is reopened when none exists, the day changes, or the
            // current file has reached 20,971,520 bytes.
            var needRotate = _writer == null
                || _currentDate != currentDate
                || _writer.BaseStream.Length >= MaxFileSizeBytes;

            if (!needRotate)
            {
                return;
            }

            CloseWriter();
            Directory.CreateDirectory(_logDirectory);
            _currentDate = currentDate;
            // Resumes the first file for the day that is still under the cap, e.g.
            // privotecAction_20240115_2.log once _0 and _1 are full.
            _currentFileIndex = ResolveFileIndex(currentDate);

            var filePath = GetFilePath(currentDate, _currentFileIndex);
            // Append mode continues a partly filled file. The UTF-8 encoding has no byte-order
            // mark, so a resumed file gets no marker in mid-file, and ReadWrite sharing lets other
            // readers open it.
            _writer = new StreamWriter(new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
            // Pruning runs on each open, including the first one after the process starts.
            DeleteExpiredFiles();
        }

        private static int ResolveFileIndex(string currentDate)
        {
            // Probes index 0, 1, 2 and so on, and returns the first index that is either missing
            // or still under the cap.
            var index = 0;

            while (File.Exists(GetFilePath(currentDate, index)))
            {
                var currentFileInfo = new FileInfo(GetFilePath(currentDate, index));
                if (currentFileInfo.Length < MaxFileSizeBytes)
                {
                    break;
                }

                index++;
            }

            return index;
        }

        private static string GetFilePath(string date, int index)
        {
            // Index 0 has no suffix: privotecAction_20240115.log, while index 3 gives
            // privotecAction_20240115_3.log.
            var suffix = index == 0 ? string.Empty : $"_{index}";
            return Path.Combine(_logDirectory, $"{LogFilePrefix}_{date}{suffix}.log");
        }

        private static void DeleteExpiredFiles()
        {
            try
            {
                var directoryInfo = new DirectoryInfo(_logDirectory);
                // The pattern matches every date and index, and files are ordered newest write
                // first. Skipping ten keeps the ten most recently written files, including the one
                // just opened.
                var files = directoryInfo
                    .GetFiles($"{LogFilePrefix}_*.log")
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .ToList();

                foreach (var file in files.Skip(RetainedFileCount))
                {
                    file.Delete();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"PrivotecActionLogWriter.DeleteExpiredFiles failed: {ex}");
            }
        }

        private static void CloseWriter()
        {
            // Callers already hold StateLock, so no write can slip in between the flush and the
            // dispose.
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }

        private static void ReportEncryptionUnavailableOnce()
        {
            // Exchange returns the earlier value, so only the first call after a reset logs the
            // error.
            if (Interlocked.Exchange(ref _encryptionUnavailableReported, 1) == 0)
            {
                LogHelper.Quote.LogError("privotecAction 加密器未配置，已拒绝写入用户行为日志。");
            }
        }

        internal static void ConfigureForTests(string logDirectory, Func<string, string>? encryptor)
        {
            // Drains pending records for up to two seconds, then closes the writer and resets the
            // date, so the next write opens a file in the new directory.
            Flush(TimeSpan.FromSeconds(2));
            lock (StateLock)
            {
                CloseWriter();
                _logDirectory = logDirectory;
                _currentDate = string.Empty;
                _currentFileIndex = 0;
            }

            ConfigureEncryptor(encryptor);
        }
    }
}
