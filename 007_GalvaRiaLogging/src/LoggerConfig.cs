/*
 * Reads logger.xml into the shared LoggerModel and writes back the packet-capture flag.
 * Construction applies defaults, then imports whatever elements the file has; any exception while
 * loading or importing is swallowed, leaving values applied up to that point. Saving touches only
 * one element and creates the file with defaults when it is missing.
 */
using System.IO;
using System.Xml.Linq;
using GalvaRia.Util;
using GalvaRia.Util.Paths;
using Serilog.Events;

namespace GalvaRia.Logging
{
    internal class LoggerConfig
    {
        private const string RootElementName = "Logger";
        private const string AutoOpenQuotePacketCaptureOnLoginElementName = "autoOpenQuotePacketCaptureOnLogin";
        /// <summary>
        /// 配置文件路径
        /// </summary>
        private string ConfigPath => LoggingPaths.GetLoggerConfigPath();
        /// <summary>
        /// 获取默认的文件保存目录
        /// </summary>
        private string DefaultLogDir => LoggingPaths.GetLogDir();

        /// <summary>
        /// 构造器
        /// </summary>
        public LoggerConfig()
        {
            LogManager.CurrentLoggerModel.LogFilePath = DefaultLogDir;
            var file_path = ConfigPath;
            if (File.Exists(file_path))
            {
                try
                {
                    XElement? xrServ = XmlFileHelper.LoadDocument(file_path, LoadOptions.None).Root;
                    if (xrServ != null)
                    {
                        //载入配置信息
                        ImportConfig(xrServ);
                    }

                }
                catch
                {
                    // Only the path is reset here; settings imported before the failure stay
                    // applied.
                    LogManager.CurrentLoggerModel.LogFilePath = DefaultLogDir;
                }

            }
        }

        /// <summary>
        /// 获取配置信息
        /// </summary>
        /// <param name="xe"></param>
        /// <returns></returns>
        private void ImportConfig(XElement xe)
        {
            // Each element is optional: a missing or unparsable value leaves the model's default
            // in place. The enable element also turns on Quote listener forwarding.
            if (bool.TryParse(xe.Element("enable")?.Value, out bool enable))
            {
                LogManager.CurrentLoggerModel.Enable = enable;
                LogHelper.Quote.EnableDebugLog = enable;
            }
            if (bool.TryParse(xe.Element(AutoOpenQuotePacketCaptureOnLoginElementName)?.Value, out bool autoOpenQuotePacketCaptureOnLogin))
            {
                LogManager.CurrentLoggerModel.AutoOpenQuotePacketCaptureOnLogin = autoOpenQuotePacketCaptureOnLogin;
            }
            // The number maps onto LogEventLevel in Serilog's order, e.g. 2 gives Information and
            // 3 gives Warning. Setting the switch's MinimumLevel takes effect in the running
            // logger because Logger binds to this switch.
            if (int.TryParse(xe.Element("level")?.Value, out int level))
            {
                LogManager.CurrentLoggerModel.LoggingLevel.MinimumLevel = (LogEventLevel)level;
            }
            // Any parsed integer is stored, including zero or negatives; only logMaxSize below
            // requires a positive value.
            if (int.TryParse(xe.Element("retainedLimit")?.Value, out int retainedLimit))
            {
                LogManager.CurrentLoggerModel.RetainedLimit = retainedLimit;
            }
            if (long.TryParse(xe.Element("logMaxSize")?.Value, out long logMaxSize) && logMaxSize > 0)
            {
                LogManager.CurrentLoggerModel.LogMaxSize = logMaxSize;
            }
            var logFileName = xe.Element("logFileName")?.Value;
            if (!string.IsNullOrEmpty(logFileName))
            {
                LogManager.CurrentLoggerModel.LogFileName = logFileName;
            }
            // Runs last, so the log directory is always the default one; the file cannot move it.
            LogManager.CurrentLoggerModel.LogFilePath = DefaultLogDir;
        }

        internal static void SaveAutoOpenQuotePacketCaptureOnLogin(bool enabled)
        {
            var file_path = LoggingPaths.GetLoggerConfigPath();
            var document = XmlFileHelper.LoadOrCreateDocument(
                file_path,
                CreateDefaultLoggerDocument);
            // A loaded document without a root gets a new Logger element attached, so the value
            // has somewhere to go.
            var root = document.Root ?? new XElement(RootElementName);
            if (document.Root == null)
            {
                document.Add(root);
            }

            // bool.ToString gives "True" or "False", which is lowercased to match the
            // "true"/"false" that bool.TryParse reads back; other elements are left untouched.
            root.SetElementValue(AutoOpenQuotePacketCaptureOnLoginElementName, enabled.ToString().ToLowerInvariant());
            XmlFileHelper.SaveDocument(file_path, document);
        }

        /// <summary>
        /// These defaults match LoggerModel's: level 2 is Information and logMaxSize is 10 MiB.
        /// </summary>
        private static XDocument CreateDefaultLoggerDocument() =>
            new(
                new XElement(
                    RootElementName,
                    new XElement("enable", false),
                    new XElement(AutoOpenQuotePacketCaptureOnLoginElementName, false),
                    new XElement("level", (int)LogEventLevel.Information),
                    new XElement("retainedLimit", 10),
                    new XElement("logFileName", "GalvaRia"),
                    new XElement("logMaxSize", LoggerModel.DefaultLogMaxSize)));
    }
}
