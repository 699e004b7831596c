using System;
using GalvaRia.Util.Paths;
using Serilog;
using Serilog.Events;

namespace GalvaRia.Logging
{
    /// <summary>
    /// Every method adds only the Serilog level. The channel tag, such as "[ QT ]", comes from
    /// LogHelper.
    /// </summary>
    internal class Logger
    {
        /// <summary>
        /// 初始化
        /// </summary>
        static Logger()
        {
            // Reading LogManager.CurrentLoggerModel runs LogManager's static constructor first, so
            // logger.xml is applied before the sink is built here.
            LogManager.CurrentLoggerModel.LogFilePath = LoggingPaths.GetLogDir();
            var log_config = LogManager.CurrentLoggerModel;
            // ControlledBy keeps a reference to the model's switch, so later changes to its
            // MinimumLevel filter output without rebuilding the logger. The file prefix gets "_"
            // appended, e.g. "GalvaRia_".
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(log_config.LoggingLevel)
                .WriteTo
                .Sink(new DailyLogFileSink(log_config.LogFilePath, log_config.LogFileName + "_",
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    log_config.LogMaxSize, log_config.RetainedLimit, null,
                    TimeSpan.FromMilliseconds(500)))
                .CreateLogger();

        }

        /// <summary>
        /// Debug
        /// </summary>
        /// <param name="msg"></param>
        internal static void LogDebug(string msg)
        {
            Log.Debug(msg);
        }
        /// <summary>
        /// Info
        /// </summary>
        /// <param name="msg"></param>
        internal static void LogInfo(string msg)
        {
            Log.Information(msg);
        }
        /// <summary>
        /// Warn
        /// </summary>
        /// <param name="msg"></param>
        internal static void LogWarn(string msg)
        {
            Log.Warning(msg);
        }
        /// <summary>
        /// Error
        /// </summary>
        /// <param name="msg"></param>
        internal static void LogError(string msg)
        {
            Log.Error(msg);
        }
        /// <summary>
        /// Fatal
        /// </summary>
        /// <param name="msg"></param>
        internal static void LogFatal(string msg)
        {
            Log.Fatal(msg);
        }
    }
}
