/*
 * Writes lines of the "Cbas" log type to a dated file through a producer/consumer queue. Callers
 * enqueue timestamped items, and Init lazily creates the writer for today's file and starts a
 * single background consumer thread. The consumer Base64-wraps each line, passes it through an
 * optional encryptor, and writes it. When the queue is empty it flushes, switches to a new file
 * after the date changes, and waits for the next signal. _sync guards creating and replacing the
 * shared DefaultWriter, and old files are pruned whenever a writer is created.
 */
using System.Collections.Concurrent;
using System.Text;

namespace GalvaRia.Logging
{
    internal static class EncryptLog
    {
        private static string LogFileName { get; set; } = "Futures";
        private static string _logFilePath = "";
        /// <summary>
        /// Assigning the path creates the directory first, so the StreamWriter opened in Init does
        /// not fail on a missing folder.
        /// </summary>
        private static string LocalFilePath
        {
            get { return _logFilePath; }
            set
            {
                if (!Directory.Exists(value))
                    Directory.CreateDirectory(value);

                _logFilePath = value;
            }
        }
        private static readonly object _sync = new object();
        private static readonly ConcurrentQueue<LogItem> LogItems = new ConcurrentQueue<LogItem>();
        private static readonly AutoResetEvent WriteEvent = new AutoResetEvent(false);

        private static volatile StreamWriter DefaultWriter = null;
        private static volatile bool _isConsumerRunning = false;
        /// <summary>
        /// The yyyyMMdd date of the file currently open; the consumer compares it with today to
        /// decide when to roll over.
        /// </summary>
        private static string _fileTime;

        /// <summary>
        /// Optional caller-supplied encryptor applied to the Base64-encoded form of each
        /// formatted line before it's written to disk. Set via <see cref="ConfigureEncryptor"/>;
        /// returning <c>null</c> or empty falls back to the Base64 encoding.
        /// </summary>
        internal static Func<string, string>? _encryptor;

        internal static void LogCbas(string format)
        {
            Enqueue("Cbas", format);
        }

        /// <summary>
        /// Configure the encryptor used for every line written to the CBAS log file.
        /// Call with <c>null</c> to revert to plain (Base64-wrapped) output.
        /// </summary>
        internal static void ConfigureEncryptor(Func<string, string>? encryptor)
        {
            _encryptor = encryptor;
        }

        /// <summary>
        /// If the writer cannot be created, the item is dropped silently rather than queued with no
        /// consumer.
        /// </summary>
        private static void Enqueue(string type, string format)
        {
            if (DefaultWriter == null)
            {
                Init();
                if (DefaultWriter == null) return;
            }
            LogItem logItem = new LogItem();
            logItem.time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            logItem.type = type;
            logItem.format = format;
            LogItems.Enqueue(logItem);
            // Wakes the consumer immediately instead of leaving it to its 1-second timed wait.
            WriteEvent.Set();
        }

        /// <summary>
        /// Double-checked locking: the unlocked check keeps the common path cheap, and the recheck
        /// under _sync stops two threads from both opening the file. _isConsumerRunning ensures at
        /// most one consumer thread is started, including after a rollover Init from inside the
        /// consumer.
        /// </summary>
        private static void Init()
        {
            if (DefaultWriter != null)
                return;

            lock (_sync)
            {
                if (DefaultWriter == null)
                {
                    try
                    {
                        LocalFilePath = LogManager.CurrentLoggerModel.LogFilePath;
                        _fileTime = DateTime.Now.ToString("yyyyMMdd");
                        // Pruning runs in parallel with opening the new writer, so it doesn't
                        // delay the first write.
                        Task.Run(DeleteOutTimeLog);
                        DefaultWriter = new StreamWriter(Path.Combine(LocalFilePath, LogFileName + "_" + _fileTime + ".log"), true);
                    }
                    catch
                    {
                        DefaultWriter = null;
                        return;
                    }
                    if (!_isConsumerRunning)
                    {
                        _isConsumerRunning = true;
                        new Thread(DoLog) { IsBackground = true }.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Dequeues one item per pass, so a burst is written line by line with no flush until the
        /// queue empties. A failed re-Init clears _isConsumerRunning and ends the thread, and the
        /// next Enqueue can start a new one. Any other exception is logged and followed by a
        /// 1-second pause so a persistent failure cannot spin.
        /// </summary>
        private static void DoLog()
        {
            while (true)
            {
                try
                {
                    var writer = DefaultWriter;
                    if (writer == null)
                    {
                        Init();
                        if (DefaultWriter == null)
                        {
                            _isConsumerRunning = false;
                            break;
                        }
                        continue;
                    }
                    if (LogItems.TryDequeue(out LogItem? loggerItem))
                    {
                        if (loggerItem != null)
                        {
                            string info = $"{loggerItem.time} [{loggerItem.type}] {loggerItem.format}";
                            info = Encrypt(info);
                            writer.WriteLine(info);
                        }
                    }
                    else
                    {
                        writer.Flush();
                        if (_fileTime != DateTime.Now.ToString("yyyyMMdd"))
                        {
                            lock (_sync)
                            {
                                //大于0点，删除写入对象，重新创建写入对象
                                DefaultWriter = null;
                                writer.Close();
                                writer.Dispose();
                            }
                            // Init sets _fileTime again when it succeeds; setting it here as well
                            // keeps the date check from firing on every pass if Init fails.
                            _fileTime = DateTime.Now.ToString("yyyyMMdd");
                            Init();
                            continue;
                        }
                        WriteEvent.WaitOne(1000);
                    }
                }
                catch (Exception ex)
                {
                    try { LogHelper.Quote.LogError($"EncryptLog.DoLog error: {ex}"); } catch { }
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// For example, with no encryptor the line "ab" is written as "YWI=". An encryptor that
        /// returns null or empty leaves the Base64 text as the written line.
        /// </summary>
        private static string Encrypt(string message)
        {
            // Inner envelope: Base64, used as-is when no encryptor is configured
            // or the encryptor returns nothing.
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(message));
            var enc = _encryptor;
            if (enc == null) return base64;
            string cipher = enc(base64);
            return string.IsNullOrEmpty(cipher) ? base64 : cipher;
        }

        /// <summary>
        /// Keeps at most 2 matching files, or 3 when one already contains today's date. Matches are
        /// sorted by ordinal path, so the yyyyMMdd suffix puts the oldest first and those are
        /// deleted. For example, 5 files including today's gives a count of 3, so the 2 oldest go.
        /// </summary>
        private static void DeleteOutTimeLog()
        {
            try
            {
                string[] logPaths = Directory.GetFiles(LocalFilePath);
                if (logPaths == null || logPaths.Length == 0)
                {
                    return;
                }

                List<string> logFiles = logPaths.Where(x => x.Contains(LogFileName)).ToList();
                List<string> logFilesToday = logFiles.Where(x => x.Contains(_fileTime)).ToList();

                long count = 2;
                if (logFilesToday != null && logFilesToday.Count > 0)
                {
                    count = 3;
                }

                if (logFiles.Count > count)
                {
                    long needDelLogCount = logFiles.Count - count;
                    logFiles = logFiles.OrderBy(x => x).ToList();
                    for (int i = 0; i < needDelLogCount; i++)
                    {
                        File.Delete(logFiles[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"删除cbas过期日志文件失败：{ex}");
            }
        }
    }
}
