/*
 * Writes Cbas business log lines to LogFilePath/Futures_yyyyMMdd.log through one background
 * consumer. LogCbas queues an item with a timestamp and signals WriteEvent; the first call runs
 * Init, which opens the day's writer, starts a cleanup task and starts the DoLog thread. DoLog
 * dequeues each item, formats it as "time [type] text", encodes it with Encrypt and writes it as
 * one line. When the queue is empty, DoLog flushes and, on a date change, reopens the writer for
 * the new day. Encrypt uses the function set by ConfigureEncryptor and falls back to plain Base64.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Logging
{
    /// <summary>
    /// Cbas 业务日志：加密后写入 {LogFilePath}/Futures_yyyyMMdd.log。
    /// </summary>
    internal static class EncryptLog
    {
        private static string LogFileName { get; set; } = "Futures";
        private static string _logFilePath = "";
        /// <summary>
        /// Injected by ConfigureEncryptor and read once per line in Encrypt.
        /// </summary>
        internal static Func<string, string> _encryptor = null;

        /// <summary>
        /// The setter creates the directory when it is missing.
        /// </summary>
        private static string LocalFilePath
        {
            get => _logFilePath;
            set
            {
                if (!Directory.Exists(value))
                    Directory.CreateDirectory(value);
                _logFilePath = value;
            }
        }

        /// <summary>
        /// yyyyMMdd of the open file. DoLog compares it with today to roll the writer, and
        /// DeleteOutTimeLog uses it to find today's file.
        /// </summary>
        static string _fileTime = string.Empty;
        private static readonly object _sync = new object();
        private static readonly ConcurrentQueue<LogItem> LogItems =
            new ConcurrentQueue<LogItem>();
        private static readonly AutoResetEvent WriteEvent = new AutoResetEvent(false);
        /// <summary>
        /// Null means the writer is not initialised yet or is between days; Enqueue and DoLog both
        /// call Init to recover.
        /// </summary>
        private static volatile StreamWriter DefaultWriter = null;
        /// <summary>
        /// Keeps Init from starting a second consumer thread while one is running.
        /// </summary>
        private static volatile bool _isConsumerRunning = false;

        internal static void LogCbas(string format)
        {
            Enqueue("Cbas", format);
        }

        private static void Enqueue(string type, string format)
        {
            // If Init cannot open the file, the item is dropped.
            if (DefaultWriter == null)
            {
                Init();
                if (DefaultWriter == null) return;
            }

            var logItem = new LogItem();
            // The timestamp is taken when the item is queued, not when it is written.
            logItem.time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            logItem.type = type;
            logItem.format = format;
            LogItems.Enqueue(logItem);
            WriteEvent.Set();
        }

        /// <summary>
        /// Double-checked under _sync so that concurrent first calls open only one writer. If
        /// opening fails, DefaultWriter stays null and no consumer is started.
        /// </summary>
        private static void Init()
        {
            if (DefaultWriter != null) return;
            lock (_sync)
            {
                if (DefaultWriter == null)
                {
                    try
                    {
                        LocalFilePath = LogManager.CurrentLoggerModel.LogFilePath;
                        _fileTime = DateTime.Now.ToString("yyyyMMdd");
                        // Cleanup runs on the thread pool while the new file is being opened.
                        System.Threading.Tasks.Task.Run(DeleteOutTimeLog);

                        // append: true continues a file written earlier on the same day.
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
                        new System.Threading.Thread(DoLog) { IsBackground = true }.Start();
                    }
                }
            }
        }

        private static void DoLog()
        {
            while (true)
            {
                try
                {
                    // Local copy, because the rollover below can clear DefaultWriter.
                    var writer = DefaultWriter;
                    if (writer == null)
                    {
                        Init();
                        // If Init still fails, the thread clears _isConsumerRunning and exits, so
                        // a later successful Init can start a new consumer.
                        if (DefaultWriter == null)
                        {
                            _isConsumerRunning = false;
                            break;
                        }
                        continue;
                    }

                    LogItem logItem;
                    if (LogItems.TryDequeue(out logItem))
                    {
                        if (logItem != null)
                        {
                            string text = string.Format("{0} [{1}] {2}", logItem.time, logItem.type, logItem.format);
                            text = Encrypt(text);
                            writer.WriteLine(text);
                        }
                    }
                    else
                    {
                        writer.Flush();
                        // The date is checked only when the queue is empty, so while the queue is
                        // busy, lines keep going to the previous day's file until it drains.
                        if (_fileTime != DateTime.Now.ToString("yyyyMMdd"))
                        {
                            // DefaultWriter is cleared under _sync so that Init, which checks it
                            // under the same lock, opens the next day's file.
                            lock (_sync)
                            {
                                DefaultWriter = null;
                                writer.Close();
                                writer.Dispose();
                            }
                            _fileTime = DateTime.Now.ToString("yyyyMMdd");
                            Init();
                            continue;
                        }
                        // Waits at most 1 s, so the flush and the date check still run when
                        // nothing is being logged.
                        WriteEvent.WaitOne(1000);
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and the loop resumes after 1 s; the item that failed is
                    // not re-queued.
                    try { LogHelper.Quote.LogError($"EncryptLog.DoLog error: {ex}"); } catch { }
                    Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// The message is always Base64-encoded first, and the encryptor receives that Base64 text.
        /// A null or empty result from the encryptor keeps the Base64.
        /// </summary>
        private static string Encrypt(string message)
        {
            // 1. 先转成 Base64 字符串（方便处理和传输）
            string base64Content = Convert.ToBase64String(Encoding.UTF8.GetBytes(message));

            // 2. 如果有外部加密器，进行加密
            var encryptor = _encryptor;
            if (encryptor != null)
            {
                string encrypted = encryptor(base64Content);
                if (!string.IsNullOrEmpty(encrypted))
                    return encrypted;
            }

            // 3. 如果没有加密器或返回为空，退回简单 Base64
            return base64Content;
        }

        /// <summary>
        /// 由上层注入真正的加密函数
        /// </summary>
        internal static void ConfigureEncryptor(Func<string, string> encryptor)
        {
            _encryptor = encryptor;
        }

        /// <summary>
        /// Considers every file whose path contains LogFileName and keeps the newest 3 when one of
        /// them contains today's date, otherwise 2, sorting by full path so the date in the name
        /// decides. Example: 5 matching files including today's gives count 3, so the 2 oldest are
        /// deleted.
        /// </summary>
        private static void DeleteOutTimeLog()
        {
            try
            {
                string[] allangfiles = Directory.GetFiles(LocalFilePath);
                if (allangfiles == null || allangfiles.Length == 0)
                    return;

                List<string> allfile = allangfiles.Where(x => x.Contains(LogFileName)).ToList();
                List<string> thisfile = allfile.Where(x => x.Contains(_fileTime)).ToList();

                int count = (thisfile != null && thisfile.Count > 0) ? 3 : 2;
                if (allfile.Count > count)
                {
                    int deletecount = allfile.Count - count;
                    allfile = allfile.OrderBy(x => x).ToList();
                    for (int i = 0; i < deletecount; i++)
                        File.Delete(allfile[i]);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"删除cbas过期日志文件失败：{ex}");
            }
        }
    }
}
