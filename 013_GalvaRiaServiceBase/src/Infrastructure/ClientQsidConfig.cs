/*
 * Supplies the client QSID, read once from an XML file under the install directory and cached for
 * the life of the process.
 */
using System;
using System.IO;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Infrastructure;

/// <summary>
/// 客户端 QSID 配置。
/// 从安装目录 config/qsid/qsid-config.xml 读取 qsid。
/// 文件不存在或读取异常时回退默认值 800。
/// </summary>
public static class ClientQsidConfig
{
    private const string DefaultQsid = "800";

    /// <summary>
    /// 当前客户端 QSID（启动时懒加载一次）
    /// </summary>
    public static string Qsid => CachedQsid.Value;

    private static string LoadQsid()
    {
        try
        {
            var configPath = GetConfigPath();
            if (!File.Exists(configPath))
            {
                return DefaultQsid;
            }

            var root = XmlFileHelper.LoadRootElement(configPath);
            var value = root.Element("qsid")?.Value?.Trim();
            // A missing file, a missing or blank qsid element, or any exception all give the
            // default. Because of this, Qsid never throws and the Lazy never caches a failure.
            return string.IsNullOrWhiteSpace(value) ? DefaultQsid : value;
        }
        catch
        {
            return DefaultQsid;
        }
    }

    private static string GetConfigPath()
    {
        return ServiceBasePaths.GetInstallPath(
            "config",
            "qsid",
            "qsid-config.xml");
    }

    private static readonly Lazy<string> CachedQsid = new(LoadQsid);
}
