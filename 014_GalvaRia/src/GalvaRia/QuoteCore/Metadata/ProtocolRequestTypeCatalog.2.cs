using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Xml.Linq;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCore.Metadata;

/// <summary>
/// Protocol request-type catalog loaded from embedded XML metadata.
/// </summary>
public static class ProtocolRequestTypeCatalog
{
	/// <summary>
	/// Null until the first read of the matching property, which parses the embedded XML once and
	/// caches the result for the process lifetime.
	/// </summary>
	private static Dictionary<RequestTypeV2, RequestTypeV2Info>? _requestTypeV2Dictionary = null;
	private static Dictionary<RequestTypeV3, RequestTypeV3Info>? _requestTypeV3Dictionary = null;

	/// <summary>
	/// Get or initialize the RequestTypeV2 metadata dictionary.
	/// </summary>
	public static Dictionary<RequestTypeV2, RequestTypeV2Info> RequestTypeV2Dictionary
	{
		get
		{
			// The null check and assignment are not synchronized, so two first readers on
			// different threads may each parse the XML and one result replaces the other.
			if(_requestTypeV2Dictionary == null)
			{
				_requestTypeV2Dictionary = LoadRequestTypesV2();
			}

			return _requestTypeV2Dictionary;
		}
	}

	/// <summary>
	/// Get or initialize the RequestTypeV3 metadata dictionary.
	/// </summary>
	public static Dictionary<RequestTypeV3, RequestTypeV3Info> RequestTypeV3Dictionary
	{
		get
		{
			if(_requestTypeV3Dictionary == null)
			{
				_requestTypeV3Dictionary = LoadRequestTypesV3();
			}

			return _requestTypeV3Dictionary;
		}
	}

	/// <summary>
	/// Load RequestTypeV2 metadata from resource XML.
	/// </summary>
	/// <returns>V2 metadata dictionary.</returns>
	private static Dictionary<RequestTypeV2, RequestTypeV2Info> LoadRequestTypesV2()
	{
		Dictionary<RequestTypeV2, RequestTypeV2Info> requestTypeDictionary = new();

		XElement root = LoadResourceToXElement($"RequestType.RequestTypeV2Data.xml");
		foreach (XElement element in root.Elements())
		{
			// Each element must carry an "id" parsable as an unsigned integer; a missing attribute
			// throws NullReferenceException and a duplicate id makes Add throw, so the whole
			// catalog fails to load.
			RequestTypeV2 requestTypeV2 = new(Convert.ToUInt32(element.Attribute("id")!.Value));
			// A comma list such as "a,b" becomes ["a","b"]; an empty attribute yields a single
			// empty string, not an empty array.
			string[] strCount = element.Attribute("count_param_keys")!.Value.Split(',');

			requestTypeDictionary.Add(requestTypeV2, new()
			{
				SharedParamName = element.Attribute("shared_param_key")!.Value,
				CountParamKeys = strCount,
				IsSharedPush = element.Attribute("is_shared_push")!.Value == "true",
				IsSubscription = element.Attribute("is_subscription")!.Value == "true",
				Remarks = element.Attribute("remarks")!.Value,
				Key = element.Attribute("key")!.Value,
				DetailFormat = element.Attribute("detail_format")!.Value,
				ServerTag = element.Attribute("server_tag")!.Value
			});
		}

		return requestTypeDictionary;
	}

	/// <summary>
	/// Load RequestTypeV3 metadata from resource XML.
	/// </summary>
	/// <returns>V3 metadata dictionary.</returns>
	private static Dictionary<RequestTypeV3, RequestTypeV3Info> LoadRequestTypesV3()
	{
		Dictionary<RequestTypeV3, RequestTypeV3Info> requestTypeDictionary = new();

		XElement root = LoadResourceToXElement($"RequestType.RequestTypeV3Data.xml");
		foreach (XElement element in root.Elements())
		{
			// The "method" attribute is the V3 key; a repeated method in the XML makes Add throw.
			RequestTypeV3 requestTypeV3 = new(element.Attribute("method")!.Value);

			requestTypeDictionary.Add(requestTypeV3, new()
			{
				Remarks = element.Attribute("remarks")!.Value,
				Key = element.Attribute("key")!.Value,
				ServerTag = element.Attribute("server_tag")!.Value,
				DetailFormat = element.Attribute("detail_format")!.Value,
				IsSubscription = element.Attribute("is_subscription")!.Value == "true"
			});
		}

		return requestTypeDictionary;
	}

	/// <summary>
	/// Load an embedded XML resource by relative path.
	/// </summary>
	/// <param name="subPath">Relative resource path.</param>
	/// <returns>Parsed XML element.</returns>
	private static XElement LoadResourceToXElement(string subPath)
	{
		string strResource = LoadResourceToString(subPath);
		return XElement.Parse(strResource);
	}

	/// <summary>
	/// Load an embedded text resource by relative path.
	/// </summary>
	/// <param name="subPath">Relative resource path.</param>
	/// <returns>Resource text.</returns>
	private static string LoadResourceToString(string subPath)
	{
		Assembly assembly = Assembly.GetExecutingAssembly();
		// Manifest names are the root namespace plus the dotted path, so the XML must sit under
		// RequestType with that exact casing or the lookup returns null.
		string resourcePath = "GalvaRia.QuoteCore." + subPath;

		using Stream? resource = assembly.GetManifestResourceStream(resourcePath);
		if (resource == null)
		{
			throw new FileNotFoundException("Protocol request type resource not found: " + resourcePath);
		}

		using StreamReader sr = new StreamReader(resource);
		return sr.ReadToEnd();
	}
}
