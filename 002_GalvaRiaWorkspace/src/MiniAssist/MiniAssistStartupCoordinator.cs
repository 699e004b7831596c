using System;

namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// 将 MiniAssist 启动信号从 Startup 生命周期钩子解耦出来。
/// 登录初始化必须在 MiniAssist 上下文可用后触发，而不是由纯 Startup 组件替它决定。
/// </summary>
public static class MiniAssistStartupCoordinator
{
    /// <summary>
    /// Static event: subscribers stay attached until they unsubscribe explicitly. Raising it with
    /// no subscribers does nothing.
    /// </summary>
    public static event EventHandler? PostLoginInitializationRequested;

    public static void RequestPostLoginInitialization()
    {
        PostLoginInitializationRequested?.Invoke(null, EventArgs.Empty);
    }
}
