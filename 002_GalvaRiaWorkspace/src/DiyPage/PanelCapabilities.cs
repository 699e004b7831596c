using System;
namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// Capability flags declared by a panel (Control Panel) or component template.
/// The runtime PanelGroupCoordinator uses these to decide how to connect panels of the same component template.
/// </summary>
[Flags]
public enum PanelCapabilities
{
    /// <summary>
    /// Each capability is one bit, so they combine: SecuritySearch | TimeLinkage is 5; None (0)
    /// declares no capability.
    /// </summary>
    None = 0,

    /// <summary>
    /// 能力A "证券搜索"：panel 顶部提供证券搜索框，可作为主动触发源输出证券代码联动。
    /// </summary>
    SecuritySearch = 1 << 0,

    /// <summary>
    /// 能力B "证券联动"：多个面板按"主动-被动"相连，将特定主动方的证券代码在被动面板间传送。
    /// </summary>
    SecurityLinkage = 1 << 1,

    /// <summary>
    /// 能力C "时间联动"：多个面板按"主动-被动"相连，将主动方的时间在被动面板间传送。
    /// </summary>
    TimeLinkage = 1 << 2,
}
