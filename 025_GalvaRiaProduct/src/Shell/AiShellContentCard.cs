using Avalonia;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell;

/// <summary>
/// A card of the AI shell (the content card and the native card). Framed, it has rounded corners
/// that clip its content; unframed, it is a plain rectangle, so a docked chat frame can take over.
/// </summary>
internal sealed class AiShellContentCard : FxBorder
{
    private const double FramedCornerRadius = 8;

    public AiShellContentCard()
    {
        SetFramed(true);
    }

    public bool IsFramed { get; private set; }

    public void SetFramed(bool framed)
    {
        IsFramed = framed;
        CornerRadius = framed ? new CornerRadius(FramedCornerRadius) : new CornerRadius(0);
        ClipToBounds = framed;
    }
}
