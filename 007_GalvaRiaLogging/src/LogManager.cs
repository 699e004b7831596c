/*
 * Owns the single LoggerModel that the logging classes share and exposes its path and
 * packet-capture flag.
 */
namespace GalvaRia.Logging
{
    using Serilog.Core;

    /// <summary>
    /// 日志管理类
    /// </summary>
    public class LogManager
    {
        #region 属性
        /// <summary>
        /// 当前登录用户模型
        /// </summary>
        internal static LoggerModel CurrentLoggerModel { get; }

        /// <summary>
        /// 日志保存路径
        /// </summary>
        public static string LogFilePath => CurrentLoggerModel.LogFilePath;

        /// <summary>
        /// 登录后按需自动打开行情数据包记录窗口。
        /// </summary>
        public static bool AutoOpenQuotePacketCaptureOnLogin =>
            CurrentLoggerModel.AutoOpenQuotePacketCaptureOnLogin;

        /// <summary>
        /// 持久化并更新登录后按需自动打开行情数据包记录窗口的配置。
        /// </summary>
        public static void SetAutoOpenQuotePacketCaptureOnLogin(bool enabled)
        {
            // Saves to logger.xml before updating memory, so if the save throws the in-memory flag
            // keeps its old value.
            LoggerConfig.SaveAutoOpenQuotePacketCaptureOnLogin(enabled);
            CurrentLoggerModel.AutoOpenQuotePacketCaptureOnLogin = enabled;
        }
        #endregion

        #region 方法
        /// <summary>
        /// 静态构造器主要用于维护CurrentLogModel属性
        /// </summary>
        static LogManager()
        {
            // The model must be assigned first: LoggerConfig's constructor writes into
            // CurrentLoggerModel, and the instance itself is discarded because only those writes
            // matter.
            CurrentLoggerModel = new LoggerModel();
            var loggerConfig = new LoggerConfig();
        }
        #endregion
    }
}
