/*
 * Maps a flash brush key to its overlay key: rise and fall get their "10" variants, and every
 * other key becomes transparent.
 */
namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// 极简版单合约卡片的实时行情辅助逻辑。
/// </summary>
public static class MiniAssistQuoteFlash
{
    public static string ResolveOverlayBrushKey(string flashBrushKey)
    {
        return flashBrushKey switch
        {
            "Brush.DataRise" => "Brush.DataRise10",
            "Brush.DataFall" => "Brush.DataFall10",
            _ => "Brush.Transparent"
        };
    }
}
