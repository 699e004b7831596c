/*
 * Sets up DIY pages either as freely arranged custom pages or as contract layouts locked to one
 * widget group, and enforces that lock across the layout tree. DiyPageOptions.CreateCustomPage and
 * CreateContractPage build the two presets. DiyPagePolicy.Apply checks HasFixedGroupPolicy and,
 * when it is true, walks the layout tree, calling ApplyGroupSettingsToAllTabs on each leaf with
 * the fixed group name, type and link flags. DiyWidgetCatalog turns widget keys or stored titles
 * into display names. The dock enums and records describe what is being dragged and where a drag
 * ended.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using GalvaRia.Interface;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Business;
using GalvaRia.Business.AI;
using GalvaRia.Business.Model.Kind;
using GalvaRia.UI;
using GalvaRia.UI.Composite;
using GalvaRia.Util;

namespace GalvaRia.Product.DiyPage;

/// <summary>
/// DIY page options.
/// </summary>
/// <remarks>
/// <para>The same control type is used by client layout tabs and contract-detail layouts; behavior differences are determined by <see cref="DiyPageOptions"/>.</para>
/// </remarks>
public sealed class DiyPageOptions
{
    internal const string DefaultContractStorageKey = "futures_contract";

    private const string ContractGroupName = "1";

    public string StorageKey { get; set; } = "default";
    public bool IsCustomPage { get; set; } = true;
    public bool ShowGroupButton { get; set; } = true;
    public bool ShowSecuritySearchButton { get; set; } = true;
    public Func<DiyLayoutNode, bool>? ShouldShowSecuritySearchButton { get; set; }
    public Func<DiyLayoutNode, bool>? ShouldPresentPanelAsFullPage { get; set; }
    public bool AllowGroupSwitching { get; set; } = true;
    public string FixedGroupName { get; set; } = string.Empty;
    public WidgetGroupType FixedGroupType { get; set; }
    public bool FixedGroupLinkSecurity { get; set; } = true;
    public bool FixedGroupLinkTime { get; set; }
    /// <summary>
    /// This is true only when FixedGroupName has a non-whitespace character. Custom pages keep the
    /// empty default, so Apply does nothing for them, while the contract preset sets it.
    /// </summary>
    public bool HasFixedGroupPolicy => !string.IsNullOrWhiteSpace(FixedGroupName);
    public Func<DiyLayoutNode, bool>? ValidateLoadedLayout { get; set; }
    public Func<string, DiyLayoutNode, Control?>? ResolveWidgetControl { get; set; }
    public Func<DiyPanelTabEntry, bool>? ShouldPersistWidgetConfig { get; set; }

    public static DiyPageOptions CreateCustomPage(string storageKey = "default") => new()
    {
        StorageKey = storageKey,
        IsCustomPage = true,
        ShowGroupButton = true,
        ShowSecuritySearchButton = true,
        AllowGroupSwitching = true
    };

    /// <summary>
    /// Hides the group and security search buttons and blocks group switching. It also fixes the
    /// group to "1" of type Security, with security linking on and time linking off, so Apply
    /// forces that group onto every leaf.
    /// </summary>
    public static DiyPageOptions CreateContractPage(string storageKey = DefaultContractStorageKey) => new()
    {
        StorageKey = storageKey,
        IsCustomPage = false,
        ShowGroupButton = false,
        ShowSecuritySearchButton = false,
        AllowGroupSwitching = false,
        FixedGroupName = ContractGroupName,
        FixedGroupType = WidgetGroupType.Security,
        FixedGroupLinkSecurity = true,
        FixedGroupLinkTime = false
    };
}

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
    /// Recurses depth-first through FirstChild and then SecondChild. Split nodes only pass the call
    /// on to their children, so leaves at any depth get the settings. The recursion depth equals
    /// the tree depth.
    /// </summary>
    private static void ApplyFixedGroup(DiyLayoutNode node, DiyPageOptions options)
    {
        if (node.Type == DiyLayoutNodeType.Leaf)
        {
            node.ApplyGroupSettingsToAllTabs(options.FixedGroupName, options.FixedGroupType, options.FixedGroupLinkSecurity, options.FixedGroupLinkTime);
        }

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

public partial class DiyPage : UserControl, IDiyPage, IPanelGroupSecuritySelectionHost
{
    private sealed partial record PanelHeightAdjustmentBinding;
}

internal static class DiyWidgetCatalog
{
    public static string GetDisplayName(string widgetKey) => WidgetCapabilityCatalog.GetDisplayName(widgetKey);

    /// <summary>
    /// Tries widgetKey first, then looks up storedTitle as if it were a key, and otherwise returns
    /// the raw stored title. For example, a storedTitle of "x" with no catalog match returns "x".
    /// The fallback applies only to a null title, so an empty title comes back empty.
    /// </summary>
    public static string ResolveDisplayTitle(string? storedTitle, string? widgetKey = null)
    {
        if (!string.IsNullOrEmpty(widgetKey))
        {
            var metadata = WidgetCapabilityCatalog.Find(widgetKey);
            if (metadata is not null)
            {
                return metadata.DisplayName;
            }
        }

        if (!string.IsNullOrEmpty(storedTitle))
        {
            var metadata = WidgetCapabilityCatalog.Find(storedTitle!);
            if (metadata is not null)
            {
                return metadata.DisplayName;
            }
        }

        return storedTitle ?? "面板";
    }
}

internal enum DiyDockDragPayloadKind
{
    Panel,
    Tab
}

internal enum DiyDockTarget
{
    Edge,
    Panel
}

internal enum DiyDockPanelArea
{
    Center,
    DockLeft,
    DockRight,
    DockTop,
    DockBottom,
    MoveTab,
    MoveTabLeft,
    MoveTabRight
}

internal enum DiyDockDropHighlightKind
{
    None,
    PanelArea,
    TabMove,
    Splitter
}

/// <summary>
/// TabIndex is meaningful only for the Tab kind.
/// </summary>
internal sealed record DiyDockDragPayload(DiyDockDragPayloadKind Kind, DiyLayoutNode SourceNode, int TabIndex)
{
    /// <summary>
    /// A panel payload moves the whole panel, so TabIndex is set to -1.
    /// </summary>
    public static DiyDockDragPayload Panel(DiyLayoutNode sourceNode) => new(DiyDockDragPayloadKind.Panel, sourceNode, -1);

    public static DiyDockDragPayload Tab(DiyLayoutNode sourceNode, int tabIndex) => new(DiyDockDragPayloadKind.Tab, sourceNode, tabIndex);
}

/// <summary>
/// Both targets are nullable, so a result may carry neither target. TearOff is a separate flag
/// alongside them.
/// </summary>
internal sealed record DiyDockedDragEndResult(DiyPageSplitterEntry? SplitterTarget, DiyDockPanelTarget? PanelTarget, bool TearOff);
