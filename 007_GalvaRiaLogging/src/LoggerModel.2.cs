using Serilog.Events;

namespace GalvaRia.Logging
{
    internal class LoggerModel
    {
        public bool Enable { get; set; }

        /// <summary>
        /// 登录成功后是否自动打开抓包功能，默认关闭。
        /// </summary>
        public bool AutoOpenQuotePacketCaptureOnLogin { get; set; }
        public string LogFilePath { get; set; }
        public string LogFileName { get; set; } = "GalvaRia";
        public long LogMaxSize = 10 * 1024 * 1024;
        public int RetainedLimit { get; set; } = 10;
        public Serilog.Core.LoggingLevelSwitch LoggingLevel { get; set; } = new Serilog.Core.LoggingLevelSwitch(
#if DEBUG
            LogEventLevel.Debug)
#else
            LogEventLevel.Information)
#endif
        { MinimumLevel = LogEventLevel.Information };
    }
}
