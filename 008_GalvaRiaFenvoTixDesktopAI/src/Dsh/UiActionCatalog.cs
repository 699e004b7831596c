namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Wire names of the scroll actions that Dsh.Host.ExecuteUiAction accepts.</summary>
internal static class UiActionCatalog
{
    internal const string ScrollToTop = "scroll_to_top";
    internal const string ScrollToBottom = "scroll_to_bottom";
    internal const string ScrollToPercent = "scroll_to_percent";
}
