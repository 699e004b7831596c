/*
 * Lazily creates one shared instance, which reads the data center XML config the first time
 * ConfigXml is used and caches its root. Each load refreshes IsAuthTest from the environment
 * config. For a DataSession of Type QuoteV2 or QuoteV3 whose IsOverwritten is exactly "true", it
 * replaces the matching server list with the parsed EndPoint elements; otherwise that list is left
 * as it was. InitConfig reuses the cached root, while ReloadConfig rereads the file and empties
 * both lists first.
 */
using App.QuoteAdapters;
using System.Xml.Linq;

namespace GalvaRia.QuoteCenter.Data
{
    /// <summary>
    /// DataCenterManager
    /// </summary>
    public class DataCenterManager
    {
        #region 单例初始化
        /// <summary>
        /// 单例
        /// </summary>
        private static readonly Lazy<DataCenterManager> instance = new(() => new DataCenterManager());

        /// <summary>
        /// 单例实例
        /// </summary>
        public static DataCenterManager Instance => instance.Value;

        /// <summary>
        /// 配置文件根节点缓存
        /// </summary>
        private XElement? configXml;

        /// <summary>
        /// 配置文件路径
        /// </summary>
        private string ConfigPath => GalvaRia.ServiceBase.Infrastructure.DataCenterWorkspaceConfig.GetConfigPath();

        /// <summary>
        /// 配置文件根节点，首次访问时加载
        /// </summary>
        private XElement ConfigXml => configXml ??= GalvaRia.Util.XmlFileHelper.LoadRootElement(ConfigPath);

        #endregion

        /// <summary>
        /// 是否为认证测试环境
        /// </summary>
        internal bool IsAuthTest { get; private set; }
        /// <summary>
        /// V2 数据服务器分片配置列表
        /// </summary>
        internal List<QuoteServer> DataServerGroupsV2 { get; private set; } = new();

        /// <summary>
        /// V3 数据服务器分片配置列表
        /// </summary>
        internal List<QuoteServer> DataServerGroupsV3 { get; private set; } = new();

        /// <summary>
        /// 初始化配置
        /// </summary>
        public void InitConfig()
        {
            LoadServerSettingsFromXmlElement(ConfigXml);
        }

        /// <summary>
        /// 重新加载配置
        /// </summary>
        public void ReloadConfig()
        {
            configXml = GalvaRia.Util.XmlFileHelper.LoadRootElement(ConfigPath);
            // Cleared because loading replaces a list only for an overwritten session. Without
            // this, servers from the previous file would remain for a section that is no longer
            // overwritten.
            DataServerGroupsV2.Clear();
            DataServerGroupsV3.Clear();
            LoadServerSettingsFromXmlElement(configXml);
        }

        /// <summary>
        /// 从XML加载行情服务器配置
        /// </summary>
        /// <param name="root">配置文件根节点</param>
        private void LoadServerSettingsFromXmlElement(XElement root)
        {
            try
            {
                IsAuthTest = GalvaRia.ServiceBase.Infrastructure.AuthCenterEnvironmentConfig.IsTestEnvironmentEnabled();
                XElement? dataSessions = root.Element("DataSessions");
                // A file without DataSessions still updates IsAuthTest but leaves both lists
                // untouched.
                if (dataSessions == null) return;

                var sessions = dataSessions.Elements("DataSession").ToList();

                // 加载 V2 分片
                XElement? sessionV2 = sessions.FirstOrDefault(x => x.Attribute("Type")?.Value == "QuoteV2");
                // The attribute comparison is exact and case-sensitive, so a value such as "True"
                // leaves the list unchanged.
                if (sessionV2?.Attribute("IsOverwritten")?.Value == "true")
                {
                    // V2 servers are parsed with DataServerGroupType.V2 and V3 servers with
                    // DataServerGroupType.V3.
                    DataServerGroupsV2 = ServerConfigParser.ParseConfiguredServers(sessionV2.Elements("EndPoint"), DataServerGroupType.V2);
                }

                // 加载 V3 分片
                XElement? sessionV3 = sessions.FirstOrDefault(x => x.Attribute("Type")?.Value == "QuoteV3");
                if (sessionV3?.Attribute("IsOverwritten")?.Value == "true")
                {
                    // The list is replaced rather than filled, so a reference taken earlier keeps
                    // the old servers.
                    DataServerGroupsV3 = ServerConfigParser.ParseConfiguredServers(sessionV3.Elements("EndPoint"), DataServerGroupType.V3);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed. A list already assigned in this call stays
                // assigned, and the other keeps its earlier contents.
                GalvaRia.Logging.LogHelper.Quote.LogError("DataCenter ImportConfig  failed:" + e.ToString());
            }
        }
    }
}
