/*
 * Builds eight sample files, each dated one day earlier than the last, and filters file lists by
 * case-insensitive title match, newest first.
 */
namespace GalvaRia.Product.Pages.Workbench;

/// <summary>静态示例记录——名称为数据标题，非界面翻译。</summary>
public static class AiWorkbenchLibrary
{
    public static IReadOnlyList<AiWorkbenchFile> Seeds(DateTime today)
        => new[] { "市场观察", "产业链研究", "持仓复盘", "公司研究", "板块跟踪", "财报笔记", "自选观察", "每周复盘" }
            .Select((t, i) => new AiWorkbenchFile($"workbench-seed-{i}", t, today.Date.AddDays(-i)))
            .ToList();

    public static IReadOnlyList<AiWorkbenchFile> Filter(IEnumerable<AiWorkbenchFile> files, string term)
    {
        // Null or blank terms become empty, which matches every title.
        var needle = (term ?? string.Empty).Trim();
        return files.Where(f => f.Title.Contains(needle, StringComparison.OrdinalIgnoreCase)).OrderByDescending(f => f.SavedAt).ToList();
    }
}
