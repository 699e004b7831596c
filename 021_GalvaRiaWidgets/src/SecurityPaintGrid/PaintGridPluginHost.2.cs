/*
 * Keeps an ordered list of grid plug-in functions and gives each one the current container, data
 * provider and security grid. SetProviders stores new references and pushes them to functions
 * already registered, while Register hands the stored ones to each new function, so the two can be
 * called in either order. DispatchEvent passes an event, in registration order, only to functions
 * whose NeededEvents contain its type. Functions that ask for reverse notification have
 * NotifyHostEvent relayed through FunctionNotifyHost, and Unregister detaches, removes the
 * component, disposes the function and clears its references.
 */
using CommunityToolkit.Mvvm.Messaging;
using GalvaRia.Interface.SecurityPaintGrid;

using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.SecurityPaintGrid
{
    /// <summary>
    /// 表格插件宿主。
    /// </summary>
    public sealed class PaintGridPluginHost
    {
        private readonly List<IPaintGridFunction> _functions = new List<IPaintGridFunction>();
        private IPaintGridContainer _container;
        private IPaintGridOuterDataProvider _dataProvider;
        private ISecurityGrid _securityGrid;

        public IReadOnlyList<IPaintGridFunction> Functions => _functions;

        public void SetProviders(IPaintGridContainer container,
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

        public void Register(IPaintGridFunction function)
        {
            // Null and already registered functions are ignored, so a function never sits in the
            // list twice.
            if (function == null || _functions.Contains(function))
            {
                return;
            }

            function.Containers = _container;
            function.DataProvider = _dataProvider;
            function.SecurityGrid = _securityGrid;

            _functions.Add(function);

            if (function.IsNeedReverseNotify)
            {
                // Subscribed only when IsNeedReverseNotify is true at registration; the
                // unconditional unsubscribe in Unregister is harmless otherwise, because removing
                // an unattached handler does nothing.
                function.NotifyHostEvent += OnFunctionNotifyHost;
            }
        }

        public void Unregister(IPaintGridFunction function)
        {
            // Remove returns false for an unknown function, so a second Unregister tears nothing
            // down again.
            if (function == null || !_functions.Remove(function))
            {
                return;
            }

            function.NotifyHostEvent -= OnFunctionNotifyHost;
            function.RemoveComponent();
            if (function is System.IDisposable disposable)
            {
                disposable.Dispose();
            }
            function.Containers = null;
            function.DataProvider = null;
            function.SecurityGrid = null;
        }

        public void UnregisterAll()
        {
            // Iterates over a copy because Unregister removes items from _functions.
            foreach (IPaintGridFunction function in _functions.ToList())
            {
                Unregister(function);
            }
        }

        public void DispatchEvent(PaintGridEventType type, DataGridBaseEventArgs e)
        {
            for (int i = 0; i < _functions.Count; i++)
            {
                IPaintGridFunction function = _functions[i];
                // A function with null NeededEvents receives no events.
                if (function.NeededEvents != null && function.NeededEvents.Contains(type))
                {
                    function.OnNotifyCustomizedEvent(type, e);
                }
            }
        }

        public IPaintGridFunction GetFunction(PaintGridComponentType type)
        {
            // Returns the first match in registration order, or null when none has that component
            // type.
            for (int i = 0; i < _functions.Count; i++)
            {
                if (_functions[i].ComponentType == type)
                {
                    return _functions[i];
                }
            }

            return null;
        }

        /// <summary>
        /// 把插件发起的向宿主转发事件转出去，由 Widget 决定怎样处理。
        /// </summary>
        public event GridNotifyHostEventHandler FunctionNotifyHost;

        private void OnFunctionNotifyHost(PaintGridEventType type, object sender, DataGridBaseEventArgs e)
            => FunctionNotifyHost?.Invoke(type, sender, e);
    }
}
