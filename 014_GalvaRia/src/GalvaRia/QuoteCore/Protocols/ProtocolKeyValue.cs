/*
 * Builds protocol payload text from key=value pairs: Pair and PairList make one pair, JoinV2 joins
 * pairs with "&" and JoinV3 joins them with newlines.
 */
namespace GalvaRia.QuoteCore.Protocols;

/// <summary>
/// Helpers for protocol payloads that preserve the legacy string-concatenation format.
/// </summary>
public static class ProtocolKeyValue
{
	public static string Pair(string key, string value)
	{
		return key + "=" + value;
	}

	public static string PairList(string key, IEnumerable<string> values)
	{
		return key + "=" + string.Join(",", values);
	}

	public static string JoinV2(params string[] pairs)
	{
		return string.Join("&", pairs);
	}

	public static string JoinV3(params string[] pairs)
	{
		return string.Join("\n", pairs);
	}

	/// <summary>
	/// Field ids 1 and 2 give "datatype=1,2", and an empty sequence gives "datatype=".
	/// </summary>
	public static string DataType(IEnumerable<uint> fieldIds)
	{
		return PairList("datatype", fieldIds.Select(id => id.ToString()));
	}
}

