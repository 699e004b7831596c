namespace GalvaRia.Product.Shell;

/// <summary>
/// 宿主左侧竖向导航里 AI 插件栏目的统一描述，只承载展示所需字段。
/// </summary>
/// <param name="Id">插件 id</param>
/// <param name="Label">侧边栏短名</param>
/// <param name="IconPath">图标资源路径</param>
/// <param name="DefaultPinned">是否默认固定到侧边栏</param>
public sealed record AiShellRailPlugin(string Id, string Label, string IconPath, bool DefaultPinned);
