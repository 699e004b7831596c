/*
 * Persists the sector rotation tab's state for each signed-in user as JSON, mapping the record to
 * a private State class that holds the date as a yyyyMMdd string. Load falls back to latest-only
 * with no selected date when no identity resolves, the read fails or an exception occurs. Save
 * skips writing when there is no identity, and logs errors instead of throwing.
 */
using System.Globalization;
using System.Text.Json;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 板块轮动页签状态（按当前登录用户隔离持久化）
/// </summary>
internal sealed record HushenjingRotationState(
    bool OnlyLatest,
    DateTime? SelectedDate,
    string? SectorKind = null,
    int Days = 10,
    int MetricIndex = 0,
    bool Ascending = false);

/// <summary>
/// 板块轮动交易日选择状态的持久化存取（以登录账号/登录名为隔离标识）
/// </summary>
internal static class HushenjingRotationStateStore
{
    public static HushenjingRotationState Load()
    {
        try
        {
            if (!CurrentUserStorageIdentity.TryResolve(out var identity))
                return new(true, null);

            var state = JsonHelper.ReadJsonFileData<State>(
                AppPaths.GetHushenjingRotationStatePath(identity), out var ok);
            if (!ok || state == null)
                return new(true, null);

            // A missing or malformed date string yields null rather than failing the load, and the
            // other stored fields are still returned. An exact parse with the invariant culture
            // accepts only the year-month-day digit pattern.
            var date = DateTime.TryParseExact(
                state.SelectedDate,
                "yyyyMMdd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed)
                    ? parsed.Date
                    : (DateTime?)null;
            return new(state.OnlyLatest, date, state.SectorKind, state.Days, state.MetricIndex, state.Ascending);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HushenjingRotationStateStore] 读取板块轮动交易日失败: {ex}");
            return new(true, null);
        }
    }

    public static void Save(HushenjingRotationState state)
    {
        try
        {
            if (!CurrentUserStorageIdentity.TryResolve(out var identity))
                return;

            var persisted = new State
            {
                OnlyLatest = state.OnlyLatest,
                SelectedDate = state.SelectedDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                SectorKind = state.SectorKind,
                Days = state.Days,
                MetricIndex = state.MetricIndex,
                Ascending = state.Ascending
            };
            JsonHelper.SaveJsonFileAllType(persisted, AppPaths.GetHushenjingRotationStatePath(identity));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[HushenjingRotationStateStore] 保存板块轮动交易日失败: {ex}");
        }
    }

    private sealed class State
    {
        public bool OnlyLatest { get; set; } = true;
        public string? SelectedDate { get; set; }
        public string? SectorKind { get; set; }
        public int Days { get; set; } = 10;
        public int MetricIndex { get; set; }
        public bool Ascending { get; set; }
    }
}
