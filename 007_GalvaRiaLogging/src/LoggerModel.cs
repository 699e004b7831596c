/*
 * Mutable settings shared through LogManager, filled by LoggerConfig and read by Logger.
 */
namespace GalvaRia.Logging
{
    using Serilog.Core;
    using Serilog.Events;

    internal class LoggerModel
    {
        /// <summary>
        /// 10 × 1024 × 1024 bytes, i.e. 10 MiB.
        /// </summary>
        public const long DefaultLogMaxSize = 10485760L;

        public bool Enable { get; set; } = false;

        public bool AutoOpenQuotePacketCaptureOnLogin { get; set; } = false;

        public long LogMaxSize = DefaultLogMaxSize;

        public int RetainedLimit { get; set; } = 10;


        public string LogFileName { get; set; } = "GalvaRia";

        public string LogFilePath { get; set; } = string.Empty;

        /// <summary>
        /// Serilog holds this switch instance, so replacing the property would not reach the
        /// logger; change MinimumLevel instead.
        /// </summary>
        public LoggingLevelSwitch LoggingLevel { get; set; } = new LoggingLevelSwitch(LogEventLevel.Information) { MinimumLevel = LogEventLevel.Information };


    }
}
