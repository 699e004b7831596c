/*
 * Holds the fixed navigation tree of the 沪深京 market tab and the rules that decide what each
 * section shows. Callers look up a section by Id or title, resolve which third-level entry is
 * active (falling back to the first one when the requested entry is absent), then ask predicates
 * such as ShowsFilters or UsesSplitTables which layout to use. For index lists, GroupByInitial
 * buckets names by an initial supplied by the caller, and NormalizeInitial folds that initial into
 * a digit, an upper-case letter or "#". LetterIndex then lists the group letters in that same
 * order. No state changes after type initialization.
 */
namespace GalvaRia.Product.Pages;

/// <summary>
/// 「沪深京」主菜单：一级 Tab → 左栏二级 → 右栏三、四级（可随点击切换）。
/// </summary>
public sealed record HushenjingSection(string Id, string Title, IReadOnlyList<string> Tertiary,
    bool HasMenu = false);

/// <summary>指数过滤条件（概念 / 地域 / 行业 / 指标股），对应 Stock 的 stockConcept / stockRegion / stockIndustry。</summary>
public sealed record HushenjingFilter(string Id, string Title, string Taxonomy);

/// <summary>过滤选项（如某个概念板块）及其对应的指数与板块。</summary>
public sealed record HushenjingFilterItem(string Name, GalvaRia.Model.Security Index, GalvaRia.Model.Block Block,
    IReadOnlyList<GalvaRia.Model.Security>? Members = null // 指数成份股（联动表）
);
/// <summary>指数列表分组（A-Z、数字 ＋ "#"），对应 Stock.Index 的 A–Z 导航。</summary>
public sealed record HushenjingIndexGroup(string Letter, IReadOnlyList<string> Items);

public static class HushenjingNavModel
{
    /// <summary>
    /// DefaultSectionId matches the Id of the first entry in Sections. ConceptKind and IndustryKind
    /// are values that also appear in SectorKinds.
    /// </summary>
    public const string PrimaryTabId = "market.hs";
    public const string DefaultSectionId = "hs.panorama";
    /// <summary>
    /// Kept private: only Sections, ShowsFilters and SupportsQuoteFilter use it to single out the
    /// 全部A股 section.
    /// </summary>
    private const string AllASharesSectionId = "hs.all-a";
    public const string ConceptKind = "概念指数";
    internal const string IndustryKind = "行业指数";

    /// <summary>
    /// Ids are unique, so FindSection's first-match lookup is unambiguous. Only three sections set
    /// HasMenu to true. Sections with an empty Tertiary list resolve to a null tertiary.
    /// </summary>
    public static IReadOnlyList<HushenjingSection> Sections { get; } = [
        new("hs.panorama", "A股全景", [], HasMenu: false),
        new("hs.index", "沪深京指数",
            ["沪深指数", "上证系列指数", "中证系列指数", "深证系列指数", "北证系列指数"], HasMenu: true),
        new("hs.sector", "A股板块",
            ["A股板块", "板块轮动"], HasMenu: true),
        new("hs.ipo", "新股",
            ["新股数据", "新股申购"]),
        new("hs.connect", "沪深港通",
            ["沪股通", "深股通", "港股通-沪市", "港股通-深市", "陆股通ETF", "港股通信托基金", "沪股通十大成交股", "深股通十大成交股"]),
        new("hs.cdr", "CDR", ["沪深CDR", "科创板CDR", "沪伦通CDR"]),
        new("hs.futures", "股指期货", []),
        new(AllASharesSectionId, "全部A股",
            ["全部A股", "沪深A股", "沪市A股", "深市A股", "北证A股", "创业板", "科创板", "风险警示", "退市整理"],
            HasMenu: true),
        new("hs.all-b", "全部B股", ["全部B股", "沪市B股", "深市B股"]),
        new("hs.fund", "场内基金",
            ["ETF基金", "沪深封闭基金", "上海封闭基金", "深圳封闭基金", "LOFs板块", "T+0基金"]),
        new("hs.reits", "REITs", ["沪深REITs", "上证REITs", "深证REITs"]),
    ];

    public static IReadOnlyList<string> SectorKinds { get; } = [
        "同花顺指数", "行业指数", "概念指数", "大盘风向", "地域指数"];

    /// <summary>过滤条件（概念、地域……）。Taxonomy 作为服务器 taxonomy 查询参数。</summary>
    public static IReadOnlyList<HushenjingFilter> Filters { get; } = [
        new("concept", "概念", "stockConcept"),
        new("region", "地域", "stockRegion"),
        new("industry", "行业", "stockIndustry"),
        // 指标股没有 taxonomy
        new("index-stock", "指标股", null!)];

    /// <summary>带二级下拉（二级标题可点 + 旁有 ∨）的三级标题。</summary>
    public static bool TertiaryHasDropdown(string tertiary) => tertiary == "风险警示";

    /// <summary>全部A股（风险警示除外）有过滤条件。</summary>
    public static bool ShowsFilters(string sectionId, string tertiary) =>
        sectionId == AllASharesSectionId && !string.IsNullOrEmpty(tertiary) && tertiary != "风险警示";

    /// <summary>沪深A股行情支持过滤查询。</summary>
    public static bool SupportsQuoteFilter(string sectionId, string tertiary) =>
        sectionId == AllASharesSectionId && string.Equals(tertiary, "沪深A股", StringComparison.Ordinal);

    /// <summary>
    /// Matches Ids by ordinal comparison and returns null for an unknown Id.
    /// </summary>
    public static HushenjingSection? FindSection(string id) =>
        Sections.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Trims the title before comparing. A null title compares as null and matches no section.
    /// </summary>
    public static HushenjingSection? FindSectionByTitle(string title) =>
        Sections.FirstOrDefault(s => string.Equals(s.Title, title?.Trim(), StringComparison.Ordinal));

    /// <summary>
    /// Gives the same result as ResolveTertiary with a null tertiary: the first entry, or null for
    /// an unknown section or an empty list.
    /// </summary>
    public static string? DefaultTertiary(string sectionId)
    {
        var list = FindSection(sectionId)?.Tertiary;
        return list is { Count: > 0 } ? list[0] : null;
    }

    /// <summary>点击该类型：没有三级目录时留空。</summary>
    public static string? ResolveTertiary(string sectionId, string? tertiary)
    {
        var section = FindSection(sectionId);
        if (section is null)
            return null;

        // Keeps the caller's choice only when it is one of this section's entries. Example:
        // ("hs.cdr", "科创板CDR") returns "科创板CDR", while ("hs.cdr", "沪股通") falls through to "沪深CDR".
        if (tertiary is not null && section.Tertiary.Contains(tertiary))
            return tertiary;

        return section.Tertiary.Count > 0 ? section.Tertiary[0] : null;
    }

    /// <summary>板块 / 新股类（板块轮动、新股申购除外）左侧为「指数(上) / 排行榜(下)」双表。</summary>
    public static bool UsesSplitTables(string sectionId, string tertiary) =>
        (sectionId == "hs.sector" || sectionId == "hs.ipo") && tertiary != "板块轮动" && tertiary != "新股申购";

    /// <summary>A股板块下的「板块轮动」。</summary>
    public static bool IsSectorRotation(string sectionId, string tertiary) =>
        sectionId == "hs.sector" && tertiary == "板块轮动";

    /// <summary>按首字母分组；数字组在前，「#」组在最后，组内按 zh-CN 排序。
    /// 首字母：拼音首字母；非字母、非数字归入「#」组。</summary>
    public static IReadOnlyList<HushenjingIndexGroup> GroupByInitial(
        IEnumerable<string> names, Func<string, char?> initialOf)
    {
        // Blank names are dropped, and the caller's initialOf receives the trimmed name. Groups
        // are ordered with digit keys first, letters second and "#" last, each tier in ordinal
        // order. Example: initials '3', 'b' and null give groups "3", "B", "#". Names inside a
        // group are trimmed and sorted with a case-sensitive zh-CN comparer.
        return names.Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.Ordinal)
            .GroupBy(n => NormalizeInitial(initialOf(n.Trim())))
            .OrderBy(g => char.IsDigit(g.Key[0]) ? 0 : g.Key == "#" ? 2 : 1)
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new HushenjingIndexGroup(g.Key,
                g.Select(n => n.Trim()).OrderBy(x => x, StringComparer.Create(
                        System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), false))
                    .ToList()))
            .ToList();
    }

    /// <summary>
    /// Preserves the order of the input groups, so GroupByInitial output yields digits, then
    /// letters, then "#".
    /// </summary>
    public static IReadOnlyList<string> LetterIndex(IEnumerable<HushenjingIndexGroup> groups) =>
        groups.Select(g => g.Letter).ToList();

    /// <summary>
    /// These prefixes are checked before the pinyin library. Neither prefix starts with the other,
    /// so enumeration order cannot change the result. Example: "重庆路桥" maps to 'C'.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, char> PhraseInitialOverrides =
        new Dictionary<string, char>(StringComparer.Ordinal)
        {
            // PinYinClass 会拆出错误读音的短语；行业名按 A 股习惯固定归组。
            ["重庆"] = 'C',
            ["重组"] = 'C',
        };

    /// <summary>取拼音首字母；无法取得时返回 null。</summary>
    public static char? PinyinInitial(string name)
    {
        // The name must be non-null, because Trim is called on it directly.
        var key = name.Trim();
        foreach (var (prefix, letter) in PhraseInitialOverrides)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
                return letter;
        }

        var spell = GalvaRia.Util.PinYinClass.GetFirstSpell(key);
        // An empty spelling yields null, which NormalizeInitial later maps to "#".
        return spell.Length > 0 ? spell[0] : null;
    }

    private static string NormalizeInitial(char? c)
    {
        if (c is null)
            return "#";
        // Example: 'b' becomes "B", '5' stays "5", and 'é' upper-cases to 'É', which lies outside
        // A–Z, so it becomes "#".
        var u = char.ToUpperInvariant(c.Value);
        return u is >= 'A' and <= 'Z' or >= '0' and <= '9' ? u.ToString() : "#";
    }
}
