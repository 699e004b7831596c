/*
 * Builds the fixed layout and display text for an account menu. Static helpers turn raw values
 * (display name, level flag, points balance, quota percent) into header, badge and label strings,
 * and map each menu item to a title and icon path data. Menu order comes from one static group
 * table, which Items flattens, so reordering the groups reorders both views. Whether an item shows
 * depends only on whether the caller has wired an action for it. The only instance state is a
 * latch that lets one switch-account flow run at a time until it is reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Product.Shell;

/// <summary>
/// Either value may be null when it could not be read; the format helpers below turn null into
/// placeholder text.
/// </summary>
public readonly record struct AiAccountMenuAllowance(decimal? PointsBalance, double? FreeQuotaPercent);

/// <summary>
/// The two read callbacks are required and take a cancellation token; the remaining callbacks
/// default to null.
/// </summary>
public sealed record AiAccountMenuAccess(
    Func<CancellationToken, Task<decimal?>> ReadPointsAsync,
    Func<CancellationToken, Task<double?>> ReadQuotaPercentAsync,
    Func<Task>? OpenRechargeAsync = null,
    Func<Task>? OpenQuotaSettingsAsync = null,
    Func<bool>? IsCurrent = null);

public sealed class AiAccountMenuModel
{
    /// <summary>
    /// 0 means no switch is in progress and 1 means one has begun; it is changed only through
    /// Interlocked, so concurrent callers see a single winner.
    /// </summary>
    private int _switchAccountLatch;
    public const string QuotaIconPath = "m12 4 2.5 6.5L21 13l-6.5 2.5L12 22l-2.5-6.5L3 13l6.5-2.5Z M4 2v4M2 4h4M20 2v4M18 4h4";

    public IReadOnlyList<IReadOnlyList<AiAccountMenuItem>> Groups => OrderedGroups;
    public IReadOnlyList<AiAccountMenuItem> Items => OrderedItems;

    /// <summary>
    /// Null or whitespace-only names fall back to a fixed default label; otherwise surrounding
    /// whitespace is trimmed, so "  Ann " becomes "Ann".
    /// </summary>
    public static string GetHeaderName(string? displayName)
        => string.IsNullOrWhiteSpace(displayName) ? "当前账号" : displayName.Trim();

    /// <summary>
    /// Only an explicit true yields a badge; false and null (permission unknown) both give null.
    /// </summary>
    public static string? GetLevelBadge(bool? hasLevel2Permission)
        => hasLevel2Permission == true ? "L2" : null;

    public static bool ShouldShowLevelBadge(string? level)
        => !string.IsNullOrWhiteSpace(level);

    /// <summary>
    /// The format groups thousands and keeps up to 20 fractional digits without trailing zeros, so
    /// 12345.50 renders as "12,345.5" and 3 as "3"; null gives a placeholder.
    /// </summary>
    internal static string FormatPointsBalance(decimal? balance)
        => balance?.ToString("#,0.####################", CultureInfo.GetCultureInfo("zh-CN"))
           ?? "不可用";

    internal static string FormatFreeQuotaPercent(double? percent)
    {
        // Null and negative values both count as unknown.
        if (percent is null or < 0)
            return "--";

        // Small non-zero values show "<1%" so that, for example, 0.3 is not rounded down to "0%".
        if (percent is > 0 and < 1)
            return "<1%";

        // NaN and infinities reach this line and fall back to "--". Finite values round half away
        // from zero, so 2.5 gives "3%". Values are not clamped, so 150 gives "150%".
        return double.IsFinite(percent.Value)
            ? Math.Round(percent.Value, 0, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + "%"
            : "--";
    }

    /// <summary>
    /// Unlisted enum values fall back to the enum name, so every item still gets a title.
    /// </summary>
    public static string GetTitle(AiAccountMenuItem item) => item switch
    {
        AiAccountMenuItem.LevelsPermission => "Level-2 权益",
        AiAccountMenuItem.CircleForum => "圈子论坛",
        AiAccountMenuItem.RedeemCode => "兑换码",
        AiAccountMenuItem.MessageCenter => "消息中心",
        AiAccountMenuItem.SystemSettings => "模型设置",
        AiAccountMenuItem.NativeSettings => "客户端设置",
        AiAccountMenuItem.CheckForUpdates => "检查更新",
        AiAccountMenuItem.About => "关于",
        AiAccountMenuItem.SwitchAccount => "切换账号",
        AiAccountMenuItem.Exit => "退出",
        _ => item.ToString()
    };

    public static bool IsVisible(AiAccountMenuItem item, ISet<AiAccountMenuItem> wiredActions)
        => wiredActions.Contains(item);

    /// <summary>
    /// Each item maps to one or more path strings that are drawn together, and both settings items
    /// share one icon. Unlisted items get an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetIconPaths(AiAccountMenuItem item) => item switch
    {
        AiAccountMenuItem.LevelsPermission => new[] { "M4 5v14L17 5M15 15a3 3 0 0 1 6 0c0 2-6 4-6 6h6" },
        AiAccountMenuItem.CircleForum => new[] { "M5.5 8a3.5 3.5 0 1 0 7 0a3.5 3.5 0 1 0-7 0", "M2 20v-2a7 7 0 0 1 14 0v2M16 5a3.5 3.5 0 0 1 0 7M18 15a6 6 0 0 1 4 5" },
        AiAccountMenuItem.RedeemCode => new[] { "M3 6h18v4a2 2 0 0 0 0 4v4H3v-4a2 2 0 0 0 0-4Z", "M9 6v2m0 3v2m0 3v2" },
        AiAccountMenuItem.MessageCenter => new[] { "M10.268 21a2 2 0 0 0 3.464 0", "M3.262 15.326A1 1 0 0 0 4 17h16a1 1 0 0 0 .74-1.673C19.41 13.956 18 12.499 18 8A6 6 0 0 0 6 8c0 4.499-1.411 5.956-2.738 7.326" },
        AiAccountMenuItem.SystemSettings or AiAccountMenuItem.NativeSettings => new[] { "m12 3 8 4.5v9L12 21l-8-4.5v-9Z", "M9 12a3 3 0 1 0 6 0a3 3 0 1 0-6 0" },
        AiAccountMenuItem.CheckForUpdates => new[] { "M7 18H6a4 4 0 0 1-1-7.9 7 7 0 0 1 13.8-1.6A4.8 4.8 0 0 1 18 18h-1M12 21V11m-4 4 4-4 4 4" },
        AiAccountMenuItem.About => new[] { "M3 12a9 9 0 1 0 18 0a9 9 0 1 0-18 0", "M12 11v6M12 7h.01" },
        AiAccountMenuItem.SwitchAccount => new[] { "M3 8h18l-4-4M21 16H3l4 4" },
        AiAccountMenuItem.Exit => new[] { "M10 4H4v16h6m5-13 5 5-5 5m-7-5h12" },
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Each inner list is one group; the order here is the display order.
    /// </summary>
    private static readonly IReadOnlyList<IReadOnlyList<AiAccountMenuItem>> OrderedGroups =
    [
        [AiAccountMenuItem.LevelsPermission, AiAccountMenuItem.CircleForum, AiAccountMenuItem.RedeemCode],
        [AiAccountMenuItem.MessageCenter, AiAccountMenuItem.SystemSettings, AiAccountMenuItem.NativeSettings, AiAccountMenuItem.CheckForUpdates, AiAccountMenuItem.About],
        [AiAccountMenuItem.SwitchAccount, AiAccountMenuItem.Exit]
    ];

    /// <summary>
    /// This must stay below OrderedGroups, because static initializers run in textual order and
    /// would otherwise see a null OrderedGroups and throw.
    /// </summary>
    private static readonly AiAccountMenuItem[] OrderedItems = OrderedGroups.SelectMany(group => group).ToArray();

    /// <summary>
    /// Holds the second group without NativeSettings.
    /// </summary>
    internal static IReadOnlyList<AiAccountMenuItem> MoreItems { get; } =
    [
        AiAccountMenuItem.MessageCenter,
        AiAccountMenuItem.SystemSettings,
        AiAccountMenuItem.CheckForUpdates,
        AiAccountMenuItem.About
    ];

    /// <summary>
    /// Returns true only for the caller that flips 0 to 1. Later calls return false until
    /// ResetSwitchAccountLatch runs, so callers must reset after the switch ends or fails, or
    /// switching stays blocked.
    /// </summary>
    public bool TryBeginSwitchAccount()
        => Interlocked.CompareExchange(ref _switchAccountLatch, 1, 0) == 0;

    /// <summary>
    /// Resets unconditionally, so it can also be called when no switch is in progress.
    /// </summary>
    public void ResetSwitchAccountLatch()
        => Interlocked.Exchange(ref _switchAccountLatch, 0);
}

public sealed record AiUpdateSnapshot(AiUpdateBadgeState State, string? Version);
