/*
 * Stores one boolean test-environment flag as an attribute on the root element of an XML file in
 * the auth config directory. Reads and writes both get the file's location from GetConfigPath, so
 * they always target the same file. Reading treats a missing file, a missing attribute or any
 * failure as false. Writing builds a new document that holds only that one attribute.
 */
using System.IO;
using System.Xml.Linq;
using GalvaRia.Logging;
using GalvaRia.Util;
using System;

namespace GalvaRia.ServiceBase.Infrastructure;

/// <summary>
/// 授权中心环境配置读写工具
/// </summary>
public static class AuthCenterEnvironmentConfig
{
    private const string ConfigFileName = "auth-center-environment.xml";
    private const string RootElementName = "AuthCenterEnvironment";
    private const string IsTestEnvironmentAttributeName = "IsTestEnvironment";
    private const string TrueValue = "True";
    private const string FalseValue = "False";

    /// <summary>
    /// 获取 auth-center 配置文件路径
    /// </summary>
    public static string GetConfigPath()
    {
        return Path.Combine(ServiceBasePaths.GetAuthConfigDir(), ConfigFileName);
    }

    /// <summary>
    /// 读取当前是否测试环境
    /// </summary>
    public static bool IsTestEnvironmentEnabled()
    {
        try
        {
            var configPath = GetConfigPath();
            // A missing file counts as not configured and reads as false, with nothing logged.
            if (!File.Exists(configPath))
            {
                return false;
            }

            var root = XmlFileHelper.LoadRootElement(configPath, LoadOptions.None);
            // An absent attribute falls back to "False". The comparison ignores case, so "true" or
            // "TRUE" also count as enabled, and any other text reads as false.
            var isTestEnvironment = root.Attribute(IsTestEnvironmentAttributeName)?.Value ?? FalseValue;
            return string.Equals(isTestEnvironment, TrueValue, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"AuthCenterEnvironmentConfig.IsTestEnvironmentEnabled failed: {ex}");
            return false;
        }
    }

    /// <summary>
    /// 写入测试环境标志
    /// </summary>
    public static void SetTestEnvironmentEnabled(bool isEnabled)
    {
        try
        {
            var configPath = GetConfigPath();
            var document = CreateDocument(isEnabled);
            // Failures are logged and swallowed, so the caller cannot tell from this method
            // whether the flag was saved.
            XmlFileHelper.SaveDocument(configPath, document, true);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"AuthCenterEnvironmentConfig.SetTestEnvironmentEnabled failed: {ex}");
        }
    }

    /// <summary>
    /// 构建配置文档
    /// </summary>
    private static XDocument CreateDocument(bool isTestEnvironment)
    {
        return new XDocument(
                new XElement(RootElementName,
                        new XAttribute(IsTestEnvironmentAttributeName, isTestEnvironment ? TrueValue : FalseValue)));
    }
}
