/*
 * Keeps an ordered registry of optional grid functions and hands each one the current container,
 * data provider and security grid. It routes custom events to the functions and forwards their
 * callbacks to the host. SetProviders and Register may be called in either order: Register copies
 * whatever references are stored, possibly null, and SetProviders pushes new ones to every
 * registered function. Unregister unhooks a function, tears it down and clears its references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Interface.SecurityPaintGrid;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// 数据列功能宿主。
/// <para>
/// 负责注册可选数据列功能，向其分发核心组件引用，并转发功能回调宿主的事件。
/// </para>
/// </summary>
public sealed class PaintGridPluginHost
{
    private IPaintGridContainer? _container;
    private IPaintGridOuterDataProvider? _dataProvider;
    private ISecurityGrid? _securityGrid;

    /// <summary>数据列功能回调宿主事件的转发入口。</summary>
    public event GridNotifyHostEventHandler? FunctionNotifyHost;

    /// <summary>已注册的数据列功能列表（默认为空）。</summary>
    public IReadOnlyList<IPaintGridFunction> Functions => _functions;

    /// <summary>
    /// 绑定核心组件，将更新后的组件引用分发给已注册的数据列功能。
    /// </summary>
    public void SetProviders(
        IPaintGridContainer container,
        IPaintGridOuterDataProvider dataProvider,
        ISecurityGrid securityGrid)
    {
        _container = container;
        _dataProvider = dataProvider;
        _securityGrid = securityGrid;

        foreach (IPaintGridFunction function in _functions)
        {
            function.Containers = container;
            function.DataProvider = dataProvider;
            function.SecurityGrid = securityGrid;
        }
    }

    /// <summary>注册数据列功能，并将当前的核心组件引用分发给功能。</summary>
    public void Register(IPaintGridFunction function)
    {
        // Null and already registered functions are ignored, so a function is never added or
        // subscribed twice.
        if (function == null || _functions.Contains(function))
            return;

        function.Containers = _container;
        function.DataProvider = _dataProvider;
        function.SecurityGrid = _securityGrid;

        _functions.Add(function);

        // Only functions that ask for reverse notification are subscribed; their callbacks reach
        // FunctionNotifyHost through OnFunctionNotifyHost.
        if (function.IsNeedReverseNotify)
            function.NotifyHostEvent += OnFunctionNotifyHost;
    }

    /// <summary>移除指定数据列功能，解绑事件并清空核心组件引用。</summary>
    public void Unregister(IPaintGridFunction function)
    {
        // Remove returns false for a function that is not registered, and then no teardown
        // happens.
        if (function == null || !_functions.Remove(function))
            return;

        // Removing the handler is harmless for functions that were never subscribed because
        // IsNeedReverseNotify was false.
        function.NotifyHostEvent -= OnFunctionNotifyHost;
        function.RemoveComponent();
        (function as IDisposable)?.Dispose();
        function.Containers = null;
        function.DataProvider = null;
        function.SecurityGrid = null;
    }

    /// <summary>移除所有已注册的数据列功能。</summary>
    public void UnregisterAll()
    {
        // Iterates over a copy because Unregister removes each function from _functions while the
        // loop runs.
        foreach (IPaintGridFunction function in _functions.ToList())
            Unregister(function);
    }

    /// <summary>分发自定义事件给所有订阅了该事件类型的数据列功能。</summary>
    public void DispatchEvent(PaintGridEventType type, DataGridBaseEventArgs e)
    {
        for (int i = 0; i < _functions.Count; i++)
        {
            IPaintGridFunction function = _functions[i];
            // Functions with null NeededEvents never receive dispatched events. The others receive
            // matching events in registration order.
            if (function.NeededEvents != null && function.NeededEvents.Contains(type))
                function.OnNotifyCustomizedEvent(type, e);
        }
    }

    /// <summary>按类型查找已注册的数据列功能（未找到返回 null）。</summary>
    public IPaintGridFunction? GetFunction(PaintGridComponentType type)
    {
        for (int i = 0; i < _functions.Count; i++)
        {
            // If several functions share a component type, the first one registered is returned.
            if (_functions[i].ComponentType == type)
                return _functions[i];
        }
        return null;
    }

    private void OnFunctionNotifyHost(PaintGridEventType type, object? sender, DataGridBaseEventArgs? e)
        => FunctionNotifyHost?.Invoke(type, sender, e);

    /// <summary>
    /// The order of registration is kept here and sets both the dispatch order and the lookup
    /// order.
    /// </summary>
    private readonly List<IPaintGridFunction> _functions = [];
}
