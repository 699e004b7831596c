/*
 * Builds the mini-assist host configuration: a fixed menu-bar fallback title, the app's icon-path
 * resolver, and the caller's callback for opening add-to-watchlist.
 */
using System;
using System.Threading.Tasks;
using GalvaRia.Workspace.MiniAssist;

namespace GalvaRia.Product;

/// <summary>
/// 产品给迷你行情助手的宿主设置：菜单栏占位文字、产品的 mini-assist 图标，以及宿主打开“添加自选”的入口。
/// </summary>
public static class ProductMiniAssist
{
    public static MiniAssistConfiguration CreateConfiguration(Func<Task> openAddWatchListAsync)
    {
        return new MiniAssistConfiguration
        {
            MenuBarFallbackTitle = "期货通",
            GetMenuBarIconPath = AppIconProvider.ResolveMiniAssistIconPath,
            OpenAddWatchListAsync = openAddWatchListAsync
        };
    }
}
