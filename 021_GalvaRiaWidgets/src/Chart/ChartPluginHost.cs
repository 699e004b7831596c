/*
 * Keeps the registered chart plugins in registration order and gives each one the shared data
 * provider, view context and overlay container. Each plugin's NotifyHost event is relayed to
 * ChartEventReceived, and host events are dispatched only to plugins that list the event type. On
 * every registration the plugin is also sorted by render layer and scope into prebuilt lanes, so
 * render enumeration only walks those lanes. The setters and Register can be called in either
 * order: Register copies the current providers, and the setters push new ones to plugins already
 * registered.
 */
using System.Runtime.CompilerServices;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 图表插件宿主实现：管理插件列表、路由事件、分发公共上下文。
/// render 路径只枚举预构建的可渲染插件分组，不在渲染帧扫描全量 PluginType 或重复过滤事件订阅。
/// </summary>
public class ChartPluginHost : IChartPluginHost
{
    /// <summary>
    /// Stores each plugin's relay delegate so the same instance can be removed later; keys compare
    /// by reference, so a plugin's own Equals plays no part.
    /// </summary>
    private readonly Dictionary<IChartPlugin, ChartNotifyHostHandler> _notifyHostHandlers = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Registration order, which only ReorderIndicatorPlugins changes; DispatchEvent and
    /// UnregisterAll walk this list.
    /// </summary>
    private readonly List<IChartPlugin> _plugins = [];

    /// <summary>
    /// Plugins on the Interaction layer go into the interaction set and plugins on any other layer
    /// go into the regular set (see GetBucketSet).
    /// </summary>
    private readonly RenderBucketSet _regularRenderBuckets = new();
    private readonly RenderBucketSet _interactionRenderBuckets = new();

    private IChartDataProvider? _dataProvider;

    private IChartViewContext? _viewContext;

    private IOverlayUIContainer? _overlayContainer;
    /// <summary>
    /// Gives each bucket entry its Order. It is never reset, not even by UnregisterAll, so each new
    /// entry gets a larger value than any earlier one, and each lane stays sorted by Order when
    /// entries are appended.
    /// </summary>
    private long _registrationOrder;

    /// <summary>
    /// 事件通知（向非插件消费者广播；插件内部不订阅）。
    /// </summary>
    public event Action<ChartEventType, ChartEventArgs>? ChartEventReceived;

    /// <inheritdoc />
    public IReadOnlyList<IChartPlugin> Plugins => _plugins;

    /// <inheritdoc />
    public void SetProviders(IChartDataProvider dataProvider, IChartViewContext viewContext)
    {
        // Kept so that plugins registered later get the same providers.
        _dataProvider = dataProvider;
        _viewContext = viewContext;
        foreach (var p in _plugins)
        {
            p.DataProvider = dataProvider;
            p.ViewContext = viewContext;
        }
    }

    /// <inheritdoc />
    public void SetOverlayContainer(IOverlayUIContainer container)
    {
        _overlayContainer = container;
        foreach (var p in _plugins)
        {
            p.OverlayUIContainer = container;
        }
    }

    /// <inheritdoc />
    public void Register(IChartPlugin plugin)
    {
        // Registering the same plugin again does nothing, so it never gets a second relay or
        // bucket entry.
        if (_plugins.Contains(plugin)) return;
        plugin.DataProvider = _dataProvider;
        plugin.ViewContext = _viewContext;
        plugin.OverlayUIContainer = _overlayContainer;
        // The lambda reads ChartEventReceived each time it fires, so subscribers added after
        // registration also get events raised by the plugin; the sender is dropped.
        var forwarder = new ChartNotifyHostHandler((_, type, args) => ChartEventReceived?.Invoke(type, args));
        plugin.NotifyHost += forwarder;
        // Kept so DetachNotifyHostForwarder can unsubscribe this exact delegate.
        _notifyHostHandlers[plugin] = forwarder;
        _plugins.Add(plugin);
        BucketPlugin(plugin);
        // Runs last, once the providers are set and the plugin is listed and bucketed.
        plugin.OnAttached();
    }

    /// <inheritdoc />
    public void Unregister(IChartPlugin plugin)
    {
        // A plugin that is not registered is ignored and gets no OnDetached call.
        if (!_plugins.Remove(plugin)) return;
        UnbucketPlugin(plugin);
        DetachNotifyHostForwarder(plugin);
        // OnDetached runs before the providers are cleared, so the plugin can still reach them
        // while it detaches.
        plugin.OnDetached();
        plugin.DataProvider = null;
        plugin.ViewContext = null;
        plugin.OverlayUIContainer = null;
    }

    /// <inheritdoc />
    public void UnregisterAll()
    {
        // Enumerates _plugins directly, so an OnDetached that registers or unregisters plugins
        // would make the list enumeration throw. The buckets are cleared once, after the loop.
        foreach (var p in _plugins)
        {
            DetachNotifyHostForwarder(p);
            p.OnDetached();
            p.DataProvider = null;
            p.ViewContext = null;
            p.OverlayUIContainer = null;
        }
        _plugins.Clear();
        _regularRenderBuckets.Clear();
        _interactionRenderBuckets.Clear();
    }

    /// <summary>
    /// Only indicator plugins whose IDs appear in the list move, and they move among the slots they
    /// already hold; every other plugin keeps its index. Example: [P, X(id b), Q, Z(id a)] with
    /// order ["a","b"] becomes [P, Z, Q, X].
    /// </summary>
    internal void ReorderIndicatorPlugins(IReadOnlyList<string> orderedIndicatorIds)
    {
        ArgumentNullException.ThrowIfNull(orderedIndicatorIds);

        var requestedIds = orderedIndicatorIds.ToHashSet(StringComparer.Ordinal);
        var indicatorPlugins = _plugins
            .Where(plugin => plugin is ISpecialIndicatorPlugin indicator
                             && requestedIds.Contains(indicator.IndicatorId))
            .ToList();
        // With zero or one matching plugin there is nothing to reorder.
        if (indicatorPlugins.Count <= 1) return;

        Dictionary<string, IChartPlugin> pluginById = new(StringComparer.Ordinal);
        foreach (var plugin in indicatorPlugins)
            pluginById[((ISpecialIndicatorPlugin)plugin).IndicatorId] = plugin;

        List<IChartPlugin> reordered = [];
        HashSet<string> consumedIds = new(StringComparer.Ordinal);
        foreach (var indicatorId in orderedIndicatorIds)
        {
            if (!pluginById.TryGetValue(indicatorId, out var plugin)) continue;
            // When an ID appears more than once in the order list, only its first position counts;
            // ["a","b","a"] gives a, b.
            if (!consumedIds.Add(indicatorId)) continue;
            reordered.Add(plugin);
        }

        // 兜底：未被顺序列表消费的指标插件按原注册顺序追加。
        foreach (var plugin in indicatorPlugins)
        {
            var indicatorId = ((ISpecialIndicatorPlugin)plugin).IndicatorId;
            if (!consumedIds.Add(indicatorId))
                continue;

            reordered.Add(plugin);
        }

        // Refills the matching slots one by one in reordered sequence, walking _plugins from the
        // start.
        var reorderedIndex = 0;
        for (var i = 0; i < _plugins.Count; i++)
        {
            if (_plugins[i] is not ISpecialIndicatorPlugin indicator
                || !requestedIds.Contains(indicator.IndicatorId))
            {
                continue;
            }

            _plugins[i] = reordered[reorderedIndex++];
        }

        // Lane order comes from Order, so every plugin is bucketed again in the new list order and
        // gets fresh, larger Order values.
        _regularRenderBuckets.Clear();
        _interactionRenderBuckets.Clear();
        foreach (var plugin in _plugins) BucketPlugin(plugin);
    }

    /// <inheritdoc />
    public IChartPlugin? GetPlugin(ChartPluginType type) => _plugins.FirstOrDefault(p => p.PluginType == type);

    /// <inheritdoc />
    public void DispatchEvent(ChartEventType type, ChartEventArgs args)
    {
        foreach (var p in _plugins)
        {
            // Plugins that do not list this event type are skipped; the rest get it in list order.
            if (!p.NeededEvents.Contains(type)) continue;
            p.ReceiveHostEvent(type, args);
        }
    }

    /// <inheritdoc />
    public void BroadcastEvent(ChartEventType type, string? payload = null)
    {
        // These three event types carry an indicator ID; a null payload becomes an empty ID.
        var args = type is ChartEventType.IndicatorActivated or ChartEventType.IndicatorDeactivated
            or ChartEventType.NinjaPricePathHighlightChanged
            ? new IndicatorEventArgs { IndicatorId = payload ?? string.Empty }
            : new ChartEventArgs();
        // 先通知非插件消费者，再分发给插件订阅者
        ChartEventReceived?.Invoke(type, args);
        DispatchEvent(type, args);
    }

    /// <inheritdoc />
    public void BroadcastEvent(ChartEventType type, ChartEventArgs args)
    {
        // Same order as the payload overload: non-plugin listeners first, then plugins.
        ChartEventReceived?.Invoke(type, args);
        DispatchEvent(type, args);
    }

    /// <summary>是否存在主视图阶段可渲染的插件。</summary>
    public bool HasRegularRenderPlugins => _regularRenderBuckets.HasRenderables;

    /// <summary>是否存在主视图交互阶段可渲染的插件。</summary>
    public bool HasInteractionRenderPlugins => _interactionRenderBuckets.HasRenderables;

    /// <summary>
    /// 按已排序的渲染缓存枚举主视图渲染参与者。
    /// </summary>
    public IEnumerable<IChartPlugin> GetMainRenderPlugins() => _regularRenderBuckets.EnumerateMain();

    /// <summary>
    /// 仅枚举指定渲染层的主视图插件；同层内保持注册顺序。
    /// 调用方不得在迭代过程中同步注册或注销插件。
    /// </summary>
    public IEnumerable<IChartPlugin> GetMainRenderPlugins(ChartRenderLayer layer)
        => _regularRenderBuckets.EnumerateMain(layer);

    /// <summary>
    /// 按已排序的渲染缓存枚举副图渲染参与者。
    /// </summary>
    public IEnumerable<IChartPlugin> GetSubRenderPlugins(int subIndex) => _regularRenderBuckets.EnumerateSub(subIndex);

    /// <summary>
    /// 仅枚举指定渲染层与副图索引的插件；保留同一子图和同一层内的全局插件注册顺序。
    /// 调用方不得在迭代过程中同步注册或注销插件。
    /// </summary>
    public IEnumerable<IChartPlugin> GetSubRenderPlugins(ChartRenderLayer layer, int subIndex)
        => _regularRenderBuckets.EnumerateSub(layer, subIndex);

    /// <summary>
    /// 按已排序的渲染缓存枚举主视图交互阶段参与者。
    /// </summary>
    public IEnumerable<IChartPlugin> GetMainInteractionPlugins() => _interactionRenderBuckets.EnumerateMain();

    /// <summary>
    /// 仅枚举指定 Interaction 渲染层的主视图插件；不改变同层插件相对注册顺序。
    /// 调用方不得在迭代过程中同步注册或注销插件。
    /// </summary>
    public IEnumerable<IChartPlugin> GetMainInteractionPlugins(ChartRenderLayer layer)
        => _interactionRenderBuckets.EnumerateMain(layer);

    /// <summary>
    /// 按已排序的渲染缓存枚举副图交互阶段参与者。
    /// </summary>
    public IEnumerable<IChartPlugin> GetSubInteractionPlugins(int subIndex) =>
        _interactionRenderBuckets.EnumerateSub(subIndex);

    /// <summary>
    /// 仅枚举指定渲染层与副图索引的 Interaction 插件。
    /// 任意副图 lane 与绑定到该索引的插件按注册顺序合并；绑定到其他索引的插件不参与迭代。
    /// 调用方不得在迭代过程中同步注册或注销插件。
    /// </summary>
    public IEnumerable<IChartPlugin> GetSubInteractionPlugins(ChartRenderLayer layer, int subIndex)
        => _interactionRenderBuckets.EnumerateSub(layer, subIndex);

    /// <summary>指定渲染层是否存在常规阶段可渲染的插件。</summary>
    public bool HasRegularRenderPluginsIn(ChartRenderLayer layer) => _regularRenderBuckets.HasRenderablesIn(layer);

    /// <summary>指定 Interaction 层是否存在可渲染的插件。</summary>
    public bool HasInteractionRenderPluginsIn(ChartRenderLayer layer) => _interactionRenderBuckets.HasRenderablesIn(layer);

    /// <summary>
    /// 把单个插件加入对应渲染层的已排序渲染缓存，避免渲染时全量扫描。
    /// </summary>
    private void BucketPlugin(IChartPlugin plugin)
    {
        // Interlocked.Increment makes the counter increase even if registrations overlap across
        // threads.
        var entry = new PluginEntry(
            Interlocked.Increment(ref _registrationOrder),
            plugin,
            plugin as IPanelBoundPlugin);
        GetBucketSet(plugin.RenderLayer).Add(entry);
    }

    /// <summary>
    /// 注销时将插件从渲染缓存中移除（保持其余相对顺序）。
    /// </summary>
    private void UnbucketPlugin(IChartPlugin plugin)
    {
        // Looks up the group by the plugin's current RenderLayer and removes it from that group.
        GetBucketSet(plugin.RenderLayer).Remove(plugin);
    }

    private void DetachNotifyHostForwarder(IChartPlugin plugin)
    {
        // Does nothing when no relay is stored for this plugin.
        if (_notifyHostHandlers.Remove(plugin, out var forwarder))
        {
            plugin.NotifyHost -= forwarder;
        }
    }

    private RenderBucketSet GetBucketSet(ChartRenderLayer layer) => layer switch
    {
        ChartRenderLayer.Interaction => _interactionRenderBuckets,
        _ => _regularRenderBuckets
    };

    /// <summary>Lane 只引用原插件和可空的类型化绑定视图；一次构建后不对每帧可枚举对象做 LINQ 重建。</summary>
    private readonly record struct PluginEntry(
        long Order,
        IChartPlugin Plugin,
        IPanelBoundPlugin? PanelBoundPlugin);

    /// <summary>同一渲染层内保持全局注册顺序的三类预过滤 lane。</summary>
    private sealed class RenderBucketGroup
    {
        /// <summary>
        /// Main lane holds AllPanels and MainPanel plugins. Sub lane holds AllPanels and SubPanels
        /// plugins. Specific lane holds SpecificSubPanel plugins bound to some index. Entries are
        /// appended, so each lane is sorted by Order.
        /// </summary>
        private readonly List<PluginEntry> _mainEligible = [];
        private readonly List<PluginEntry> _subEligible = [];
        private readonly List<PluginEntry> _specificSubEligible = [];

        public bool HasRenderables =>
            _mainEligible.Count > 0 || _subEligible.Count > 0 || _specificSubEligible.Count > 0;

        public void Add(PluginEntry entry)
        {
            switch (entry.Plugin.RenderScope)
            {
                case ChartRenderScope.AllPanels:
                    _mainEligible.Add(entry);
                    _subEligible.Add(entry);
                    break;
                case ChartRenderScope.MainPanel:
                    _mainEligible.Add(entry);
                    break;
                case ChartRenderScope.SubPanels:
                    _subEligible.Add(entry);
                    break;
                case ChartRenderScope.SpecificSubPanel:
                    // A SpecificSubPanel plugin that does not implement IPanelBoundPlugin has no
                    // target index and joins no lane.
                    if (entry.PanelBoundPlugin is not null)
                        _specificSubEligible.Add(entry);
                    break;
                // ChartRenderScope.None 与未来未知枚举值均不加入任何 lane。
            }
        }

        public void Remove(IChartPlugin plugin)
        {
            // Removes every entry that refers to this plugin, in every lane, by reference.
            _mainEligible.RemoveAll(entry => ReferenceEquals(entry.Plugin, plugin));
            _subEligible.RemoveAll(entry => ReferenceEquals(entry.Plugin, plugin));
            _specificSubEligible.RemoveAll(entry => ReferenceEquals(entry.Plugin, plugin));
        }

        public void Clear()
        {
            _mainEligible.Clear();
            _subEligible.Clear();
            _specificSubEligible.Clear();
        }

        /// <summary>
        /// Lazy iterator over the live list; adding or removing plugins while a caller iterates
        /// would make it throw.
        /// </summary>
        public IEnumerable<IChartPlugin> EnumerateMain()
        {
            foreach (var entry in _mainEligible)
            {
                yield return entry.Plugin;
            }
        }

        /// <summary>
        /// 按 Order 合并两个已排序序列：general lane 中 Order 不大于 specific
        /// lane 当前项的插件先输出，相等时 general 优先。<br/>
        /// specific lane 可能含不属于本副图的绑定插件，因此下一索引由
        /// 游标推进跳过；只过滤 lane、从不改写插件 RenderScope。
        /// </summary>
        public IEnumerable<IChartPlugin> EnumerateSub(int subIndex)
        {
            // Example: sub lane Orders [1,4], specific lane [2→sub0, 3→sub1, 5→sub0], subIndex 0.
            // 1≤2 yields 1; 4>2 yields 2 and skips 3; 4≤5 yields 4; then 5 is yielded. The result
            // is 1,2,4,5.
            var generalIndex = 0;
            var specificIndex = AdvanceSpecificIndex(0, subIndex);
            while (generalIndex < _subEligible.Count || specificIndex < _specificSubEligible.Count)
            {
                // && binds tighter than ||: take the general entry when the specific lane is used
                // up, or when a general entry remains whose Order is not greater.
                if (specificIndex >= _specificSubEligible.Count
                    || generalIndex < _subEligible.Count
                    && _subEligible[generalIndex].Order <= _specificSubEligible[specificIndex].Order)
                {
                    yield return _subEligible[generalIndex].Plugin;
                    generalIndex++;
                    continue;
                }

                yield return _specificSubEligible[specificIndex].Plugin;
                specificIndex = AdvanceSpecificIndex(specificIndex + 1, subIndex);
            }
        }

        /// <summary>
        /// Returns Count when no later entry targets subIndex, which ends the specific side of the
        /// merge.
        /// </summary>
        private int AdvanceSpecificIndex(int index, int subIndex)
        {
            for (; index < _specificSubEligible.Count; index++)
            {
                if (_specificSubEligible[index].PanelBoundPlugin?.TargetSubIndex == subIndex)
                    break;
            }

            return index;
        }
    }

    /// <summary>一个渲染缓存的预过滤 lane 集合。空 bucket 会被移除。</summary>
    private sealed class RenderBucketSet
    {
        /// <summary>
        /// A layer has a group only while that group holds entries or was just created by Add;
        /// Remove drops a group once it is empty.
        /// </summary>
        private readonly SortedDictionary<ChartRenderLayer, RenderBucketGroup> _layers = new();

        /// <summary>
        /// A plugin with scope None still creates a group with no entries, so this checks each
        /// group instead of counting groups.
        /// </summary>
        public bool HasRenderables => _layers.Values.Any(group => group.HasRenderables);

        public bool HasRenderablesIn(ChartRenderLayer layer)
            => _layers.TryGetValue(layer, out var group) && group.HasRenderables;

        public void Add(PluginEntry entry)
        {
            // 字典按 ChartRenderLayer 的值排序，枚举时按此顺序输出各层。
            var layer = entry.Plugin.RenderLayer;
            if (!_layers.TryGetValue(layer, out var group))
            {
                group = new RenderBucketGroup();
                _layers.Add(layer, group);
            }

            group.Add(entry);
        }

        public void Remove(IChartPlugin plugin)
        {
            if (!_layers.TryGetValue(plugin.RenderLayer, out var group))
                return;

            group.Remove(plugin);
            // The group is dropped once all three of its lanes are empty.
            if (!group.HasRenderables)
                _layers.Remove(plugin.RenderLayer);
        }

        public void Clear() => _layers.Clear();

        public IEnumerable<IChartPlugin> EnumerateMain()
        {
            foreach (var group in _layers.Values)
            {
                foreach (var plugin in group.EnumerateMain())
                    yield return plugin;
            }
        }

        public IEnumerable<IChartPlugin> EnumerateMain(ChartRenderLayer layer)
        {
            // A layer with no group yields an empty sequence.
            return _layers.TryGetValue(layer, out var group)
                ? group.EnumerateMain()
                : [];
        }

        /// <summary>
        /// Walks layers from the lowest enum value up, merging sub lanes within each layer.
        /// </summary>
        public IEnumerable<IChartPlugin> EnumerateSub(int subIndex)
        {
            foreach (var group in _layers.Values)
            {
                foreach (var plugin in group.EnumerateSub(subIndex))
                    yield return plugin;
            }
        }

        public IEnumerable<IChartPlugin> EnumerateSub(ChartRenderLayer layer, int subIndex)
        {
            return _layers.TryGetValue(layer, out var group)
                ? group.EnumerateSub(subIndex)
                : [];
        }
    }
}
