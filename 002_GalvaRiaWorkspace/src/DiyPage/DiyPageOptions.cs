/*
 * Holds the settings and callbacks one DIY page instance is configured with, plus DiyPagePolicy,
 * which applies a fixed widget group to the containers of a layout tree. CreateCustomPage gives a
 * page with group switching, the group button and security search. CreateContractPage turns those
 * off and sets a fixed group, so HasFixedGroupPolicy becomes true and DiyPagePolicy.Apply rewrites
 * group settings across the tree. The nullable callbacks are all null until a page sets them.
 */
using System;
using Avalonia.Controls;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// DIY page options.
/// </summary>
/// <remarks>
/// <para>The same control type is used by client layout tabs and contract-detail layouts; behavior differences are determined by <see cref="DiyPageOptions"/>.</para>
/// </remarks>
public sealed class DiyPageOptions
{
    /// <summary>
    /// The default StorageKey of CreateContractPage, distinct from the "default" key that custom
    /// pages start with.
    /// </summary>
    internal const string DefaultContractStorageKey = "futures_contract";

    /// <summary>
    /// The group name CreateContractPage fixes; being non-blank, it makes HasFixedGroupPolicy true
    /// for those pages.
    /// </summary>
    private const string ContractGroupName = "1";

    public string StorageKey { get; set; } = "default";
    public bool IsCustomPage { get; set; } = true;
    public bool ShowGroupButton { get; set; } = true;
    public bool ShowSecuritySearchButton { get; set; } = true;
    public bool ShowPanelMenuButton { get; set; }
    public Func<DiyLayoutNode, bool>? ShouldShowSecuritySearchButton { get; set; }
    public Func<DiyLayoutNode, bool>? ShouldPresentPanelAsFullPage { get; set; }
    public Func<DiyLayoutNode, bool>? ShouldShowPanelHeader { get; set; }
    public Func<DiyLayoutNode, bool>? ShouldClearSecurityOnPanelTabChange { get; set; }
    public bool AllowGroupSwitching { get; set; } = true;
    public string FixedGroupName { get; set; } = string.Empty;
    public WidgetGroupType FixedGroupType { get; set; }
    public bool FixedGroupLinkSecurity { get; set; } = true;
    public bool FixedGroupLinkTime { get; set; }
    /// <summary>
    /// A blank FixedGroupName, the default, turns the fixed-group policy off, and DiyPagePolicy
    /// then ignores FixedGroupType and both link flags.
    /// </summary>
    public bool HasFixedGroupPolicy => !string.IsNullOrWhiteSpace(FixedGroupName);
    public bool AllowDefaultSecurityFallback { get; set; } = true;
    public bool EnableDoubleClickNavigateToContract { get; set; } = true;
    public bool RestoreSecurityAfterLeavingOptionTab { get; set; }
    public Func<DiyLayoutNode, bool>? ValidateLoadedLayout { get; set; }
    public Action<DiyLayoutNode>? PrepareLoadedLayout { get; set; }
    public Func<string, DiyLayoutNode, Control?>? ResolveWidgetControl { get; set; }
    public Func<DiyPanelTabEntry, bool>? ShouldPersistWidgetConfig { get; set; }
    public Func<DiyPanelTabEntry, bool>? UseRuntimeTitleForTab { get; set; }
    public Func<DiyPanelTabEntry, string?>? ResolveTabDisplayProps { get; set; }
    public Func<DiyPanelTabEntry, string?>? ValidateWorkbenchComponent { get; set; }
    public Func<Control, DiyPanelTabEntry, bool>? TryUpdatePanelTabContent { get; set; }
    public Func<string, bool>? CanAddWidget { get; set; }
    public Action<string>? UserPanelTabActivated { get; set; }
    public Func<SecuritySelectionRequest, bool>? TryHandleSecuritySelection { get; set; }
    public Action<DiyLayoutNode, Border>? ConfigurePanelHeader { get; set; }
    public Func<DiyLayoutNode, Control?>? CreateEmptyPageContent { get; set; }
    public Func<string, Control>? CreateUnavailableTabContent { get; set; }
    public Action<DiyPageTabMenuContext>? BuildPageTabMenu { get; set; }
    public Action<DiyPage, DiyLayoutNode, FxContextMenu>? DecorateFixedTabMenu { get; set; }
    public bool OpenPageTabMenuOnPointerEnter { get; set; } = true;
    public TimeSpan PageTabMenuHoverOpenDelay { get; set; }
    public bool InlinePageTabRename { get; set; }
    public bool ReorderPageTabOnDrop { get; set; }
    public bool CreateBlankPageOnAdd { get; set; } = true;
    public bool ContentSizedPageTabs { get; set; }
    public double PanelContainerCornerRadius { get; set; } = 6d;
    public string PanelContainerBorderBrushKey { get; set; } = "Brush.Transparent";
    /// <summary>Gap between panels; 4 is the layout surface's default splitter thickness.</summary>
    public double PanelLayoutGap { get; set; } = 4d;
    public Action<Border>? UpdatePanelAppearance { get; set; }
    public Func<DiyLayoutNode, double, double?>? ResolveRootLeadingPaneWidth { get; set; }
    public Action<DiyLayoutNode, double>? RootLeadingPaneWidthChanged { get; set; }

    /// <summary>
    /// A shallow copy, so a page can fill in its own callbacks without changing options shared by other pages.
    /// </summary>
    public DiyPageOptions Copy() => (DiyPageOptions)MemberwiseClone();

    /// <summary>
    /// Sets the same values the property initializers already give, so only StorageKey differs from
    /// a plain new instance.
    /// </summary>
    public static DiyPageOptions CreateCustomPage(string storageKey = "default") => new()
    {
        StorageKey = storageKey,
        IsCustomPage = true,
        ShowGroupButton = true,
        ShowSecuritySearchButton = true,
        AllowGroupSwitching = true
    };

    /// <summary>
    /// Turns off group switching, the group button and security search, and fixes every container
    /// to group "1", linked on security but not on time.
    /// </summary>
    public static DiyPageOptions CreateContractPage(string storageKey = DefaultContractStorageKey) => new()
    {
        StorageKey = storageKey,
        IsCustomPage = false,
        ShowGroupButton = false,
        ShowSecuritySearchButton = false,
        AllowGroupSwitching = false,
        FixedGroupName = ContractGroupName,
        FixedGroupType = WidgetGroupType.Group,
        FixedGroupLinkSecurity = true,
        FixedGroupLinkTime = false
    };
}

/// <summary>
/// Holds no state; Apply does nothing unless the options carry a fixed group.
/// </summary>
public sealed class DiyPagePolicy
{
    public void Apply(DiyLayoutNode node, DiyPageOptions options)
    {
        if (options.HasFixedGroupPolicy)
        {
            ApplyFixedGroup(node, options);
        }
    }

    /// <summary>
    /// Walks the whole split tree depth-first; only container nodes get group settings, but children
    /// are visited on every node so nested containers are reached.
    /// </summary>
    private static void ApplyFixedGroup(DiyLayoutNode node, DiyPageOptions options)
    {
        if (node.Type == DiyLayoutNode.NodeType.Container)
        {
            // Overwrites the group name, type and both link flags on the container's tabs,
            // replacing any settings a loaded layout carried.
            node.ApplyGroupSettingsToAllTabs(options.FixedGroupName, options.FixedGroupType, options.FixedGroupLinkSecurity, options.FixedGroupLinkTime);
        }

        // Example: for a split whose first child is a container and whose second is a split of two
        // containers, three containers are updated, in the order first, second's first, second's
        // second.
        if (node.FirstChild is not null)
        {
            ApplyFixedGroup(node.FirstChild, options);
        }

        if (node.SecondChild is not null)
        {
            ApplyFixedGroup(node.SecondChild, options);
        }
    }
}
