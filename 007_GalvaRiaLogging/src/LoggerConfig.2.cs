using System;
using System.Xml.Linq;
using GalvaRia.Util;

namespace GalvaRia.Logging
{

    /// <summary>
    /// 日志配置
    /// </summary>
    internal class LoggerConfig
    {
        private const string RootElementName = "Logger";
        private const string AutoOpenQuotePacketCaptureOnLoginElementName = "autoOpenQuotePacketCaptureOnLogin";
        private string ConfigPath => LoggingPaths.GetLoggerConfigPath();
        private string DefaultLogDir => LoggingPaths.GetLogDir();

        public LoggerConfig()
        {
            LogManager.CurrentLoggerModel.LogFilePath = DefaultLogDir;
            var configPath = ConfigPath;
            if (System.IO.File.Exists(configPath))
            {
                try
                {
                    var xe = XmlFileHelper.LoadDocument(configPath).Root;
                    if (xe != null)
                        ImportConfig(xe);
                }
                catch
                {
                    LogManager.CurrentLoggerModel.LogFilePath = DefaultLogDir;
                }
            }
        }
        private void ImportConfig(XElement xe)
        {

            if (bool.TryParse(xe.Element("enable")?.Value, out var enable))
            {
                LogManager.CurrentLoggerModel.Enable = enable;
                LogHelper.Quote.EnableDebugLog = enable;
            }

            if (bool.TryParse(xe.Element(AutoOpenQuotePacketCaptureOnLoginElementName)?.Value, out var autoOpen))
            {
                LogManager.CurrentLoggerModel.AutoOpenQuotePacketCaptureOnLogin = autoOpen;
            }

            if (int.TryParse(xe.Element("level")?.Value, out var level))
            {
                LogManager.CurrentLoggerModel.LoggingLevel.MinimumLevel = (Serilog.Events.LogEventLevel)level;
            }
            if (int.TryParse(xe.Element("retainedLimit")?.Value, out var retainedLimit))
            {
                LogManager.CurrentLoggerModel.RetainedLimit = retainedLimit;
            }

            if (long.TryParse(xe.Element("logMaxSize")?.Value, out var logMaxSize))
            {
                LogManager.CurrentLoggerModel.LogMaxSize = logMaxSize;
            }

            var logFileName = xe.Element("logFileName");
            if (!string.IsNullOrEmpty(logFileName?.Value))
            {
                LogManager.CurrentLoggerModel.LogFileName = logFileName.Value;
            }

            LogManager.CurrentLoggerModel.LogFilePath = DefaultLogDir;
        }

        /// <summary>
        /// 保存行情抓包登录后自动打开开关，其他日志配置保持原值。
        /// </summary>
        /// <param name="enabled">是否启用。</param>
        internal static void SaveAutoOpenQuotePacketCaptureOnLogin(bool enabled)
        {
            var configPath = LoggingPaths.GetLoggerConfigPath();
            var document = XmlFileHelper.LoadOrCreateDocument(
                configPath,
                CreateDefaultLoggerDocument,
                useSharedLock: true);
            var root = document.Root ?? new XElement(RootElementName);
            if (document.Root == null)
            {
                document.Add(root);
            }

            root.SetElementValue(AutoOpenQuotePacketCaptureOnLoginElementName, enabled.ToString().ToLowerInvariant());
            XmlFileHelper.SaveDocument(configPath, document, useExclusiveLock: true);
        }

        /// <summary>
        /// 创建默认日志配置文档。
        /// </summary>
        private static XDocument CreateDefaultLoggerDocument()
        {
            return new XDocument(
                new XElement(
                    RootElementName,
                    new XElement("enable", false),
                    new XElement(AutoOpenQuotePacketCaptureOnLoginElementName, false),
#if DEBUG
                    new XElement("level", 1),
#else
                    new XElement("level", 2),
#endif
                    new XElement("retainedLimit", 10),
                    new XElement("logFileName", "GalvaRia"),
                    new XElement("logMaxSize", 10 * 1024 * 1024)));
        }
    }
}
