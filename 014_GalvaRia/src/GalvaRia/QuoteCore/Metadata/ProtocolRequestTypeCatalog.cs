/*
 * Loads the V2 and V3 request-type tables from XML files embedded in the assembly and exposes them
 * as dictionaries keyed by request type. Each table is built the first time its property is read
 * and is then reused. The two tables are independent, so reading one never loads the other. Both
 * builders read one child element per entry and copy its attributes into an info object, while the
 * shared loader resolves the resource name and parses the text.
 */
using GalvaRia.QuoteCore.Protocols;
using System.Reflection;
using System.Xml.Linq;

namespace GalvaRia.QuoteCore.Metadata;

/// <summary>
/// 协议请求类型目录，集中承载内置资源和缓存。
/// </summary>
public static class ProtocolRequestTypeCatalog
{
    /// <summary>
    /// Null until RequestTypeV2Dictionary is first read. The getter fills it, and later reads
    /// return the same instance.
    /// </summary>
    private static Dictionary<RequestTypeV2, RequestTypeV2Info>? _requestTypeV2Dictionary;

    private static Dictionary<RequestTypeV3, RequestTypeV3Info>? _requestTypeV3Dictionary;

    /// <summary>
    /// 获取 V2 请求类型信息。
    /// </summary>
    public static Dictionary<RequestTypeV2, RequestTypeV2Info> RequestTypeV2Dictionary
    {
        get
        {
            if (_requestTypeV2Dictionary == null)
            {
                _requestTypeV2Dictionary = GetProtocolRequestTypeV2();
            }
            return _requestTypeV2Dictionary;
        }
    }

    /// <summary>
    /// 获取 V3 请求类型信息。
    /// </summary>
    public static Dictionary<RequestTypeV3, RequestTypeV3Info> RequestTypeV3Dictionary
    {
        get
        {
            if (_requestTypeV3Dictionary == null)
            {
                _requestTypeV3Dictionary = GetProtocolRequestTypeV3();
            }
            return _requestTypeV3Dictionary;
        }
    }

    /// <summary>
    /// 构造 V2 协议请求类型目录。
    /// </summary>
    /// <returns></returns>
    private static Dictionary<RequestTypeV2, RequestTypeV2Info> GetProtocolRequestTypeV2()
    {
        var dictionary = new Dictionary<RequestTypeV2, RequestTypeV2Info>();
        XElement xElement = LoadInternalConfig("协议请求类型_v2.xml");

        foreach (var config in xElement.Elements())
        {
            // 获取类型字节
            var protocolRequestType = new RequestTypeV2(Convert.ToUInt32(config.Attribute("REQTYPE")!.Value));
            // 获取简单Key
            string[] keys = config.Attribute("REQCTKEY")!.Value.Split(',');
            // Every attribute is dereferenced with '!', so an element missing any of them makes
            // the load fail with NullReferenceException. REQCTKEY is split on commas, so "a,b"
            // gives two keys. A flag is true only for the exact text "1".
            RequestTypeV2Info info = new()
            {
                SharedParamName = config.Attribute("SHAREDNAME")!.Value,
                CountParamKeys = keys,
                IsSharedPush = config.Attribute("SHAREDPUSH")!.Value == "1",
                IsSubscription = config.Attribute("SUBSCRIPTION")!.Value == "1",
                Remarks = config.Attribute("REMARKS")!.Value,
                Key = config.Attribute("KEY")!.Value,
                DetailFormat = config.Attribute("DETAILFMT")!.Value,
                ServerTag = config.Attribute("PROTOCTAG")!.Value
            };
            // Add throws ArgumentException on a repeated REQTYPE, so each request type may appear
            // only once per file.
            dictionary.Add(protocolRequestType, info);
        }

        return dictionary;
    }

    /// <summary>
    /// 构造 V3 协议请求类型目录。
    /// </summary>
    /// <returns></returns>
    private static Dictionary<RequestTypeV3, RequestTypeV3Info> GetProtocolRequestTypeV3()
    {
        var dictionary = new Dictionary<RequestTypeV3, RequestTypeV3Info>();
        XElement xElement = LoadInternalConfig("协议请求类型_v3.xml");

        foreach (var config in xElement.Elements())
        {
            // 获取类型字节
            var protocolRequestType = new RequestTypeV3(config.Attribute("REQTYPE")!.Value);
            // A V3 entry has no shared name, count keys or shared-push flag. Its REQTYPE is passed
            // to RequestTypeV3 as text instead of being converted to a number.
            RequestTypeV3Info info = new()
            {
                Remarks = config.Attribute("REMARKS")!.Value,
                Key = config.Attribute("KEY")!.Value,
                ServerTag = config.Attribute("PROTOCTAG")!.Value,
                DetailFormat = config.Attribute("DETAILFMT")!.Value,
                IsSubscription = config.Attribute("SUBSCRIPTION")!.Value == "1"
            };
            dictionary.Add(protocolRequestType, info);
        }

        return dictionary;
    }

    /// <summary>
    /// 加载并解析指定xml文件配置内容。
    /// </summary>
    /// <param name="fileName">文件名称, 示例，随意.xml</param>
    /// <returns>返回XML配置</returns>
    /// <exception cref="FileNotFoundException"></exception>
    private static XElement LoadInternalConfig(string fileName)
    {
        // XElement.Parse throws XmlException if the resource text is not well-formed XML.
        return XElement.Parse(LoadInternalConfigFileContent(fileName));
    }

    /// <summary>
    /// 加载内置xml文件内容
    /// </summary>
    /// <param name="fileName">文件名称, 示例，随意.xml</param>
    /// <returns></returns>
    /// <exception cref="FileNotFoundException"></exception>
    private static string LoadInternalConfigFileContent(string fileName)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // The resource name is this fixed prefix plus the file name, for example
        // "GalvaRia.QuoteCore.Resources.协议请求类型_v2.xml". The file must be embedded under exactly
        // that name.
        string resourceName = "GalvaRia.QuoteCore.Resources.";
        resourceName += fileName;

        using Stream stream = assembly.GetManifestResourceStream(resourceName) ??
                              throw new FileNotFoundException("找不到资源: " + resourceName);
        using StreamReader reader = new StreamReader(stream);
        // Only the assembly that contains this class is searched. A missing resource raises
        // FileNotFoundException before any reading starts.
        return reader.ReadToEnd();
    }
}
