/*
 * Builds item configs, content views, context menu items and data templates for item lists. Create
 * returns a template that builds a new FxItemContentView for each item in owner-managed typography
 * mode. It binds the view's selection to the IsSelected property of the nearest ancestor
 * container, so that container drives both the look and the state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

namespace GalvaRia.UI;

internal static class FxItemTemplateFactory
{
    public static FxItemConfig ResolveConfig(FxItemVariant itemVariant, FxItemConfig? config)
    {
        // A null config becomes an empty one before ResolveWith is applied with the variant's
        // defaults.
        var resolved = config ?? new FxItemConfig();
        return resolved.ResolveWith(FxItemConfig.DefaultFor(itemVariant));
    }

    public static FxItemContentView CreateContentView(
        string baseComponentKey,
        FxItemConfig config,
        string text = "",
        bool ownerManagesTypography = false,
        Control? customContent = null)
    {
        // The initializer runs after the constructor, so each property assignment fires the view's
        // class handlers; setting OwnerManagesTypography to true triggers a second ApplyAll.
        return new FxItemContentView(baseComponentKey, config)
        {
            Text = text,
            OwnerManagesTypography = ownerManagesTypography,
            CustomContent = customContent
        };
    }

    public static FxContextMenuItem CreateContextMenuItem(
        FxContextMenuVariant menuVariant,
        FxItemVariant itemVariant = FxItemVariant.Default,
        FxItemConfig? config = null,
        string text = "",
        bool isSelected = false)
    {
        // Passes the raw config and the variant straight to the menu item instead of going through
        // ResolveConfig.
        var item = new FxContextMenuItem(menuVariant, config ?? new FxItemConfig(), itemVariant)
        {
            Text = text,
            IsSelected = isSelected
        };

        return item;
    }

    public static IDataTemplate Create(
        FxItemConfig config,
        string baseComponentKey,
        string displayMemberPath = "",
        Type? containerType = null)
    {
        // Defaults to ListBoxItem; the type only matters for the ancestor lookup of the IsSelected
        // binding.
        var resolvedContainerType = containerType ?? typeof(ListBoxItem);

        return new FuncDataTemplate<object>((item, _) =>
        {
            // Display text is read once when the template builds the view; it is not bound to the
            // item.
            var content = CreateContentView(
                baseComponentKey,
                config,
                ResolveDisplayText(item, displayMemberPath),
                ownerManagesTypography: true);

            // 将 IsSelected 绑定到 ListBoxItem.IsSelected
            content.Bind(FxItemContentView.IsItemSelectedProperty,
                new Binding("IsSelected")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = resolvedContainerType
                    }
                });

            return content;
        });
    }

    private static string ResolveDisplayText(object? item, string displayMemberPath)
    {
        if (item is null)
            return string.Empty;

        if (string.IsNullOrWhiteSpace(displayMemberPath))
            return item.ToString() ?? string.Empty;

        var property = item.GetType().GetProperty(
            displayMemberPath,
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

        // Example: with path Name, an item whose Name is null, or that has no public instance Name
        // property, falls back to item.ToString().
        return property?.GetValue(item)?.ToString() ?? item.ToString() ?? string.Empty;
    }
}
