/*
 * Serializable list of chosen quote ranges, each stored by id and display name.
 */
namespace GalvaRia.Widgets.QuoteRangeList;

public sealed class QuoteRangeListPersistentConfig
{
    public List<QuoteRangeSnapshot> Ranges { get; set; } = new();
}

public sealed class QuoteRangeSnapshot
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
