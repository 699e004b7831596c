/*
 * Keeps a browser-style back/forward history of page keys for the main page, built from two stacks
 * around a current key. TryRecordNavigation pushes the current key onto the back stack and clears
 * the forward stack. The back and forward calls move the current key between the two stacks. State
 * gives a snapshot that callers can use to enable or disable back and forward controls.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Product.Shell;

/// <summary>
/// 主页面内页签位置的轻量浏览器式历史记录。
/// </summary>
internal sealed class MainPageNavigationHistory
{
    private readonly Stack<string> _backStack = new();
    private readonly Stack<string> _forwardStack = new();
    /// <summary>
    /// Never null or whitespace, because it only takes a validated argument or a key popped from a
    /// stack, and the stacks only hold earlier current keys.
    /// </summary>
    private string _currentPageKey;

    /// <summary>
    /// 实现 MainPageNavigationHistory 类型的构造函数，并把初始页签键写入私有字段。
    /// </summary>
    /// <param name="initialPageKey">参数 initialPageKey。</param>
    public MainPageNavigationHistory(string initialPageKey)
    {
        if (string.IsNullOrWhiteSpace(initialPageKey))
            throw new ArgumentException("Initial page key cannot be empty.", nameof(initialPageKey));

        _currentPageKey = initialPageKey;
    }

    /// <summary>
    /// A new value is built on each read, so a copy held by a caller goes stale after the next
    /// navigation.
    /// </summary>
    public MainPageNavigationState State => new(
        _currentPageKey,
        _backStack.Count > 0,
        _forwardStack.Count > 0);

    /// <summary>
    /// 保存或更新 TryRecordNavigation 的状态、配置或缓存数据。
    /// </summary>
    /// <param name="targetPageKey">参数 targetPageKey。</param>
    /// <returns>记录了新的导航位置时返回 true；目标为空或与当前位置相同时返回 false。</returns>
    public bool TryRecordNavigation(string targetPageKey)
    {
        if (string.IsNullOrWhiteSpace(targetPageKey)
            || string.Equals(_currentPageKey, targetPageKey, StringComparison.Ordinal))
        {
            return false;
        }

        _backStack.Push(_currentPageKey);
        // A new navigation drops the forward branch: after A→B→C, going back to B and then
        // recording D discards C.
        _forwardStack.Clear();
        _currentPageKey = targetPageKey;
        return true;
    }

    /// <summary>
    /// 保存或更新 TryNavigateBack 的状态、配置或缓存数据。
    /// </summary>
    /// <param name="targetPageKey">参数 targetPageKey。</param>
    /// <returns>可以后退时返回 true；否则返回 false，且 targetPageKey 为当前位置。</returns>
    public bool TryNavigateBack(out string targetPageKey)
    {
        // With no history the state is left unchanged and the caller still gets a usable key.
        if (_backStack.Count == 0)
        {
            targetPageKey = _currentPageKey;
            return false;
        }

        _forwardStack.Push(_currentPageKey);
        _currentPageKey = _backStack.Pop();
        targetPageKey = _currentPageKey;
        return true;
    }

    /// <summary>
    /// 保存或更新 TryNavigateForward 的状态、配置或缓存数据。
    /// </summary>
    /// <param name="targetPageKey">参数 targetPageKey。</param>
    /// <returns>可以前进时返回 true；否则返回 false，且 targetPageKey 为当前位置。</returns>
    public bool TryNavigateForward(out string targetPageKey)
    {
        if (_forwardStack.Count == 0)
        {
            targetPageKey = _currentPageKey;
            return false;
        }

        // Mirrors TryNavigateBack, so repeated back-then-forward calls return to the same key.
        _backStack.Push(_currentPageKey);
        _currentPageKey = _forwardStack.Pop();
        targetPageKey = _currentPageKey;
        return true;
    }
}

internal readonly record struct MainPageNavigationState(
    string CurrentPageKey,
    bool CanGoBack,
    bool CanGoForward);
