namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// 构建当前窗口的本地 Web 前端组件载荷。
/// </summary>
public delegate string DiyWebComponentBuild(string componentKey, string propsJson);
