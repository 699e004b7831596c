/*
 * Keeps the user's order of the section titles, stored for each signed-in user as a JSON list.
 * Load starts from the titles of HushenjingNavModel.Sections and, when a stored list is read,
 * merges it so the result contains every default title. Move returns a reordered copy for the
 * caller to pass to Save. Failures are logged and fall back to the default order or to a skipped
 * write.
 */
using System.Text.Json;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 沪深京页签顺序持久化（按当前登录用户隔离）
/// </summary>
internal static partial class HushenjingSectionOrderStore
{
    public static IReadOnlyList<string> Load()
    {
        var defaults = HushenjingNavModel.Sections.Select(section => section.Title).ToArray();

        try
        {
            if (!CurrentUserStorageIdentity.TryResolve(out var identity))
                return defaults;

            var state = JsonHelper.ReadJsonFileData<OrderState>(
                AppPaths.GetHushenjingSectionOrderPath(identity), out var ok);
            return ok && state != null ? Merge(defaults, state.Titles) : defaults;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HushenjingSectionOrderStore] 读取页签顺序失败: {ex}");
            return defaults;
        }
    }

    public static void Save(IReadOnlyList<string> titles)
    {
        try
        {
            if (!CurrentUserStorageIdentity.TryResolve(out var identity))
                return;

            JsonHelper.SaveJsonFileAllType(
                new OrderState { Titles = titles.ToList() },
                AppPaths.GetHushenjingSectionOrderPath(identity));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HushenjingSectionOrderStore] 保存页签顺序失败: {ex}");
        }
    }

    public static IReadOnlyList<string> Move(IReadOnlyList<string> titles, int oldIndex, int newIndex)
    {
        // Indices that are out of range or equal return the given list unchanged instead of
        // throwing.
        if (oldIndex < 0 || oldIndex >= titles.Count ||
            newIndex < 0 || newIndex >= titles.Count ||
            oldIndex == newIndex)
        {
            return titles;
        }

        var result = titles.ToList();
        var title = result[oldIndex];
        // newIndex is a position in the final list. Moving index 0 to 2 in [A,B,C,D] removes A to
        // give [B,C,D], then inserts it at 2, giving [B,C,A,D].
        result.RemoveAt(oldIndex);
        result.Insert(newIndex, title);
        return result;
    }

    /// <summary>
    /// Keeps the stored order for titles that still exist, drops unknown and repeated ones, and
    /// appends the defaults the stored list lacks in their default order. A null stored list gives
    /// the defaults.
    /// </summary>
    private static IReadOnlyList<string> Merge(IReadOnlyList<string> defaults, IReadOnlyList<string>? stored)
    {
        var known = new HashSet<string>(defaults, StringComparer.Ordinal);
        // With defaults [A,B,C] and stored [C,X,C,A], this keeps C and A after dropping X and the
        // repeated C. The next line appends B, giving [C,A,B].
        var result = (stored ?? []).Where(known.Contains).Distinct(StringComparer.Ordinal).ToList();
        result.AddRange(defaults.Where(title => !result.Contains(title, StringComparer.Ordinal)));
        return result;
    }

    private sealed class OrderState
    {
        public List<string> Titles { get; set; } = new();
    }
}
