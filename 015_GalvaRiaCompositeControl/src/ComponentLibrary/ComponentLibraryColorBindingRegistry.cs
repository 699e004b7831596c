/*
 * Builds two lookup tables once per process, both ignoring case in token names. The main table
 * maps a catalog color token name to one or more ColorOverrideBinding pairs, each joining an
 * override color key with a Brush resource key. The second table maps a base tone token to its
 * per-opacity derived bindings. Both tables come from static field initializers, and the derived
 * table must exist first because CreateBindings copies every derived binding into the main table.
 * The main table is filled in four passes: literal entries, derived opacity tokens, filtered chart
 * tokens and FxComponent theme tokens. Each later pass replaces the whole array of any earlier
 * entry with the same name, and null or empty lookups return shared empty arrays instead of
 * throwing.
 */
namespace GalvaRia.CompositeControl.ComponentLibrary;

using System;
using System.Collections.Generic;
using GalvaRia.UI;

/// <summary>
/// 카탈로그 color 토큰을 ComponentLibrary override 색 키와 Brush 키에 연결하는 레지스트리.
/// </summary>
/// <remarks>
/// 기준 토큰 매핑, 불투명도별 파생색 매핑, <c>ChartColorTokenRegistry</c> 의 차트 토큰,
/// <c>FxComponentThemeTokens</c> 의 색 토큰 순서로 등록되며, 뒤에 등록된 항목이 같은 이름의 앞 항목을 대체합니다.
/// 토큰 이름은 대소문자를 구분하지 않습니다.
/// </remarks>
internal static class ComponentLibraryColorBindingRegistry
{
    /// <summary>
    /// This field must stay declared above Bindings. Static field initializers run in textual
    /// order, and CreateBindings enumerates this dictionary's values. If the order were swapped,
    /// the dictionary would still be null there, the type initializer would fail with a
    /// NullReferenceException, and every later use of the class would throw
    /// TypeInitializationException.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DerivedColorOverrideBinding[]> DerivedBindingsByBaseToken = CreateDerivedBindingsByBaseToken();

    /// <summary>
    /// Built once, on first use of the class, and holds the merged result of all four registration
    /// passes. Its runtime type is the Dictionary created in CreateBindings, and RegisteredTokens
    /// relies on that when it casts Keys to IReadOnlyCollection&lt;string&gt;.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ColorOverrideBinding[]> Bindings = CreateBindings();

    /// <summary>
    /// A shared zero-length result for misses, so failed lookups never allocate. It is declared
    /// after Bindings, so it is still null while CreateBindings runs, and CreateBindings must not
    /// return or store it.
    /// </summary>
    private static readonly ColorOverrideBinding[] Empty = System.Array.Empty<ColorOverrideBinding>();

    /// <summary>
    /// Plays the same role as Empty for derived lookups. It is declared after
    /// DerivedBindingsByBaseToken, so it is still null while CreateDerivedBindingsByBaseToken runs.
    /// </summary>
    private static readonly DerivedColorOverrideBinding[] EmptyDerived = System.Array.Empty<DerivedColorOverrideBinding>();

    /// <summary>
    /// 주어진 토큰에 연결된 매핑을 반환합니다.
    /// </summary>
    /// <param name="tokenName">조회할 토큰 이름.</param>
    /// <returns>매핑이 존재하면 한 건 이상, 없으면 빈 배열.</returns>
    public static ColorOverrideBinding[] GetBindings(string? tokenName)
    {
        // Guards the dictionary call. A null key would make TryGetValue throw
        // ArgumentNullException, and an empty name can never match a registered token, so both
        // cases return early.
        if (string.IsNullOrEmpty(tokenName))
        {
            // The same Empty instance is returned on every miss, so callers can compare lengths
            // but should not expect a fresh array.
            return Empty;
        }

        // The comparer is OrdinalIgnoreCase, so "COLOR.Primary" finds the "color.primary" entry.
        // On a hit, the stored array itself is returned rather than a copy, so every caller sees
        // the same instance. For "color.primary" that array holds two bindings: the generated
        // override key with Brush.BrandPrimary, and Color.BrandPrimary with PrimaryBrush.
        return Bindings.TryGetValue(tokenName, out var bindings) ? bindings : Empty;
    }

    /// <summary>
    /// 주어진 토큰이 매핑 대상인지 확인합니다.
    /// </summary>
    /// <param name="tokenName">확인할 토큰 이름.</param>
    /// <returns>매핑이 있으면 <see langword="true"/>, 아니면 <see langword="false"/>.</returns>
    public static bool HasBindings(string? tokenName)
    {
        // Every array stored in Bindings has at least one element. So true here means GetBindings
        // returns a non-empty array for the same name, and false means it returns Empty. The
        // short-circuit keeps null away from ContainsKey.
        return !string.IsNullOrEmpty(tokenName) && Bindings.ContainsKey(tokenName);
    }

    /// <summary>
    /// 매핑에 등록된 모든 토큰 이름 컬렉션.
    /// </summary>
    /// <remarks>
    /// 기준값 토큰, 파생색 토큰, 차트 토큰, FxComponent 색 토큰을 포함합니다.
    /// </remarks>
    public static IReadOnlyCollection<string> RegisteredTokens => (IReadOnlyCollection<string>)Bindings.Keys;

    /// <summary>
    /// 주어진 기준값 토큰을 소비하는 불투명도별 파생색 override 매핑을 반환합니다.
    /// </summary>
    /// <param name="baseTokenName">기준값 토큰 이름.</param>
    /// <returns>기준값 토큰의 파생색 매핑 목록, 없으면 빈 배열.</returns>
    public static DerivedColorOverrideBinding[] GetDerivedBindings(string? baseTokenName)
    {
        // Uses the same null and empty guard as GetBindings, returning the shared EmptyDerived
        // array instead of reaching the dictionary.
        if (string.IsNullOrEmpty(baseTokenName))
        {
            return EmptyDerived;
        }

        // Only the sixteen base tokens registered in CreateDerivedBindingsByBaseToken have
        // entries: fourteen hue tokens plus color.black and color.white. Any other name returns
        // EmptyDerived, including a derived token name itself. The lookup ignores case.
        return DerivedBindingsByBaseToken.TryGetValue(baseTokenName, out var bindings) ? bindings : EmptyDerived;
    }

    /// <summary>
    /// Assembles the main table through a fixed sequence of passes, each assigning through the
    /// indexer. A later pass therefore silently replaces the entire array of an earlier entry with
    /// the same case-insensitive name. An entry that started with two bindings would be left with
    /// only the one the later pass supplies. The collection initializer also uses the indexer, so a
    /// repeated literal key keeps its last value instead of throwing.
    /// </summary>
    private static IReadOnlyDictionary<string, ColorOverrideBinding[]> CreateBindings()
    {
        // Literal entries have the lowest precedence and mostly pair a generated key with one
        // Brush key. Several tokens carry a second binding with a fixed color and brush key, so
        // one token drives two resources: color.primary, text primary and secondary, surface
        // primary and secondary, border.12 and the three shadow tokens. color.price.up and
        // color.price.down use spelled-out color keys, while the .100 variants reach the same
        // brushes through generated keys. Gray runs in reverse: gray n maps to Brush.Neutral(13 −
        // n), so gray12 gives Neutral1 and gray0 gives Neutral13.
        Dictionary<string, ColorOverrideBinding[]> bindings = new(StringComparer.OrdinalIgnoreCase)
        {
            ["color.primary"] =
            [
                new(CreateComponentOverrideColorKey("color.primary"), "Brush.BrandPrimary"),
                new("Color.BrandPrimary", "PrimaryBrush")],
            ["color.green"] =
            [
                new(CreateComponentOverrideColorKey("color.green"), "Brush.Green1")],
            ["color.red"] =
            [
                new(CreateComponentOverrideColorKey("color.red"), "Brush.Red1")],
            ["color.purple"] =
            [
                new(CreateComponentOverrideColorKey("color.purple"), "Brush.Purple1")],
            ["color.yellow"] =
            [
                new(CreateComponentOverrideColorKey("color.yellow"), "Brush.Yellow1")],
            ["color.indigo"] =
            [
                new(CreateComponentOverrideColorKey("color.indigo"), "Brush.DarkBlue1")],
            ["color.cyan"] =
            [
                new(CreateComponentOverrideColorKey("color.cyan"), "Brush.Cyan1")],
            ["color.orange"] =
            [
                new(CreateComponentOverrideColorKey("color.orange"), "Brush.Orange1")],
            ["color.pink"] =
            [
                new(CreateComponentOverrideColorKey("color.pink"), "Brush.Pink1")],
            ["color.emerald"] =
            [
                new(CreateComponentOverrideColorKey("color.emerald"), "Brush.Emerald1")],
            ["color.crimson"] =
            [
                new(CreateComponentOverrideColorKey("color.crimson"), "Brush.Crimson1")],
            ["color.prasinous"] =
            [
                new(CreateComponentOverrideColorKey("color.prasinous"), "Brush.Prasinous1")],
            ["color.cobalt"] =
            [
                new(CreateComponentOverrideColorKey("color.cobalt"), "Brush.Cobalt1")],
            ["color.blue"] =
            [
                new(CreateComponentOverrideColorKey("color.blue"), "Brush.BrandBlue1")],
            ["color.black"] =
            [
                new(CreateComponentOverrideColorKey("color.black"), "Brush.Black1")],
            ["color.white"] =
            [
                new(CreateComponentOverrideColorKey("color.white"), "Brush.White1")],
            ["color.icon.primary"] =
            [
                new(CreateComponentOverrideColorKey("color.icon.primary"), "Brush.IconPrimary")],
            ["color.icon.secondary"] =
            [
                new(CreateComponentOverrideColorKey("color.icon.secondary"), "Brush.IconSecondary")],
            ["color.icon.disable"] =
            [
                new(CreateComponentOverrideColorKey("color.icon.disable"), "Brush.IconDisable")],
            ["color.icon.active"] =
            [
                new(CreateComponentOverrideColorKey("color.icon.active"), "Brush.IconActive")],
            ["color.icon.oncolor"] =
            [
                new(CreateComponentOverrideColorKey("color.icon.oncolor"), "Brush.IconOnColor")],
            ["color.mask.primary"] =
            [
                new(CreateComponentOverrideColorKey("color.mask.primary"), "Brush.MaskNeutralPrimary")],
            ["color.mask.active"] =
            [
                new(CreateComponentOverrideColorKey("color.mask.active"), "Brush.MaskActive")],
            ["color.mask.disable"] =
            [
                new(CreateComponentOverrideColorKey("color.mask.disable"), "Brush.MaskDisable")],
            ["color.text.brand"] =
            [
                new(CreateComponentOverrideColorKey("color.text.brand"), "Brush.TextBrand")],
            ["color.text.primary"] =
            [
                new(CreateComponentOverrideColorKey("color.text.primary"), "Brush.TextPrimary"),
                new("Color.TextPrimary", "TextPrimaryBrush")],
            ["color.text.secondary"] =
            [
                new(CreateComponentOverrideColorKey("color.text.secondary"), "Brush.TextSecondary"),
                new("Color.TextSecondary", "TextSecondaryBrush")],
            ["color.text.tertiary"] =
            [
                new(CreateComponentOverrideColorKey("color.text.tertiary"), "Brush.TextTertiary")],
            ["color.text.disable"] =
            [
                new(CreateComponentOverrideColorKey("color.text.disable"), "Brush.TextDisable")],
            ["color.text.hover"] =
            [
                new(CreateComponentOverrideColorKey("color.text.hover"), "Brush.TextHover")],
            ["color.text.active"] =
            [
                new(CreateComponentOverrideColorKey("color.text.active"), "Brush.TextActive")],
            ["color.text.inverse"] =
            [
                new(CreateComponentOverrideColorKey("color.text.inverse"), "Brush.TextInverse")],
            ["color.text.oncolor"] =
            [
                new(CreateComponentOverrideColorKey("color.text.oncolor"), "Brush.TextOnColor")],
            ["color.surface.brand"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.brand"), "Brush.SurfaceBrand")],
            ["color.surface.primary"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.primary"), "Brush.SurfacePrimary"),
                new("Color.SurfaceBase", "BackgroundBrush")],
            ["color.surface.secondary"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.secondary"), "Brush.SurfaceSecondary"),
                new("Color.SurfaceElevated", "SurfaceBrush")],
            ["color.surface.tertiary"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.tertiary"), "Brush.SurfaceTertiary")],
            ["color.surface.tertiary2"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.tertiary2"), "Brush.SurfaceTertiary2")],
            ["color.surface.quaternary"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.quaternary"), "Brush.SurfaceQuaternary")],
            ["color.surface.quaternary2"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.quaternary2"), "Brush.SurfaceQuaternary2")],
            ["color.surface.quinary"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.quinary"), "Brush.SurfaceQuinary")],
            ["color.surface.inverse"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.inverse"), "Brush.SurfaceInverse")],
            ["color.surface.hover"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.hover"), "Brush.SurfaceHover")],
            ["color.surface.active"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.active"), "Brush.SurfaceActive")],
            ["color.border.brand"] =
            [
                new(CreateComponentOverrideColorKey("color.border.brand"), "Brush.BorderBrand")],
            ["color.border.40"] =
            [
                new(CreateComponentOverrideColorKey("color.border.40"), "Brush.Border40")],
            ["color.border.12"] =
            [
                new(CreateComponentOverrideColorKey("color.border.12"), "Brush.Border12"),
                new("Color.BorderDefault", "BorderBrush")],
            ["color.border.04"] =
            [
                new(CreateComponentOverrideColorKey("color.border.04"), "Brush.Border04")],
            ["color.border.active"] =
            [
                new(CreateComponentOverrideColorKey("color.border.active"), "Brush.BorderActive")],
            ["color.divider.04"] =
            [
                new(CreateComponentOverrideColorKey("color.divider.04"), "Brush.Divider04")],
            ["color.divider.08"] =
            [
                new(CreateComponentOverrideColorKey("color.divider.08"), "Brush.Divider08")],
            ["color.divider.12"] =
            [
                new(CreateComponentOverrideColorKey("color.divider.12"), "Brush.Divider12")],

            // 버튼 컴포넌트 전용 토큰 6건.
            ["color.surface.button.brand"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.button.brand"), "Brush.SurfaceButtonBrand")],
            ["color.surface.button.brand.10"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.button.brand.10"), "Brush.SurfaceButtonBrand10")],
            ["color.surface.button.brand.disable"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.button.brand.disable"), "Brush.SurfaceButtonBrandDisable")],
            ["color.surface.button.brand.active"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.button.brand.active"), "Brush.SurfaceButtonBrandActive")],
            ["color.surface.button.base"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.button.base"), "Brush.SurfaceButtonBase")],
            ["color.surface.button.oncolor"] =
            [
                new(CreateComponentOverrideColorKey("color.surface.button.oncolor"), "Brush.SurfaceButtonOnColor")],

            // 가격 등락(상승/하락/보합) 토큰.
            ["color.price.up"] =
            [
                new("ComponentLibrary.Override.PriceUp.DataRise", "Brush.DataRise")],
            ["color.price.down"] =
            [
                new("ComponentLibrary.Override.PriceDown.DataFall", "Brush.DataFall")],
            ["color.price.up.100"] =
            [
                new(CreateComponentOverrideColorKey("color.price.up.100"), "Brush.DataRise")],
            ["color.price.up.40"] =
            [
                new(CreateComponentOverrideColorKey("color.price.up.40"), "Brush.DataRise40")],
            ["color.price.up.10"] =
            [
                new(CreateComponentOverrideColorKey("color.price.up.10"), "Brush.DataRise10")],
            ["color.price.down.100"] =
            [
                new(CreateComponentOverrideColorKey("color.price.down.100"), "Brush.DataFall")],
            ["color.price.down.40"] =
            [
                new(CreateComponentOverrideColorKey("color.price.down.40"), "Brush.DataFall40")],
            ["color.price.down.10"] =
            [
                new(CreateComponentOverrideColorKey("color.price.down.10"), "Brush.DataFall10")],
            ["color.price.even.100"] =
            [
                new(CreateComponentOverrideColorKey("color.price.even.100"), "Brush.DataUnchanged")],
            ["color.price.even.10"] =
            [
                new(CreateComponentOverrideColorKey("color.price.even.10"), "Brush.DataUnchanged10")],

            // 메뉴·상태·링크 토큰.
            ["color.menu.background"] =
            [
                new(CreateComponentOverrideColorKey("color.menu.background"), "Brush.Menu.Background")],
            ["color.status.error.100"] =
            [
                new(CreateComponentOverrideColorKey("color.status.error.100"), "Brush.StatusError100")],
            ["color.status.error.10"] =
            [
                new(CreateComponentOverrideColorKey("color.status.error.10"), "Brush.StatusError10")],
            ["color.status.info.100"] =
            [
                new(CreateComponentOverrideColorKey("color.status.info.100"), "Brush.StatusInfo100")],
            ["color.status.info.10"] =
            [
                new(CreateComponentOverrideColorKey("color.status.info.10"), "Brush.StatusInfo10")],
            ["color.status.success.100"] =
            [
                new(CreateComponentOverrideColorKey("color.status.success.100"), "Brush.StatusSuccess100")],
            ["color.status.success.10"] =
            [
                new(CreateComponentOverrideColorKey("color.status.success.10"), "Brush.StatusSuccess10")],
            ["color.status.warning.100"] =
            [
                new(CreateComponentOverrideColorKey("color.status.warning.100"), "Brush.StatusWarning100")],
            ["color.status.warning.10"] =
            [
                new(CreateComponentOverrideColorKey("color.status.warning.10"), "Brush.StatusWarning10")],
            ["color.link"] =
            [
                new(CreateComponentOverrideColorKey("color.link"), "Brush.Link")],

            // 시각화 토큰과 그림자 토큰. 차트 토큰은 아래에서 ChartColorTokenRegistry 로부터 등록됩니다.
            ["color.visualization.primary"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.primary"), "Brush.VisualizationPrimary")],
            ["color.visualization.01"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.01"), "Brush.Visualization01")],
            ["color.visualization.02"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.02"), "Brush.Visualization02")],
            ["color.visualization.03"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.03"), "Brush.Visualization03")],
            ["color.visualization.04"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.04"), "Brush.Visualization04")],
            ["color.visualization.05"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.05"), "Brush.Visualization05")],
            ["color.visualization.06"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.06"), "Brush.Visualization06")],
            ["color.visualization.07"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.07"), "Brush.Visualization07")],
            ["color.visualization.08"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.08"), "Brush.Visualization08")],
            ["color.visualization.09"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.09"), "Brush.Visualization09")],
            ["color.visualization.cross"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.cross"), "Brush.VisualizationCross")],
            ["color.visualization.tooltip"] =
            [
                new(CreateComponentOverrideColorKey("color.visualization.tooltip"), "Brush.VisualizationTooltip")],
            ["color.shadow.sm"] =
            [
                new(CreateComponentOverrideColorKey("color.shadow.sm"), "Brush.ShadowSm"),
                new("ShadowSmColor", "ShadowSmBrush")],
            ["color.shadow.md"] =
            [
                new(CreateComponentOverrideColorKey("color.shadow.md"), "Brush.ShadowMd"),
                new("ShadowMdColor", "ShadowMdBrush")],
            ["color.shadow.lg"] =
            [
                new(CreateComponentOverrideColorKey("color.shadow.lg"), "Brush.ShadowLg"),
                new("ShadowLgColor", "ShadowLgBrush")],

            // 회색 팔레트 13건(color.gray0 ~ color.gray12)을 Neutral Brush 키에 역순으로 매핑합니다.
            ["color.gray12"] =
            [
                new(CreateComponentOverrideColorKey("color.gray12"), "Brush.Neutral1")],
            ["color.gray11"] =
            [
                new(CreateComponentOverrideColorKey("color.gray11"), "Brush.Neutral2")],
            ["color.gray10"] =
            [
                new(CreateComponentOverrideColorKey("color.gray10"), "Brush.Neutral3")],
            ["color.gray9"] =
            [
                new(CreateComponentOverrideColorKey("color.gray9"), "Brush.Neutral4")],
            ["color.gray8"] =
            [
                new(CreateComponentOverrideColorKey("color.gray8"), "Brush.Neutral5")],
            ["color.gray7"] =
            [
                new(CreateComponentOverrideColorKey("color.gray7"), "Brush.Neutral6")],
            ["color.gray6"] =
            [
                new(CreateComponentOverrideColorKey("color.gray6"), "Brush.Neutral7")],
            ["color.gray5"] =
            [
                new(CreateComponentOverrideColorKey("color.gray5"), "Brush.Neutral8")],
            ["color.gray4"] =
            [
                new(CreateComponentOverrideColorKey("color.gray4"), "Brush.Neutral9")],
            ["color.gray3"] =
            [
                new(CreateComponentOverrideColorKey("color.gray3"), "Brush.Neutral10")],
            ["color.gray2"] =
            [
                new(CreateComponentOverrideColorKey("color.gray2"), "Brush.Neutral11")],
            ["color.gray1"] =
            [
                new(CreateComponentOverrideColorKey("color.gray1"), "Brush.Neutral12")],
            ["color.gray0"] =
            [
                new(CreateComponentOverrideColorKey("color.gray0"), "Brush.Neutral13")],
        };

        // Second pass. Every derived opacity token becomes its own top-level entry holding just
        // its Binding, so GetBindings can resolve a name such as color.red.<suffix> directly.
        // These names are built from a base token and a suffix from the derivation service's
        // definitions. They overwrite a literal entry only if that exact name was also written
        // literally above.
        foreach (DerivedColorOverrideBinding[] derivedBindings in DerivedBindingsByBaseToken.Values)
        {
            // Visits each base token's array in index order, which matches the order of the
            // opacity definitions it was built from.
            foreach (DerivedColorOverrideBinding derivedBinding in derivedBindings)
            {
                // Relies on DerivedBindingsByBaseToken already being initialized; see the note on
                // its declaration. A new one-element array is created per token, so these entries
                // do not share arrays with the derived table.
                bindings[derivedBinding.TokenName] =
                [
                    derivedBinding.Binding
                ];
            }
        }

        // Third pass. Copies chart tokens from ChartColorTokenRegistry.DisplayToActual,
        // deconstructing each entry into a token name and a brush key. Because this pass runs
        // after the derived pass, a chart entry replaces any earlier entry of the same name.
        foreach ((string tokenName, string brushKey) in ChartColorTokenRegistry.DisplayToActual)
        {
            // A pair is registered only if it passes both checks. The name must start with
            // "color.chart." ignoring case, and the brush key must start with "Brush." with exact
            // case. For example, a name starting "Color.Chart." with key "Brush.X" is kept. The
            // same name with key "brush.X" is skipped, as is any name outside the color.chart.
            // prefix.
            if (!tokenName.StartsWith("color.chart.", StringComparison.OrdinalIgnoreCase) ||
                !brushKey.StartsWith("Brush.", StringComparison.Ordinal))
            {
                // A skipped pair leaves any earlier entry for that name untouched; nothing is
                // removed.
                continue;
            }

            // The color key is derived from the token name exactly as written in DisplayToActual,
            // so its casing carries into the key. The brush key passes through unchanged.
            bindings[tokenName] =
            [
                new ColorOverrideBinding(CreateChartOverrideColorKey(tokenName), brushKey)
            ];
        }

        // Last pass, with the highest precedence. Each FxComponent theme color token overwrites
        // any earlier literal, derived or chart entry of the same name.
        foreach (FxComponentColorTokenDefinition token in FxComponentThemeTokens.ColorTokens)
        {
            // Unlike the other passes, this pass takes the color key from the definition's
            // ColorKey as is instead of generating it from the name. So these keys need not follow
            // the ComponentLibrary.Override. pattern.
            bindings[token.TokenName] =
            [
                new ColorOverrideBinding(token.ColorKey, token.BrushKey)
            ];
        }

        // Returned as the concrete Dictionary with its OrdinalIgnoreCase comparer. When a later
        // pass replaced a name that differed only in case, the stored key keeps the spelling from
        // its first insertion, and RegisteredTokens shows that spelling.
        return bindings;
    }

    /// <summary>
    /// Runs first during type initialization, before CreateBindings. Every value is built eagerly,
    /// so a brush-list length mismatch in any entry throws here and makes the whole class unusable.
    /// </summary>
    private static IReadOnlyDictionary<string, DerivedColorOverrideBinding[]> CreateDerivedBindingsByBaseToken()
    {
        // Keys are base tone tokens that also have literal entries in CreateBindings. Fourteen hue
        // tokens use CreateOpacityBindings, while color.black and color.white use
        // CreateNeutralOpacityBindings. Each list supplies ten brush keys, and position i is
        // paired with definition i, so reordering a list changes which brush each derived token
        // points to. Brush names need not match the token: color.indigo uses DarkBlue keys and
        // color.blue uses BrandBlue keys.
        return new Dictionary<string, DerivedColorOverrideBinding[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["color.primary"] =
                CreateOpacityBindings(
                    "color.primary",
                    [
                        "Brush.Primary1", "Brush.Primary2", "Brush.Primary3", "Brush.Primary4", "Brush.Primary5",
                        "Brush.Primary6", "Brush.Primary7", "Brush.Primary8", "Brush.Primary9", "Brush.Primary10"
                    ]),
            ["color.green"] =
                CreateOpacityBindings(
                    "color.green",
                    [
                        "Brush.Green1", "Brush.Green2", "Brush.Green3", "Brush.Green4", "Brush.Green5",
                        "Brush.Green6", "Brush.Green7", "Brush.Green8", "Brush.Green9", "Brush.Green10"
                    ]),
            ["color.red"] =
                CreateOpacityBindings(
                    "color.red",
                    [
                        "Brush.Red1", "Brush.Red2", "Brush.Red3", "Brush.Red4", "Brush.Red5",
                        "Brush.Red6", "Brush.Red7", "Brush.Red8", "Brush.Red9", "Brush.Red10"
                    ]),
            ["color.purple"] =
                CreateOpacityBindings(
                    "color.purple",
                    [
                        "Brush.Purple1", "Brush.Purple2", "Brush.Purple3", "Brush.Purple4", "Brush.Purple5",
                        "Brush.Purple6", "Brush.Purple7", "Brush.Purple8", "Brush.Purple9", "Brush.Purple10"
                    ]),
            ["color.yellow"] =
                CreateOpacityBindings(
                    "color.yellow",
                    [
                        "Brush.Yellow1", "Brush.Yellow2", "Brush.Yellow3", "Brush.Yellow4", "Brush.Yellow5",
                        "Brush.Yellow6", "Brush.Yellow7", "Brush.Yellow8", "Brush.Yellow9", "Brush.Yellow10"
                    ]),
            ["color.indigo"] =
                CreateOpacityBindings(
                    "color.indigo",
                    [
                        "Brush.DarkBlue1", "Brush.DarkBlue2", "Brush.DarkBlue3", "Brush.DarkBlue4", "Brush.DarkBlue5",
                        "Brush.DarkBlue6", "Brush.DarkBlue7", "Brush.DarkBlue8", "Brush.DarkBlue9", "Brush.DarkBlue10"
                    ]),
            ["color.cyan"] =
                CreateOpacityBindings(
                    "color.cyan",
                    [
                        "Brush.Cyan1", "Brush.Cyan2", "Brush.Cyan3", "Brush.Cyan4", "Brush.Cyan5",
                        "Brush.Cyan6", "Brush.Cyan7", "Brush.Cyan8", "Brush.Cyan9", "Brush.Cyan10"
                    ]),
            ["color.orange"] =
                CreateOpacityBindings(
                    "color.orange",
                    [
                        "Brush.Orange1", "Brush.Orange2", "Brush.Orange3", "Brush.Orange4", "Brush.Orange5",
                        "Brush.Orange6", "Brush.Orange7", "Brush.Orange8", "Brush.Orange9", "Brush.Orange10"
                    ]),
            ["color.pink"] =
                CreateOpacityBindings(
                    "color.pink",
                    [
                        "Brush.Pink1", "Brush.Pink2", "Brush.Pink3", "Brush.Pink4", "Brush.Pink5",
                        "Brush.Pink6", "Brush.Pink7", "Brush.Pink8", "Brush.Pink9", "Brush.Pink10"
                    ]),
            ["color.emerald"] =
                CreateOpacityBindings(
                    "color.emerald",
                    [
                        "Brush.Emerald1", "Brush.Emerald2", "Brush.Emerald3", "Brush.Emerald4", "Brush.Emerald5",
                        "Brush.Emerald6", "Brush.Emerald7", "Brush.Emerald8", "Brush.Emerald9", "Brush.Emerald10"
                    ]),
            ["color.crimson"] =
                CreateOpacityBindings(
                    "color.crimson",
                    [
                        "Brush.Crimson1", "Brush.Crimson2", "Brush.Crimson3", "Brush.Crimson4", "Brush.Crimson5",
                        "Brush.Crimson6", "Brush.Crimson7", "Brush.Crimson8", "Brush.Crimson9", "Brush.Crimson10"
                    ]),
            ["color.prasinous"] =
                CreateOpacityBindings(
                    "color.prasinous",
                    [
                        "Brush.Prasinous1", "Brush.Prasinous2", "Brush.Prasinous3", "Brush.Prasinous4", "Brush.Prasinous5",
                        "Brush.Prasinous6", "Brush.Prasinous7", "Brush.Prasinous8", "Brush.Prasinous9", "Brush.Prasinous10"
                    ]),
            ["color.cobalt"] =
                CreateOpacityBindings(
                    "color.cobalt",
                    [
                        "Brush.Cobalt1", "Brush.Cobalt2", "Brush.Cobalt3", "Brush.Cobalt4", "Brush.Cobalt5",
                        "Brush.Cobalt6", "Brush.Cobalt7", "Brush.Cobalt8", "Brush.Cobalt9", "Brush.Cobalt10"
                    ]),
            ["color.blue"] =
                CreateOpacityBindings(
                    "color.blue",
                    [
                        "Brush.BrandBlue1", "Brush.BrandBlue2", "Brush.BrandBlue3", "Brush.BrandBlue4", "Brush.BrandBlue5",
                        "Brush.BrandBlue6", "Brush.BrandBlue7", "Brush.BrandBlue8", "Brush.BrandBlue9", "Brush.BrandBlue10"
                    ]),
            ["color.black"] =
                CreateNeutralOpacityBindings(
                    "color.black",
                    [
                        "Brush.Black1", "Brush.Black2", "Brush.Black3", "Brush.Black4", "Brush.Black5",
                        "Brush.Black6", "Brush.Black7", "Brush.Black8", "Brush.Black9", "Brush.Black10"
                    ]),
            ["color.white"] =
                CreateNeutralOpacityBindings(
                    "color.white",
                    [
                        "Brush.White1", "Brush.White2", "Brush.White3", "Brush.White4", "Brush.White5",
                        "Brush.White6", "Brush.White7", "Brush.White8", "Brush.White9", "Brush.White10"
                    ]),
        };
    }

    /// <summary>
    /// Builds the derived bindings for one hue token from
    /// ComponentLibraryColorDerivationService.OpacityDefinitions. From each definition it takes the
    /// suffix and the opacity label, and it ignores the middle tuple element.
    /// </summary>
    private static DerivedColorOverrideBinding[] CreateOpacityBindings(string baseTokenName, string[] brushKeys)
    {
        // The brush list and the definition table are paired by index, so they must have the same
        // length; the lists passed in hold ten keys each. A mismatch throws
        // InvalidOperationException naming the base token. Because this runs inside a static field
        // initializer, callers see that as a TypeInitializationException on first use of the
        // registry.
        if (brushKeys.Length != ComponentLibraryColorDerivationService.OpacityDefinitions.Length)
        {
            throw new InvalidOperationException("Opacity binding count mismatch for " + baseTokenName + ".");
        }

        // The result length equals brushKeys.Length, which the check above has made equal to the
        // definition count, so every slot is filled by the loop.
        DerivedColorOverrideBinding[] bindings = new DerivedColorOverrideBinding[brushKeys.Length];
        for (int index = 0; index < brushKeys.Length; index++)
        {
            (string suffix, _, string opacityLabel) = ComponentLibraryColorDerivationService.OpacityDefinitions[index];
            // For example, base color.green with a definition suffix S gives color.green.S.
            // CreateComponentOverrideColorKey then turns that into
            // ComponentLibrary.Override.color_green_S.
            string tokenName = baseTokenName + "." + suffix;
            // Each binding carries four values in this order: the derived token name, the opacity
            // label, the generated override color key and the brush key at the same index.
            bindings[index] = new DerivedColorOverrideBinding(
                tokenName,
                opacityLabel,
                CreateComponentOverrideColorKey(tokenName),
                brushKeys[index]);
        }

        return bindings;
    }

    /// <summary>
    /// Uses the same construction as CreateOpacityBindings, but driven by
    /// NeutralOpacityDefinitions. Here it is called only for color.black and color.white.
    /// </summary>
    private static DerivedColorOverrideBinding[] CreateNeutralOpacityBindings(string baseTokenName, string[] brushKeys)
    {
        // Checked against the neutral table's length, not the hue table's, because the brush keys
        // are paired index by index with NeutralOpacityDefinitions.
        if (brushKeys.Length != ComponentLibraryColorDerivationService.NeutralOpacityDefinitions.Length)
        {
            throw new InvalidOperationException("Neutral opacity binding count mismatch for " + baseTokenName + ".");
        }

        DerivedColorOverrideBinding[] bindings = new DerivedColorOverrideBinding[brushKeys.Length];
        for (int index = 0; index < brushKeys.Length; index++)
        {
            (string suffix, _, string opacityLabel) = ComponentLibraryColorDerivationService.NeutralOpacityDefinitions[index];
            // Derived names follow the same base, dot, suffix scheme; for example, color.white
            // with suffix S gives color.white.S.
            string tokenName = baseTokenName + "." + suffix;
            // Fields are passed in the same order as in CreateOpacityBindings, so consumers of
            // DerivedColorOverrideBinding can treat hue and neutral entries alike.
            bindings[index] = new DerivedColorOverrideBinding(
                tokenName,
                opacityLabel,
                CreateComponentOverrideColorKey(tokenName),
                brushKeys[index]);
        }

        return bindings;
    }

    /// <summary>
    /// 카탈로그 토큰 이름으로부터 ComponentLibrary 내부 override 경로에 사용할 색홀더 키 이름을 생성합니다.
    /// </summary>
    /// <param name="tokenName">점 표기 토큰 이름.</param>
    /// <returns>점(.)을 언더스코어(_)로 치환한 키 이름에 <c>ComponentLibrary.Override.</c> 접두를 붙인 값.</returns>
    private static string CreateComponentOverrideColorKey(string tokenName)
    {
        // Replaces every dot with an underscore, compared ordinally, and keeps the casing;
        // color.text.primary becomes ComponentLibrary.Override.color_text_primary. Names that
        // differ only by a dot versus an underscore, such as color.a.b and color.a_b, produce the
        // same key.
        return "ComponentLibrary.Override." + tokenName.Replace(".", "_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Used only by the chart pass of CreateBindings. It produces the same
    /// ComponentLibrary.Override. form as CreateComponentOverrideColorKey.
    /// </summary>
    private static string CreateChartOverrideColorKey(string tokenName)
    {
        // A chart name such as color.chart.X yields ComponentLibrary.Override.color_chart_X, with
        // the casing of the input kept.
        return "ComponentLibrary.Override." + tokenName.Replace(".", "_", StringComparison.Ordinal);
    }
}
