namespace GalvaRia.Product.Shell;

/// <summary>The entries of the account menu.</summary>
public enum AiAccountMenuItem
{
    LevelsPermission,
    CircleForum,
    RedeemCode,
    MessageCenter,
    SystemSettings,
    NativeSettings,
    CheckForUpdates,
    About,
    SwitchAccount,
    Exit
}

/// <summary>What the update badge shows.</summary>
public enum AiUpdateBadgeState
{
    Hidden,
    Available,
    Downloading,
    Ready,
    Installing,
    Failed
}

/// <summary>The shell's unread marks: the unread session count and the unread count per session.</summary>
internal sealed class AiShellUnreadState
{
    public int Count { get; set; }

    public IReadOnlyDictionary<string, int> Sessions { get; set; } = new Dictionary<string, int>();
}

/// <summary>A rail button and the marks its background depends on.</summary>
internal record struct RailButtonState(Avalonia.Controls.Button button, bool focusVisible, bool subItem, bool marketMore);
