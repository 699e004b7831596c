/*
 * Loads and saves the quote table's filter checkboxes as a JSON file for each signed-in user. It
 * converts between the public record and the private mutable State class used for serialization.
 * Both methods resolve the user's storage identity first. Without an identity, Load returns
 * Default and Save writes nothing. Any exception is logged and swallowed, so callers never see a
 * failure.
 */
using System.Text.Json;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 报价表过滤条件的持久化存取（以登录账号/登录名为隔离标识）
/// </summary>
internal static class HushenjingQuoteFilterStore
{
    private static HushenjingQuoteFilterState Default => new(
        ExcludeGrowth: false,
        ExcludeScience: false,
        ExcludeSt: false,
        ExcludeNewListings: false,
        NewListingDays: 1);

    public static HushenjingQuoteFilterState Load()
    {
        try
        {
            if (!CurrentUserStorageIdentity.TryResolve(out var identity))
                return Default;

            var state = JsonHelper.ReadJsonFileData<State>(
                AppPaths.GetHushenjingQuoteFilterPath(identity), out var ok);
            // Only a successful read with a non-null object is used. The day count is clamped to
            // 1..3650 here as well as on save, so a hand-edited 0 becomes 1 and 5000 becomes 3650.
            return ok && state != null
                ? new(
                    state.ExcludeGrowth,
                    state.ExcludeScience,
                    state.ExcludeSt,
                    state.ExcludeNewListings,
                    Math.Clamp(state.NewListingDays, 1, 3650))
                : Default;
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HushenjingQuoteFilterStore] 读取报价表过滤条件失败: {ex}");
            return Default;
        }
    }

    public static void Save(HushenjingQuoteFilterState filter)
    {
        try
        {
            if (!CurrentUserStorageIdentity.TryResolve(out var identity))
                return;

            JsonHelper.SaveJsonFileAllType(
                new State
                {
                    ExcludeGrowth = filter.ExcludeGrowth,
                    ExcludeScience = filter.ExcludeScience,
                    ExcludeSt = filter.ExcludeSt,
                    ExcludeNewListings = filter.ExcludeNewListings,
                    NewListingDays = Math.Clamp(filter.NewListingDays, 1, 3650)
                },
                AppPaths.GetHushenjingQuoteFilterPath(identity));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HushenjingQuoteFilterStore] 保存报价表过滤条件失败: {ex}");
        }
    }

    private sealed class State
    {
        public bool ExcludeGrowth { get; set; }
        public bool ExcludeScience { get; set; }
        public bool ExcludeSt { get; set; }
        public bool ExcludeNewListings { get; set; }
        /// <summary>
        /// Starts at 1, matching the day count in Default.
        /// </summary>
        public int NewListingDays { get; set; } = 1;
    }
}
