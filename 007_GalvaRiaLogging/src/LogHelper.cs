/*
 * Gives the rest of the program one static entry point for logging, grouped by subsystem. Quote,
 * Trade and ChartPerf prefix each message with a tag and pass it to the internal Logger, whose
 * Serilog pipeline filters by the LoggingLevelSwitch held in LogManager.CurrentLoggerModel; Quote
 * also forwards messages to subscribed handlers. HdpLifecycle and GalvaRiaAction hand off to
 * dedicated writers and reuse the same switch for level checks. The first touch of LogManager's
 * members runs its static constructor, which loads logger.xml, so configured levels and flags are
 * in place before the first message is filtered.
 */
using Serilog.Events;
using System;

namespace GalvaRia.Logging
{
    public static class LogHelper
    {
        /// <summary>
        /// Installs one encryptor in both EncryptLog and GalvaRiaActionLogWriter, so the two
        /// encrypted outputs use the same transform.
        /// </summary>
        public static void ConfigureEncryptedLogEncryptor(Func<string, string> encryptor)
        {
            EncryptLog.ConfigureEncryptor(encryptor);
            GalvaRiaActionLogWriter.ConfigureEncryptor(encryptor);
        }

        public static class HdpLifecycle
        {
            /// <summary>
            /// Builds a new writer on every call; nothing is cached here, so callers keep the
            /// instance they get.
            /// </summary>
            public static HdpLifecycleLogWriter CreateWriter(string stateDirectory)
            {
                return new HdpLifecycleLogWriter(stateDirectory);
            }

            /// <summary>
            /// Uses Serilog's level order Verbose &lt; Debug &lt; Information &lt; Warning &lt;
            /// Error &lt; Fatal: with the switch at Information, Debug returns false and Warning
            /// returns true. Because it reads the live switch, the answer follows later level
            /// changes.
            /// </summary>
            public static bool IsEnabled(LogEventLevel level)
            {
                return level >= LogManager.CurrentLoggerModel.LoggingLevel.MinimumLevel;
            }
        }

        public static class GalvaRiaAction
        {
            public static void Log(string json)
            {
                GalvaRiaActionLogWriter.Log(json);
            }

            /// <summary>
            /// The factory is passed on uncalled; when or whether it runs is decided by
            /// GalvaRiaActionLogWriter.
            /// </summary>
            public static void Log(Func<string> jsonFactory)
            {
                GalvaRiaActionLogWriter.Log(jsonFactory);
            }

            public static bool Flush(TimeSpan timeout)
            {
                return GalvaRiaActionLogWriter.Flush(timeout);
            }
        }
        /// <summary>
        /// 行情日志系统
        /// </summary>
        public static class Quote
        {
            #region 属性
            /// <summary>
            /// 是否记录调试日志
            /// </summary>
            public static bool EnableDebugLog { get; set; } = false;
            #endregion

            #region 委托事件
            /// <summary>
            /// 定义行情委托事件类型
            /// </summary>
            /// <param name="content"></param>
            /// <param name="log_level"></param>
            public delegate void LogOutputEventHandler(string content, LogEventLevel log_level);

            /// <summary>
            /// 行情委托事件
            /// </summary>
            public static event LogOutputEventHandler? LogOutput;

            /// <summary>
            /// 销毁委托事件
            /// </summary>
            private static LogOutputEventHandler? _pOutput = null;

            /// <summary>
            /// 注册委托事件
            /// </summary>
            public static event LogOutputEventHandler? POutput
            {
                // POutput has its own backing field, so handlers added through it are kept apart
                // from LogOutput subscribers, yet both get the same text in IsPrivotecMonitor.
                add => _pOutput += value;
                remove => _pOutput -= value;
            }

            /// <summary>
            /// 是否启用行情推送的错误包，用于推送问题排查
            /// </summary>
            public static bool EnableOutputErrorPack { get; set; } = false;
            #endregion

            #region 方法
            /// <summary>
            /// Debug
            /// </summary>
            /// <param name="msg"></param>
            public static void LogDebug(string msg)
            {
                // The file write is filtered by the Serilog switch. Forwarding is gated separately
                // in IsPrivotecMonitor. Listeners get msg without the "[ QT ]" prefix.
                Logger.LogDebug("[ QT ]" + msg);
                IsPrivotecMonitor(msg, LogEventLevel.Debug);
            }

            /// <summary>
            /// Info
            /// </summary>
            /// <param name="msg"></param>
            public static void LogInfo(string msg)
            {
                Logger.LogInfo("[ QT ]" + msg);
                IsPrivotecMonitor(msg, LogEventLevel.Information);
            }

            /// <summary>
            /// Warn
            /// </summary>
            /// <param name="msg"></param>
            public static void LogWarn(string msg)
            {
                Logger.LogWarn("[ QT ]" + msg);
                IsPrivotecMonitor(msg, LogEventLevel.Warning);
            }

            /// <summary>
            /// Error
            /// </summary>
            /// <param name="msg"></param>
            public static void LogError(string msg)
            {
                Logger.LogError("[ QT ]" + msg);
                IsPrivotecMonitor(msg, LogEventLevel.Error);
            }

            /// <summary>
            /// Fatal
            /// </summary>
            /// <param name="msg"></param>
            public static void LogFatal(string msg)
            {
                Logger.LogFatal("[ QT ]" + msg);
                IsPrivotecMonitor(msg, LogEventLevel.Fatal);
            }

            /// <summary>
            /// InnerUserLog
            /// </summary>
            /// <param name="msg"></param>
            /// <param name="isInnerUser"></param>
            public static void LogWhenInnerUser(string msg, bool isInnerUser = false) {
                // With the default false the message is neither written nor forwarded; when true
                // it logs at Information with an extra "[InnerUser]" tag.
                if (isInnerUser)
                {
                    Logger.LogInfo("[ QT ][InnerUser]" + msg);
                    IsPrivotecMonitor(msg, LogEventLevel.Information);
                }
            }

            /// <summary>
            /// 是否记录调试日志
            /// </summary>
            /// <param name="msg"></param>
            /// <param name="logLevel"></param>
            private static void IsPrivotecMonitor(string msg, LogEventLevel logLevel)
            {
                // Forwarding needs both EnableDebugLog (set from the config's enable element) and
                // a level at or above the switch. Example: with the switch at Warning and
                // EnableDebugLog true, LogInfo is neither written nor forwarded, while LogError is
                // both; with EnableDebugLog false, LogError is written but not forwarded.
                if (EnableDebugLog && logLevel >= LogManager.CurrentLoggerModel.LoggingLevel.MinimumLevel)
                {
                    // Listeners receive each message ending in a CRLF.
                    string tmp = msg + "\r\n";
                    // LogOutput handlers run before POutput handlers; an exception from one
                    // handler propagates out of the Log call and skips the rest.
                    LogOutput?.Invoke(tmp, logLevel);
                    _pOutput?.Invoke(tmp, logLevel);
                }
            }
            #endregion
        }

        /// <summary>
        /// 交易日志系统
        /// </summary>
        public static class Trade
        {
            #region 方法
            /// <summary>
            /// Debug
            /// </summary>
            /// <param name="msg"></param>
            public static void LogDebug(string msg)
            {
                // Unlike Quote, Trade only writes to the log file; it never raises the listener
                // events.
                Logger.LogDebug("[ TD ]" + msg);
            }
            /// <summary>
            /// Info
            /// </summary>
            /// <param name="msg"></param>
            public static void LogInfo(string msg)
            {
                Logger.LogInfo("[ TD ]" + msg);
            }
            /// <summary>
            /// Warn
            /// </summary>
            /// <param name="msg"></param>
            public static void LogWarn(string msg)
            {
                Logger.LogWarn("[ TD ]" + msg);
            }
            /// <summary>
            /// Error
            /// </summary>
            /// <param name="msg"></param>
            public static void LogError(string msg)
            {
                Logger.LogError("[ TD ]" + msg);
            }

            /// <summary>
            /// Fatal
            /// </summary>
            /// <param name="msg"></param>
            public static void LogFatal(string msg)
            {
                Logger.LogFatal("[ TD ]" + msg);
            }

            /// <summary>
            /// InnerUserLog
            /// </summary>
            /// <param name="msg"></param>
            /// <param name="isInnerUser"></param>
            public static void LogWhenInnerUser(string msg, bool isInnerUser = false)
            {
                // Same gate as in Quote, but with no forwarding.
                if (isInnerUser)
                {
                    Logger.LogInfo("[ TD ][InnerUser]" + msg);
                }
            }
            #endregion
        }

        /// <summary>
        /// 图表链路性能诊断日志
        /// </summary>
        public static class ChartPerf
        {
            public static void LogInfo(string msg)
            {
                // Written at Information, so a switch set above Information drops these lines.
                Logger.LogInfo("[CHART-PERF]" + msg);
            }
        }
    }
}
