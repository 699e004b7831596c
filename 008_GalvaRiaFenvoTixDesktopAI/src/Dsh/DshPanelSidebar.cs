using GalvaRia.Product.Shell;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// dsh·侧栏拓展区的应用级持久态：展开/折叠状态。
/// </summary>
internal sealed record DshPanelSidebar(bool Collapsed);
