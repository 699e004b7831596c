/*
 * Reads and writes an XML file holding two quote data sessions, QuoteV2 and QuoteV3. Each session
 * has an IsOverwritten flag and a list of EndPoint elements. Loading repairs a missing
 * DataSessions or DataSession node in memory, then maps each session into a QuoteWorkspaceConfig.
 * Saving reloads the file, rewrites only those two sessions and stores it again, so other content
 * in the file survives. The factory-default helpers build a fixed production config and push it
 * through the same save path.
 */
using System.Xml.Linq;
using GalvaRia.Util;

namespace GalvaRia.ServiceBase.Infrastructure
{
    public static class DataCenterWorkspaceConfig
    {
        private const string RootElementName = "DataCenter";
        private const string DataSessionsElementName = "DataSessions";
        private const string DataSessionElementName = "DataSession";
        private const string EndPointElementName = "EndPoint";
        private const string TypeAttributeName = "Type";
        private const string IsOverwrittenAttributeName = "IsOverwritten";
        private const string IpOrUrlAttributeName = "IpOrUrl";
        private const string PortAttributeName = "Port";
        private const string TagsAttributeName = "Tags";
        private const string QuoteV2Type = "QuoteV2";
        private const string QuoteV3Type = "QuoteV3";
        private const string TrueValue = "true";
        private const string FalseValue = "false";
        /// <summary>
        /// Factory defaults used only by CreateFactoryDefaultProductionConfig. The V2 default
        /// endpoint gets empty tags; only the V3 endpoint gets the tag list below.
        /// </summary>
        private const string DefaultQuoteV2Host = "quote-v2.example";
        private const int DefaultQuoteV2Port = 9601;
        private const string DefaultQuoteV3PrimaryHost = "203.0.113.45";
        private const int DefaultQuoteV3PrimaryPort = 8601;
        private const string DefaultQuoteV3PrimaryTags = "calcprice,calcext,realorder";

        /// <summary>
        /// The directory getter creates quote-connectivity if needed, but the XML file itself is
        /// only created through XmlFileHelper when a load or save runs.
        /// </summary>
        public static string GetConfigPath()
        {
            return Path.Combine(ServiceBasePaths.GetQuoteConnectivityConfigDir(), "data-center.xml");
        }

        public static QuoteWorkspaceConfig LoadQuoteWorkspaceConfig()
        {
            // Unlike the save path, this load never writes. Nodes the Ensure helpers add below
            // stay in memory and are not persisted.
            XDocument document = XmlFileHelper.LoadOrCreateDocument(GetConfigPath(), CreateDefaultDocument, false);
            // A document without a root falls back to a detached default tree, so both sessions
            // still resolve and parse to empty endpoint lists.
            XElement root = document.Root ?? CreateDefaultDocument().Root!;
            XElement dataSessions = EnsureDataSessionsElement(root);
            XElement quoteV2Session = EnsureDataSessionElement(dataSessions, QuoteV2Type);
            XElement quoteV3Session = EnsureDataSessionElement(dataSessions, QuoteV3Type);

            // A session with no usable EndPoint children yields an empty list, not null.
            List<QuoteEndpointConfig> quoteV2Endpoints = ParseEndPoints(quoteV2Session);
            List<QuoteEndpointConfig> quoteV3Endpoints = ParseEndPoints(quoteV3Session);

            bool isQuoteV2Overwritten = IsSessionOverwritten(quoteV2Session);
            bool isQuoteV3Overwritten = IsSessionOverwritten(quoteV3Session);

            return new QuoteWorkspaceConfig
            {
                IsQuoteV2Overwritten = isQuoteV2Overwritten,
                IsQuoteV3Overwritten = isQuoteV3Overwritten,
                QuoteV2Endpoints = quoteV2Endpoints,
                QuoteV3Endpoints = quoteV3Endpoints
            };
        }

        /// <summary>
        /// Leaves everything outside the two DataSession elements as it was in the file, and
        /// replaces their endpoints wholesale with the lists in config.
        /// </summary>
        public static void SaveQuoteWorkspaceConfig(QuoteWorkspaceConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);

            string configPath = GetConfigPath();
            XDocument document = XmlFileHelper.LoadOrCreateDocument(configPath, CreateDefaultDocument, true);
            // When the loaded document has no root, a bare DataCenter element is attached. The
            // Ensure helpers then build the rest.
            XElement root = document.Root ?? new XElement(RootElementName);
            if (document.Root == null)
            {
                document.Add(root);
            }

            XElement dataSessions = EnsureDataSessionsElement(root);
            // Session order in the saved file follows existing order. A session missing from the
            // file is appended after existing ones.
            ApplyDataSession(dataSessions, QuoteV2Type, config.IsQuoteV2Overwritten, config.QuoteV2Endpoints);
            ApplyDataSession(dataSessions, QuoteV3Type, config.IsQuoteV3Overwritten, config.QuoteV3Endpoints);

            XmlFileHelper.SaveDocument(configPath, document, true);
        }

        /// <summary>
        /// Both flags are false, so the result reports IsProductionEnvironment as true.
        /// </summary>
        public static QuoteWorkspaceConfig CreateFactoryDefaultProductionConfig()
        {
            return new QuoteWorkspaceConfig
            {
                IsQuoteV2Overwritten = false,
                IsQuoteV3Overwritten = false,
                QuoteV2Endpoints = new List<QuoteEndpointConfig>
                {
                    new()
                    {
                        HostOrIp = DefaultQuoteV2Host,
                        Port = DefaultQuoteV2Port,
                        Tags = string.Empty
                    }
                },
                QuoteV3Endpoints = new List<QuoteEndpointConfig>
                {
                    new()
                    {
                        HostOrIp = DefaultQuoteV3PrimaryHost,
                        Port = DefaultQuoteV3PrimaryPort,
                        Tags = DefaultQuoteV3PrimaryTags
                    }
                }
            };
        }

        /// <summary>
        /// Overwrites both sessions on disk with the defaults, discarding any custom endpoints.
        /// </summary>
        public static void RestoreFactoryDefaultProductionConfig()
        {
            SaveQuoteWorkspaceConfig(CreateFactoryDefaultProductionConfig());
        }

        private static List<QuoteEndpointConfig> ParseEndPoints(XElement dataSessionElement)
        {
            // Attributes that are missing become empty strings. A Port that is missing or not an
            // integer becomes 0 because the TryParse result is ignored. An endpoint is kept if it
            // has a non-blank host, a port above 0 or non-blank tags. For example, IpOrUrl=""
            // Port="abc" with no Tags is dropped, while Port="8601" alone is kept.
            return dataSessionElement.Elements(EndPointElementName)
                .Select(endPointElement =>
                {
                    int.TryParse(endPointElement.Attribute(PortAttributeName)?.Value, out int port);
                    return new QuoteEndpointConfig
                    {
                        HostOrIp = endPointElement.Attribute(IpOrUrlAttributeName)?.Value ?? string.Empty,
                        Port = port,
                        Tags = endPointElement.Attribute(TagsAttributeName)?.Value ?? string.Empty
                    };
                })
                .Where(endpoint => !string.IsNullOrWhiteSpace(endpoint.HostOrIp) || endpoint.Port > 0 || !string.IsNullOrWhiteSpace(endpoint.Tags))
                .ToList();
        }

        /// <summary>
        /// Case-insensitive match on "true", so "TRUE" counts. A missing attribute, "1" or "yes"
        /// all read as false.
        /// </summary>
        private static bool IsSessionOverwritten(XElement dataSessionElement)
        {
            return string.Equals(
                dataSessionElement.Attribute(IsOverwrittenAttributeName)?.Value,
                TrueValue,
                StringComparison.OrdinalIgnoreCase);
        }

        private static void ApplyDataSession(
            XElement dataSessionsElement,
            string sessionType,
            bool isOverwritten,
            IEnumerable<QuoteEndpointConfig> endpoints)
        {
            XElement dataSessionElement = EnsureDataSessionElement(dataSessionsElement, sessionType);
            // The flag is always written as lowercase "true" or "false", which
            // IsSessionOverwritten reads back.
            dataSessionElement.SetAttributeValue(IsOverwrittenAttributeName, isOverwritten ? TrueValue : FalseValue);
            // All existing endpoints are removed before re-adding. An empty list therefore saves a
            // session with no EndPoint children.
            dataSessionElement.Elements(EndPointElementName).Remove();

            foreach (QuoteEndpointConfig endpoint in endpoints)
            {
                XElement endPointElement = new(EndPointElementName);
                // Null host or tags are written as empty attributes. ParseEndPoints reads those
                // back as empty strings.
                endPointElement.SetAttributeValue(IpOrUrlAttributeName, endpoint.HostOrIp ?? string.Empty);
                endPointElement.SetAttributeValue(PortAttributeName, endpoint.Port.ToString());
                endPointElement.SetAttributeValue(TagsAttributeName, endpoint.Tags ?? string.Empty);
                dataSessionElement.Add(endPointElement);
            }
        }

        private static XElement EnsureDataSessionsElement(XElement rootElement)
        {
            // Reuses the first DataSessions child if present. Otherwise a new one is created and,
            // having no parent yet, attached below.
            XElement dataSessions = rootElement.Element(DataSessionsElementName)
                                   ?? new XElement(DataSessionsElementName);
            if (dataSessions.Parent == null)
            {
                rootElement.Add(dataSessions);
            }
            return dataSessions;
        }

        private static XElement EnsureDataSessionElement(XElement dataSessionsElement, string sessionType)
        {
            // Finds the first DataSession whose Type matches exactly by ordinal comparison.
            // "quotev2" does not match QuoteV2, so a new element would be added beside it.
            XElement dataSession = dataSessionsElement.Elements(DataSessionElementName)
                                       .FirstOrDefault(element => string.Equals(
                                           element.Attribute(TypeAttributeName)?.Value,
                                           sessionType,
                                           StringComparison.Ordinal))
                                   ?? new XElement(DataSessionElementName, new XAttribute(TypeAttributeName, sessionType));

            if (dataSession.Parent == null)
            {
                dataSessionsElement.Add(dataSession);
            }

            // Guarantees every session returned carries an IsOverwritten attribute, defaulting to
            // "false".
            if (dataSession.Attribute(IsOverwrittenAttributeName) == null)
            {
                dataSession.SetAttributeValue(IsOverwrittenAttributeName, FalseValue);
            }

            return dataSession;
        }

        /// <summary>
        /// Default file shape: both sessions present, not overwritten and with no endpoints.
        /// </summary>
        private static XDocument CreateDefaultDocument()
        {
            return new XDocument(
                new XElement(RootElementName,
                    new XElement(DataSessionsElementName,
                        new XElement(DataSessionElementName,
                            new XAttribute(TypeAttributeName, QuoteV2Type),
                            new XAttribute(IsOverwrittenAttributeName, FalseValue)),
                        new XElement(DataSessionElementName,
                            new XAttribute(TypeAttributeName, QuoteV3Type),
                            new XAttribute(IsOverwrittenAttributeName, FalseValue)))));
        }
    }

    public sealed class QuoteWorkspaceConfig
    {
        public bool IsQuoteV2Overwritten { get; set; }

        public bool IsQuoteV3Overwritten { get; set; }

        /// <summary>
        /// True only when neither session is marked overwritten.
        /// </summary>
        public bool IsProductionEnvironment => !IsQuoteV2Overwritten && !IsQuoteV3Overwritten;

        public List<QuoteEndpointConfig> QuoteV2Endpoints { get; set; } = new();

        public List<QuoteEndpointConfig> QuoteV3Endpoints { get; set; } = new();
    }

    public sealed class QuoteEndpointConfig
    {
        /// <summary>
        /// Parsed endpoints hold the raw IpOrUrl text, which may be a host name or an IP.
        /// </summary>
        public string HostOrIp { get; set; } = string.Empty;

        public int Port { get; set; }

        public string Tags { get; set; } = string.Empty;
    }
}
