/*
 * Carries what the app shell needs to show a drawer: the content control, plus an optional title,
 * close action, width, chrome mode and a flag to reuse a drawer that is already open. Every
 * property except Content is init-only, so a request cannot change after it is built. Title starts
 * empty and DrawerWidth starts at 400 unless an object initializer sets them.
 */
using System;
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>应用壳层抽屉请求。</summary>
public sealed class GalvaRiaShellDrawerRequest
{
    /// <summary>使用抽屉内容初始化请求。</summary>
    /// <param name="content">抽屉内部内容。</param>
    public GalvaRiaShellDrawerRequest(Control content)
    {
        Content = content;
        Title = string.Empty;
        DrawerWidth = 400;
    }

    /// <summary>获取抽屉内容。</summary>
    public Control Content { get; }

    /// <summary>获取抽屉标题。</summary>
    public string Title { get; init; }

    /// <summary>获取关闭命令。</summary>
    public Action? CancelAction { get; init; }

    /// <summary>获取抽屉宽度。</summary>
    public double DrawerWidth { get; init; }

    /// <summary>获取抽屉外壳样式。</summary>
    public GalvaRiaShellDrawerChromeMode ChromeMode { get; init; }

    /// <summary>
    /// 获取是否保留当前已打开的抽屉并原地替换内容，而不是先关闭再打开。
    /// 用于向导式流程：避免两次关闭+打开叠加出一轮遮罩退场+重新入场的闪屏（BIS-4173）。
    /// </summary>
    public bool PreserveOpenState { get; init; }
}
