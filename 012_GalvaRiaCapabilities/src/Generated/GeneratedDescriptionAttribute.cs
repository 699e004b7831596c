// Hand-written stand-in for the schema-field table that a generator (not in this repository) emitted
// into GalvaRia.Capabilities.Generated. It holds only the keys that the built request types use.
using System.ComponentModel;

namespace GalvaRia.Capabilities.Generated;

/// <summary>
/// A Description whose text is looked up by a stable schema-field key, so a request property and the
/// tool schema read the same wording. An unknown key is used as the text itself.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class GeneratedDescriptionAttribute(string key) : DescriptionAttribute(CapabilitySchemaFields.Describe(key))
{
    public string Key { get; } = key;
}

/// <summary>
/// Stable schema-field keys, grouped by capability.
/// </summary>
public static class CapabilitySchemaFields
{
    public static class MarketListCollections
    {
        public const string CategoryKey = "market_list_collections.category";
    }

    internal static string Describe(string key) => key switch
    {
        MarketListCollections.CategoryKey => "可选类别过滤：stock、index 或 sectorIndex；为空时返回全部受控集合",
        _ => key
    };
}
