/*
 * Keeps one disposable widget per security key (case-insensitive) and owns its lifetime.
 * GetOrCreate builds a widget lazily through the caller's factory. Remove, Clear and Dispose
 * dispose the widgets they drop. Nothing marks the cache as disposed, so it can be filled again
 * afterwards.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// 按合约隔离涨跌曲线控件实例，避免多个合约同时使用同一个控件造成闪烁。
/// </summary>
public sealed class MiniAssistTrendWidgetCache<TWidget> : IDisposable
    where TWidget : class, IDisposable
{
    private readonly Dictionary<string, TWidget> _widgets = new(StringComparer.OrdinalIgnoreCase);

    public int Count => _widgets.Count;

    public TWidget GetOrCreate(string securityKey, Func<TWidget> factory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(securityKey);
        ArgumentNullException.ThrowIfNull(factory);

        // An existing widget is returned without calling the factory.
        if (_widgets.TryGetValue(securityKey, out var widget))
        {
            return widget;
        }

        // If the factory throws, nothing is added.
        widget = factory();
        _widgets.Add(securityKey, widget);
        return widget;
    }

    public bool Remove(string securityKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(securityKey);

        // An unknown key returns false and disposes nothing.
        if (!_widgets.Remove(securityKey, out var widget))
        {
            return false;
        }

        widget.Dispose();
        return true;
    }

    public void Clear()
    {
        // Every widget is disposed before the dictionary is emptied.
        foreach (var widget in _widgets.Values)
        {
            widget.Dispose();
        }

        _widgets.Clear();
    }

    public void Dispose()
    {
        Clear();
    }
}
