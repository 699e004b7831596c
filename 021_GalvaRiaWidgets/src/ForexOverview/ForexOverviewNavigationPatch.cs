/*
 * Page patch that applies only to the forex overview page, matched by host and path while ignoring
 * case.
 */
namespace GalvaRia.Widgets.ForexOverview;

internal sealed class ForexOverviewNavigationPatch : CompositeControl.CalreVioWebPagePatch
{
    public string Name => "forex-overview.navigation";

    public bool Matches(Uri uri) =>
        uri != null
        && uri.Host.Equals("fupage.10jqka.com.cn", StringComparison.OrdinalIgnoreCase)
        && uri.AbsolutePath.Equals(
            "/futures-projects/normal/forex-overview/index.html",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// After navigation, injects a style that pads .tb elements by 12px. The element-id check stops
    /// repeated runs from adding a second style element.
    /// </summary>
    public string BuildNavigationCompletedScript() => """
(() => {
  const id = 'galvaria-forex-navigation';
  if (document.getElementById(id)) return;
  const style = document.createElement('style');
  style.id = id;
  style.textContent = '.tb { padding-left: 12px !important; }';
  (document.head || document.documentElement).appendChild(style);
})();
""";
}
