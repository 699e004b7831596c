/*
 * Two immutable value records carry drawing data for text: a run holds its text, an optional
 * foreground colour, an optional background colour with alpha and a style, while a capsule palette
 * holds fill, border and text colours, each with its own alpha. Both only store what their
 * constructors receive, and nothing here checks channel ranges.
 */
namespace GalvaRia.Workspace.MiniAssist.Native;

public readonly record struct MenuBarTextRun
{
    /// <summary>
    /// Chains to the full constructor with HasBackground false and every background channel 0, so a
    /// run built this way has an unused, fully transparent background; Style defaults to Quote in
    /// both constructors.
    /// </summary>
    public MenuBarTextRun(
        string text,
        bool hasColor,
        double r,
        double g,
        double b,
        MenuBarTextStyle style = MenuBarTextStyle.Quote)
        : this(text, hasColor, r, g, b, false, 0, 0, 0, 0, style)
    {
    }

    public MenuBarTextRun(
        string text,
        bool hasColor,
        double r,
        double g,
        double b,
        bool hasBackground,
        double backgroundR,
        double backgroundG,
        double backgroundB,
        double backgroundA,
        MenuBarTextStyle style = MenuBarTextStyle.Quote)
    {
        Text = text;
        HasColor = hasColor;
        R = r;
        G = g;
        B = b;
        HasBackground = hasBackground;
        BackgroundR = backgroundR;
        BackgroundG = backgroundG;
        BackgroundB = backgroundB;
        BackgroundA = backgroundA;
        Style = style;
    }

    public string Text { get; }

    /// <summary>
    /// The colour flag is kept apart from the channels, so HasColor true with 0,0,0 means black
    /// rather than no colour.
    /// </summary>
    public bool HasColor { get; }

    public double R { get; }

    public double G { get; }

    public double B { get; }

    public bool HasBackground { get; }

    public double BackgroundR { get; }

    public double BackgroundG { get; }

    public double BackgroundB { get; }

    public double BackgroundA { get; }

    public MenuBarTextStyle Style { get; }
}

/// <summary>
/// All twelve channels are required, with no defaults, though default(MenuBarCapsulePalette) still
/// yields all zeros.
/// </summary>
public readonly record struct MenuBarCapsulePalette
{
    public MenuBarCapsulePalette(
        double fillR,
        double fillG,
        double fillB,
        double fillA,
        double borderR,
        double borderG,
        double borderB,
        double borderA,
        double textR,
        double textG,
        double textB,
        double textA)
    {
        FillR = fillR;
        FillG = fillG;
        FillB = fillB;
        FillA = fillA;
        BorderR = borderR;
        BorderG = borderG;
        BorderB = borderB;
        BorderA = borderA;
        TextR = textR;
        TextG = textG;
        TextB = textB;
        TextA = textA;
    }

    public double FillR { get; }

    public double FillG { get; }

    public double FillB { get; }

    public double FillA { get; }

    public double BorderR { get; }

    public double BorderG { get; }

    public double BorderB { get; }

    public double BorderA { get; }

    public double TextR { get; }

    public double TextG { get; }

    public double TextB { get; }

    public double TextA { get; }
}
