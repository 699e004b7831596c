/*
 * Hosts a settings shell built by SystemSettingsContentFactory and, while the page is in the
 * visual tree, publishes its layout-reset callback through the static SystemSettingsContext slot.
 * Attaching stores the callback. Detaching clears the slot only if it still holds this page's
 * delegate. This lets several pages come and go without one wiping another's callback.
 */
using Avalonia.Controls;
using GalvaRia.CompositeControl.Settings;
using GalvaRia.CompositeControl.Settings.Shell;
using System;

namespace GalvaRia.Product.Settings;

public sealed class AiSystemSettingsPage : UserControl
{
    private readonly SettingsShellContent _settingsContent;
    private readonly Action _resetContractPageLayout;

    public AiSystemSettingsPage(Action resetContractPageLayout, string? initialContentTabKey = null)
    {
        // The callback is required: a null value fails at construction rather than later, when the
        // settings ask for a layout reset.
        _resetContractPageLayout = resetContractPageLayout ?? throw new ArgumentNullException(nameof(resetContractPageLayout));
        _settingsContent = SystemSettingsContentFactory.Create(
            AiSystemSettingsVisibility.CreateOptions(initialContentTabKey));
        _settingsContent.SetShellBackgroundKey("Brush.SurfaceTertiary");
        Content = _settingsContent;

        // The callback is published on attach and not in the constructor, so the shared slot holds
        // it only while this page is actually shown.
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    public bool TrySelectContentTab(string? tabKey)
    {
        return _settingsContent.SelectContentTab(tabKey);
    }

    private void OnAttachedToVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs? e)
    {
        SystemSettingsContext.ContractPageLayoutResetRequested = _resetContractPageLayout;
    }

    private void OnDetachedFromVisualTree(object? sender, Avalonia.VisualTreeAttachmentEventArgs? e)
    {
        // Reference comparison on the delegate: if another page attached after this one and
        // replaced the slot, its callback is left in place.
        if (ReferenceEquals(SystemSettingsContext.ContractPageLayoutResetRequested, _resetContractPageLayout))
        {
            SystemSettingsContext.ContractPageLayoutResetRequested = null;
        }
    }
}

public static class AiSystemSettingsVisibility
{
    /// <summary>
    /// The initial tab key is passed through unchanged, including null, together with a fixed
    /// sidebar title.
    /// </summary>
    public static SystemSettingsContentOptions CreateOptions(string? initialContentTabKey)
    {
        return new SystemSettingsContentOptions
        {
            InitialContentTabKey = initialContentTabKey,
            SidebarTitle = "设置"
        };
    }
}
