/*
 * Keeps two sources of alternate addressing for HTTP hosts behind one lazily created instance. The
 * first is a host-to-address-list map, read from an XML file once when the instance is built. The
 * second is a resolver adapter that fetches host configuration and rewrites URLs at run time. The
 * map is filled only in the constructor, so later edits to the file are not picked up by a running
 * process, and callers receive copies of its lists. The adapter class at the end forwards each
 * call to the static resolver library, casting between this module's types and the library's.
 */
using System.Xml.Linq;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Http;

/// <summary>
/// DNS 管理器（单例）：负责从 futures-dns.xml 加载备用域名，并在运行时完成域名替换。
/// </summary>
public sealed class DnsManager
{
    private const string HttpClientAppId = "YOUR_APP_ID";

    /// <summary>
    /// Created by static initialisation on first access, which runs the constructor, and so the
    /// file read, once per process.
    /// </summary>
    public static DnsManager Instance { get; } = new DnsManager();

    private readonly IDomainResolver _domainResolver;

    /// <summary>
    /// Maps a main host name, compared case-sensitively, to its non-blank alternates in file order;
    /// e.g. a host element with main="a" and children x and a blank one gives a =&gt; [x].
    /// </summary>
    private readonly Dictionary<string, List<string>> _hostIpAddress = [];

    private DnsManager()
    {
        LoadFuturesDNS();
        _domainResolver = new DomainResolverManaged();
    }

    /// <summary>
    /// 获取备用 DNS 配置文件路径。
    /// </summary>
    private string GetFuturesDNSPath()
    {
        return HttpPaths.GetFuturesDnsPath();
    }

    /// <summary>
    /// 从 XML 文件中加载备用 DNS 映射。
    /// </summary>
    private void LoadFuturesDNS()
    {
        try
        {
            // Clearing first makes a reload replace rather than merge; if parsing throws part-way,
            // hosts added before the failure stay in the map and the error is only logged.
            _hostIpAddress.Clear();
            var xmlFilePath = GetFuturesDNSPath();
            // A missing file leaves the map empty without writing any log entry.
            if (!File.Exists(xmlFilePath))
            {
                return;
            }

            var document = XmlFileHelper.LoadDocument(xmlFilePath, LoadOptions.None);
            var root = document.Root;

            // Only direct host children of the root count, and element names inside a host are not
            // checked: every child's text is taken as an address.
            foreach (var sectionNode in root?.Elements("host") ?? Enumerable.Empty<XElement>())
            {
                var section = sectionNode.Attribute("main")?.Value ?? string.Empty;
                if (string.IsNullOrWhiteSpace(section)) continue;

                var ipList = sectionNode
                    .Elements()
                    .Select(ipNode => ipNode.Value)
                    .Where(ip => !string.IsNullOrWhiteSpace(ip))
                    .ToList();

                if (ipList.Count > 0)
                {
                    // A repeated main name overwrites the earlier list, and hosts whose children
                    // are all blank are skipped, so the map never holds an empty list.
                    _hostIpAddress[section] = ipList;
                }
            }
            LogHelper.Quote.LogInfo($"Load futures-dns.xml success: path={xmlFilePath}, hostCount={_hostIpAddress.Count}, hosts={string.Join(";", _hostIpAddress.Select(kv => kv.Key + "=>" + string.Join("|", kv.Value)))}");
        }
        catch (Exception e) { LogHelper.Quote.LogError("Load futures-dns.xml Error:" + e.ToString()); }
    }

    /// <summary>
    /// 返回主域名对应的备用 IP 列表；未配置时返回空列表。
    /// </summary>
    public List<string> GetIPAddress(string mainHost)
    {
        try
        {
            // A null host makes TryGetValue throw ArgumentNullException, which is logged and
            // yields the empty list.
            if (_hostIpAddress.TryGetValue(mainHost, out var ipAddresses))
            {
                // Returns a new list so callers can add or remove entries without altering the
                // loaded map.
                return [.. ipAddresses];
            }
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError(ex.ToString());
        }
        return [];
    }

    /// <summary>
    /// 向域名平台请求当前环境可用的备用域名配置。
    /// </summary>
    public void RequestSDKHost(string userId)
    {
        // Exceptions from the resolver are not caught here and reach the caller.
        var result = _domainResolver.AcquireHostConfiguration(HttpClientAppId, ApplicationHelper.GetExeVersion(), userId);
        // A null or empty user id marks the log line as a request made before login.
        var extra = string.IsNullOrEmpty(userId) ? "登陆前" : "";
        LogHelper.Quote.LogInfo($"{extra}域名平台请求备用域名结果：{result},入参：{HttpClientAppId},{ApplicationHelper.GetExeVersion()},{userId},诊断：{_domainResolver.GetAcquireDiagnostic()}");
    }

    public void SetHostOverrideEnabledState(HostOverrideEnabledState hostOverrideEnabledState)
    {
        _domainResolver.SetHostOverrideEnabledState(hostOverrideEnabledState);
    }

    /// <summary>
    /// Returns the resolver's rewrite of an http or https URL, or the input unchanged when the
    /// scheme differs, the resolver returns nothing or the same text, or the call throws; every
    /// actual rewrite is logged with the resolver's diagnostic.
    /// </summary>
    public string GetSDKOverrideURL(string url)
    {
        try
        {
            if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                return url;
            }

            var overrideUrl = _domainResolver.GetOverrideURL(url);
            if (!string.IsNullOrEmpty(overrideUrl) && overrideUrl != url)
            {
                LogHelper.Quote.LogInfo("SDK域名替换:" + url + " → " + overrideUrl + ",诊断：" + _domainResolver.GetOverrideDiagnostic());
                return overrideUrl;
            }

            if (ShouldLogResolverPassThrough(url))
            {
                LogHelper.Quote.LogInfo("SDK域名未替换:" + url + ",诊断：" + _domainResolver.GetOverrideDiagnostic());
            }

            return url;
        }
        catch (Exception ex)
        {
            // Failures are logged at info level and fall back to the original URL, so a resolver
            // error does not stop the request from being built.
            LogHelper.Quote.LogInfo("域名替换异常：" + ex.ToString());
            return url;
        }
    }

    /// <summary>
    /// 只记录登录和 H5 相关的关键请求，避免每个下载分片都产生大量日志。
    /// </summary>
    private static bool ShouldLogResolverPassThrough(string url)
    {
        return url.Contains("auth.quote-service.example", StringComparison.OrdinalIgnoreCase)
            || url.Contains("verify2?reqtype=", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// 基于进程内托管实现的域名解析适配器。
/// 将 Jalsavan.DomainResolver 的静态方法封装为统一 IDomainResolver 接口，
/// 方便在 DnsManager 等上层模块中以同一种方式调用。
/// </summary>
internal sealed class DomainResolverManaged : IDomainResolver
{
    public void SetHostOverrideEnabledState(HostOverrideEnabledState hostOverrideEnabledState)
    {
        // The module's own state value is converted to the library's type by explicit cast, so the
        // two types must stay convertible.
        Jalsavan.DomainResolver.JalnoMex.SetHostOverrideEnabledState((Jalsavan.DomainResolver.HostOverrideEnabledState)hostOverrideEnabledState);
    }

    public AcquireHostConfigurationResult AcquireHostConfiguration(string appId, string appVersion, string userId)
    {
        return (AcquireHostConfigurationResult)Jalsavan.DomainResolver.JalnoMex.AcquireHostConfiguration(appId, appVersion, userId);
    }

    public string GetOverrideURL(string originalURL)
    {
        return Jalsavan.DomainResolver.JalnoMex.GetOverrideURL(originalURL);
    }

    public string GetAcquireDiagnostic()
    {
        return Jalsavan.DomainResolver.JalnoMex.GetLastAcquireDiagnostic();
    }

    public string GetOverrideDiagnostic()
    {
        return Jalsavan.DomainResolver.JalnoMex.GetLastOverrideDiagnostic();
    }
}
