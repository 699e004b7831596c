/*
 * Routes the application's text logging through prefix-tagged static facades into one Serilog file
 * logger, and exposes the shared logging settings. LogManager's static constructor creates the
 * LoggerModel and lets LoggerConfig fill it from logger.xml. Logger's static constructor reads
 * LogManager.CurrentLoggerModel, which forces that loading to finish before the Serilog pipeline
 * is built from the model. Each Logger write first passes a size gate that can stop file output
 * for the rest of the day. Quote messages are also copied to event subscribers when debug output
 * is on, and PrivotecAction calls pass straight to the encrypted writer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Serilog.Events;

namespace GalvaRia.Logging
{
    public static class LogHelper
    {
        /// <summary>
        /// Passing null to both writers makes PrivotecActionLogWriter drop every later record instead
        /// of writing plain text.
        /// </summary>
        public static void ConfigureEncryptedLogEncryptor(Func<string, string>? encryptor)
        {
            // Passing a non-null encryptor also re-arms PrivotecActionLogWriter's one-time
            // "encryptor missing" error, so a later null is reported again.
            EncryptLog.ConfigureEncryptor(encryptor);
            PrivotecActionLogWriter.ConfigureEncryptor(encryptor);
        }

        public static class HdpLifecycle
        {
            public static HdpLifecycleLogWriter CreateWriter(string stateDirectory)
            {
                // Each call constructs a new writer for the given directory; nothing here caches
                // or shares it.
                return new HdpLifecycleLogWriter(stateDirectory);
            }

            public static bool IsEnabled(LogEventLevel level)
            {
                // Reads the same live level switch that gates Serilog, so the answer follows
                // logger.xml's level once it is applied. For example, with the minimum at
                // Information, Debug returns false and Warning returns true.
                return level >= LogManager.CurrentLoggerModel.LoggingLevel.MinimumLevel;
            }
        }

        public static class PrivotecAction
        {
            public static void Log(string json)
            {
                PrivotecActionLogWriter.Log(json);
            }

            public static void Log(Func<string> jsonFactory)
            {
                PrivotecActionLogWriter.Log(jsonFactory);
            }

            public static bool Flush(TimeSpan timeout)
            {
                return PrivotecActionLogWriter.Flush(timeout);
            }
        }

        public static class Quote
        {
            public delegate void LogOutputEventHandler(string content, LogEventLevel log_level);
            /// <summary>
            /// LoggerConfig sets this from logger.xml's enable element. When it is false, Quote
            /// messages reach only the file log and no event handler runs.
            /// </summary>
            public static bool EnableDebugLog { get; set; }
            public static bool EnableOutputErrorPack { get; set; }
            /// <summary>
            /// Backing field for POutput, so that IsPrivotecMonitor can invoke it directly next to
            /// LogOutput.
            /// </summary>
            private static LogOutputEventHandler? _pOutput;
            public static event LogOutputEventHandler? POutput
            {
                add
                {
                    // Delegate combine and remove are not atomic here; concurrent subscribe and
                    // unsubscribe can lose a handler.
                    _pOutput = _pOutput + value;
                }
                remove
                {
                    _pOutput = _pOutput - value;
                }
            }

            public static event LogOutputEventHandler? LogOutput;
            /// <summary>
            /// Each Quote level method writes the tagged message to the file log, then offers the
            /// untagged message to subscribers. The forwarding still runs when the size gate has
            /// blocked the file write.
            /// </summary>
            public static void LogDebug(string msg)
            {
                Logger.LogDebug("[ QT ]" + msg);
                IsPrivotecMonitor(msg, LogEventLevel.Debug);
            }

            public static void LogInfo(string msg)
            {
                Logger.LogInfo("[ QT ]" + msg);
                IsPrivotecMonitor(msg, LogEventLevel.Information);
            }

            public static void LogWarn(string msg)
            {
                Logger.LogWarn("[ QT ]" + msg);
                IsPrivotecMonitor(msg, LogEventLevel.Warning);
            }

            public static void LogError(string msg)
            {
                Logger.LogError("[ QT ]" + msg);
                IsPrivotecMonitor(msg, LogEventLevel.Error);
            }

            public static void LogFatal(string msg)
            {
                Logger.LogFatal("[ QT ]" + msg);
                IsPrivotecMonitor(msg, LogEventLevel.Fatal);
            }

            /// <summary>
            /// When isInnerUser is false, nothing is logged or forwarded. When it is true, the
            /// message goes out at Information with an extra InnerUser tag.
            /// </summary>
            public static void LogWhenInnerUser(string msg, bool isInnerUser = false)
            {
                if (isInnerUser)
                {
                    Logger.LogInfo("[ QT ][InnerUser]" + msg);
                    IsPrivotecMonitor(msg, LogEventLevel.Information);
                }
            }

            private static void IsPrivotecMonitor(string msg, LogEventLevel logLevel)
            {
                if (EnableDebugLog && logLevel >= LogManager.CurrentLoggerModel.LoggingLevel.MinimumLevel)
                {
                    // Subscribers get the message without the [ QT ] prefix and with CRLF added,
                    // so "quote ok" arrives as "quote ok\r\n". Both events receive the same string
                    // and level, LogOutput first.
                    var output = msg + "\r\n";
                    LogOutput?.Invoke(output, logLevel);
                    _pOutput?.Invoke(output, logLevel);
                }
            }
        }

        /// <summary>
        /// Mirrors Quote's file logging under a [ TD ] prefix, but never raises events.
        /// </summary>
        public static class Trade
        {
            public static void LogDebug(string msg)
            {
                Logger.LogDebug("[ TD ]" + msg);
            }

            public static void LogInfo(string msg)
            {
                Logger.LogInfo("[ TD ]" + msg);
            }

            public static void LogWarn(string msg)
            {
                Logger.LogWarn("[ TD ]" + msg);
            }

            public static void LogError(string msg)
            {
                Logger.LogError("[ TD ]" + msg);
            }

            public static void LogFatal(string msg)
            {
                Logger.LogFatal("[ TD ]" + msg);
            }

            public static void LogWhenInnerUser(string msg, bool isInnerUser = false)
            {
                if (isInnerUser)
                {
                    Logger.LogInfo("[ TD ][InnerUser]" + msg);
                }
            }
        }

        public static class ChartPerf
        {
            public static void LogInfo(string msg)
            {
                Logger.LogInfo("[CHART-PERF]" + msg);
            }
        }
    }

    /// <summary>
    /// Holds the process-wide LoggerModel. Touching any member runs the static constructor, which
    /// loads logger.xml into the model before the value is used.
    /// </summary>
    public class LogManager
    {
        internal static LoggerModel CurrentLoggerModel { get; }
        /// <summary>
        /// 获取日志文件所在的路径
        /// </summary>
        public static string LogFilePath { get { return CurrentLoggerModel.LogFilePath; } }
        /// <summary>
        /// 获取登录成功后是否自动打开抓包功能。默认为 <see langword="false"/>。
        /// </summary>
        public static bool AutoOpenQuotePacketCaptureOnLogin { get { return CurrentLoggerModel.AutoOpenQuotePacketCaptureOnLogin; } }

        /// <summary>
        /// 保存行情抓包登录后自动打开设置。
        /// </summary>
        public static void SetAutoOpenQuotePacketCaptureOnLogin(bool enabled)
        {
            // The setting is saved to logger.xml before the in-memory model changes, so if the
            // save throws, the current value stays as it was.
            LoggerConfig.SaveAutoOpenQuotePacketCaptureOnLogin(enabled);
            CurrentLoggerModel.AutoOpenQuotePacketCaptureOnLogin = enabled;
        }

        static LogManager()
        {
            CurrentLoggerModel = new LoggerModel();
            // LoggerConfig's constructor reads CurrentLoggerModel, which the previous line has
            // already assigned. The instance is discarded because only its effect on the model
            // matters.
            new LoggerConfig();
        }
    }

    class Logger
    {
        /// <summary>
        /// Log文件列表
        /// </summary>
        static readonly ConcurrentDictionary<string, long> loggers = new ConcurrentDictionary<string, long>();
        /// <summary>
        /// 检查的间隔
        /// </summary>
        static readonly TimeSpan _contractInterval = new TimeSpan(0, 0, 30);
        /// <summary>
        /// 上次检查日志大小的时间
        /// </summary>
        static DateTime _lastRecordDateTime = DateTime.MinValue;

        static Logger()
        {
            // Runs on first use of any Logger method. Because the level is bound through
            // ControlledBy, later changes to the switch's MinimumLevel take effect without
            // rebuilding the logger. Output is buffered and flushed every 500 ms.
            LogManager.CurrentLoggerModel.LogFilePath = LoggingPaths.GetLogDir();
            var logPath = LogManager.CurrentLoggerModel.LogFilePath;
            var logFilePath = System.IO.Path.Combine(logPath, LogManager.CurrentLoggerModel.LogFileName + "_.log");
            Serilog.Log.Logger = new Serilog.LoggerConfiguration()
                .MinimumLevel.ControlledBy(LogManager.CurrentLoggerModel.LoggingLevel)
                .WriteTo.File(logFilePath,
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1024 * 1024 * 1024,
                        buffered: true,
                        rollingInterval: Serilog.RollingInterval.Day,
                        retainedFileCountLimit: LogManager.CurrentLoggerModel.RetainedLimit,
                        flushToDiskInterval: TimeSpan.FromMilliseconds(500)) // 1 GB
               .CreateLogger();
        }

        internal static void LogDebug(string msg)
        {
            if (IsCanWriteLog())
            {
                Serilog.Log.Debug(msg);
            }
        }

        internal static void LogInfo(string msg)
        {
            if (IsCanWriteLog())
                Serilog.Log.Information(msg);
        }

        internal static void LogWarn(string msg)
        {
            if (IsCanWriteLog())
                Serilog.Log.Warning(msg);
        }

        internal static void LogError(string msg)
        {
            if (IsCanWriteLog())
                Serilog.Log.Error(msg);
        }

        internal static void LogFatal(string msg)
        {
            if (IsCanWriteLog())
                Serilog.Log.Fatal(msg);
        }
        /// <summary>
        /// 检查是否可以写入日志
        /// </summary>
        /// <returns>可以</returns>
        private static bool IsCanWriteLog()
        {
            // Rebuilds the name Serilog gives a day-rolled file, e.g. GalvaRia_20240115.log from
            // "GalvaRia_.log". The check relies on that naming.
            var logFullName = $"{LogManager.CurrentLoggerModel.LogFileName}_{System.DateTime.Now:yyyyMMdd}.log";
            var logFilePath = System.IO.Path.Combine(LogManager.CurrentLoggerModel.LogFilePath, logFullName);
            // A file already recorded as oversized blocks every write for that day. The key
            // contains the date, so the next day's file starts unblocked.
            if (loggers.ContainsKey(logFilePath))
            {
                return false;
            }
            // Size checks run at most once every 30 seconds; between checks, writes pass without
            // touching the disk.
            if (_lastRecordDateTime != DateTime.MinValue && (System.DateTime.Now - _lastRecordDateTime < _contractInterval))
            {
                return true;
            }
            _lastRecordDateTime = System.DateTime.Now;
            long fileLength = 0;
            try
            {
                var logFileInfo = new System.IO.FileInfo(logFilePath);
                if (logFileInfo.Exists)
                {
                    fileLength = logFileInfo.Length;
                }
            }
            catch
            {
                // If the file cannot be inspected, writing is allowed rather than blocked.
                return true;
            }

            // With the default LogMaxSize of 10,485,760 bytes, a check that finds 10,485,761 bytes
            // blocks that day's file. The size is reported only once, because later calls return
            // at the dictionary check.
            if (fileLength >= LogManager.CurrentLoggerModel.LogMaxSize)
            {
                loggers.TryAdd(logFilePath, fileLength);
                APMQuoteBusiness.APMBusinessError("LogsOutOfMaxSize", "LogSizeException", $"{logFilePath} 超出最大容量,日志大小:{fileLength}");
                return false;
            }
            return true;
        }
    }

    class LogItem
    {
        public string time;
        public string type;
        public string format;
    }
}
