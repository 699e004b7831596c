/*
 * Holds optional per-item overrides, mostly resource-key strings, and merges them with variant
 * defaults. DefaultFor builds a sparse config for a variant, and ResolveWith merges field by
 * field: the instance's own value wins, else the default's. Background keys are later read by
 * FxItemState.BindBackgrounds, which substitutes its caller's fallback key for any that are still
 * null.
 */
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// Per-instance overrides for a <see cref="FxBaseItem"/>. All values are
/// optional; null falls back to the supplied defaults. Variant-specific
/// defaults come from <see cref="DefaultFor"/>.
/// </summary>
public record FxItemConfig
{
    /// <summary>
    /// Of the DefaultFor variants, only WithLeadingIcon supplies this, so every other variant
    /// leaves it null unless the instance sets it.
    /// </summary>
    public string? LeadingIconKey { get; init; }
    /// <summary>
    /// This is the one field ResolveWith never leaves null: if both this config and the defaults
    /// are null, it becomes None.
    /// </summary>
    public FxItemCheckPlacement? CheckPlacement { get; init; }

    /// <summary>
    /// For example, a Destructive item with this unset resolves to "Brush.StatusError100", while an
    /// explicit key here overrides that.
    /// </summary>
    public string? ForegroundKey { get; init; }
    /// <summary>
    /// DefaultFor sets none of the background keys, so each one stays null after resolution unless
    /// set here. BindBackgrounds then uses its own fallback for it.
    /// </summary>
    public string? BackgroundKey { get; init; }
    public string? HoverBackgroundKey { get; init; }
    public string? PressedBackgroundKey { get; init; }
    public string? SelectedBackgroundKey { get; init; }
    public string? SelectedHoverBackgroundKey { get; init; }
    public string? SelectedForegroundKey { get; init; }
    public string? ActiveIconForegroundKey { get; init; }
    public IconSizePattern? IconSizePattern { get; init; }

    /// <summary>
    /// DefaultFor sets no sizing or shape key, so these come only from the instance and may stay
    /// null after ResolveWith.
    /// </summary>
    public string? FontSizeKey { get; init; }
    public string? FontWeightKey { get; init; }
    public string? PaddingXKey { get; init; }
    public string? PaddingYKey { get; init; }
    public string? CornerRadiusKey { get; init; }
    public string? HeightKey { get; init; }

    /// <summary>Apply <paramref name="defaults"/> (typically from <see cref="DefaultFor"/>) to fill null fields.</summary>
    public FxItemConfig ResolveWith(FxItemConfig defaults) => new()
    {
        LeadingIconKey = LeadingIconKey ?? defaults.LeadingIconKey,
        CheckPlacement = CheckPlacement ?? defaults.CheckPlacement ?? FxItemCheckPlacement.None,
        ForegroundKey = ForegroundKey ?? defaults.ForegroundKey,
        BackgroundKey = BackgroundKey ?? defaults.BackgroundKey,
        HoverBackgroundKey = HoverBackgroundKey ?? defaults.HoverBackgroundKey,
        PressedBackgroundKey = PressedBackgroundKey ?? defaults.PressedBackgroundKey,
        SelectedBackgroundKey = SelectedBackgroundKey ?? defaults.SelectedBackgroundKey,
        SelectedHoverBackgroundKey = SelectedHoverBackgroundKey ?? defaults.SelectedHoverBackgroundKey,
        SelectedForegroundKey = SelectedForegroundKey ?? defaults.SelectedForegroundKey,
        ActiveIconForegroundKey = ActiveIconForegroundKey ?? defaults.ActiveIconForegroundKey,
        IconSizePattern = IconSizePattern ?? defaults.IconSizePattern,
        FontSizeKey = FontSizeKey ?? defaults.FontSizeKey,
        FontWeightKey = FontWeightKey ?? defaults.FontWeightKey,
        PaddingXKey = PaddingXKey ?? defaults.PaddingXKey,
        PaddingYKey = PaddingYKey ?? defaults.PaddingYKey,
        CornerRadiusKey = CornerRadiusKey ?? defaults.CornerRadiusKey,
        HeightKey = HeightKey ?? defaults.HeightKey,
    };

    /// <summary>Pick a sensible per-variant starting point.</summary>
    public static FxItemConfig DefaultFor(FxItemVariant variant) => variant switch
    {
        FxItemVariant.WithLeadingIcon => new FxItemConfig { LeadingIconKey = FigmaIconKeys.CommonSearch24 },
        FxItemVariant.TrailingCheck => new FxItemConfig { CheckPlacement = FxItemCheckPlacement.Trailing },
        FxItemVariant.LeadingCheck => new FxItemConfig { CheckPlacement = FxItemCheckPlacement.Leading },
        FxItemVariant.Destructive => new FxItemConfig { ForegroundKey = "Brush.StatusError100" },
        _ => new FxItemConfig()
    };
}
