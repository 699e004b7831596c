using System;
using System.Threading.Tasks;

namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// 产品为迷你行情助手提供的宿主设置：菜单栏文字与图标，以及打开“添加自选”的入口。
/// </summary>
public sealed record MiniAssistConfiguration
{
    /// <summary>菜单栏尚未收到行情时显示的文字。</summary>
    public required string MenuBarFallbackTitle { get; init; }

    /// <summary>菜单栏图标文件路径；文件不存在时标题不带图标。</summary>
    public required Func<string> GetMenuBarIconPath { get; init; }

    /// <summary>打开添加自选窗口。</summary>
    public required Func<Task> OpenAddWatchListAsync { get; init; }
}
