/*
 * Keeps an editable deep copy of the trade settings (Draft) and a second copy of what was last
 * published, and publishes only what differs between them. SaveDraft walks both objects by
 * reflection and collects the property chains of changed leaves. With one change it builds a
 * property-path expression and sets that single value. With several it writes the whole Draft,
 * then re-copies it as the new baseline. During a save, ShouldReloadFromExternalChange returns
 * false, so subscribers can skip notifications caused by their own write; ReloadDraft discards
 * edits.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using GalvaRia.Business.TradeSettings;
using GalvaRia.Interface.Configuration;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.CompositeControl.Settings.Sections.Trade;

/// <summary>
/// 交易设置设置界面共享编辑上下文。
/// 集中持有草稿快照：对草稿的修改由各子区块直接改 Draft，
/// 通过 <see cref="SaveDraft"/> 将变更写回配置。
/// </summary>
internal sealed class TradeSettingsEditContext
{
    private readonly IConfigAccessor _configAccessor;
    /// <summary>
    /// Baseline for diffing, held as its own deep copy so edits to Draft never reach it; refreshed
    /// after each successful publish and on reload.
    /// </summary>
    private TradeSettingsConfig _lastPublishedSnapshot;
    /// <summary>
    /// True only while SaveDraft runs; volatile so a read from another thread sees the current
    /// value.
    /// </summary>
    private volatile bool _suppressExternalTradeSettingsRefresh;

    internal TradeSettingsEditContext()
        : this(ServiceLocator.GetService<IConfigAccessor>())
    {
    }

    internal TradeSettingsEditContext(IConfigAccessor configAccessor)
    {
        _configAccessor = configAccessor ?? throw new ArgumentNullException(nameof(configAccessor));
        Draft = CreateSnapshot();
        // Cloned rather than assigned: if Draft and the baseline were the same object, every edit
        // would appear on both sides and no change would ever be found.
        _lastPublishedSnapshot = JsonHelper.DeepCloneOrThrow(Draft);
    }

    internal TradeSettingsConfig Draft { get; private set; }

    internal bool ShouldReloadFromExternalChange()
    {
        return !_suppressExternalTradeSettingsRefresh;
    }

    internal void ReloadDraft()
    {
        Draft = CreateSnapshot();
        _lastPublishedSnapshot = JsonHelper.DeepCloneOrThrow(Draft);
    }

    internal void SaveDraft()
    {
        try
        {
            // Set before any write so that config notifications raised by Set or SetProperty can
            // be recognised through ShouldReloadFromExternalChange; the finally block clears it on
            // the early return and on exceptions too.
            _suppressExternalTradeSettingsRefresh = true;

            var changedProperties = FindChangedLeafProperties(_lastPublishedSnapshot, Draft);
            if (changedProperties.Count == 0)
            {
                return;
            }

            // Example: if only StopOrder.BasePrice differs, the chain [StopOrder, BasePrice] is
            // set on its own; two changed leaves send the whole Draft instead.
            if (changedProperties.Count == 1)
            {
                SetSingleProperty(changedProperties[0]);
            }
            else
            {
                _configAccessor.Set(Draft);
            }

            // Reached only after a write returns, so if a write throws, the old baseline stays and
            // the next save computes the same diff again.
            _lastPublishedSnapshot = JsonHelper.DeepCloneOrThrow(Draft);
        }
        finally
        {
            _suppressExternalTradeSettingsRefresh = false;
        }
    }

    internal void Subscribe(Action callback)
    {
        // The selector returns the whole TradeSettingsConfig, so the callback is tied to the
        // entire trade settings section rather than to one property.
        _configAccessor.Subscribe(static (TradeSettingsConfig settings) => settings, callback);
    }

    internal void Unsubscribe(Action callback)
    {
        _configAccessor.Unsubscribe(static (TradeSettingsConfig settings) => settings, callback);
    }

    private TradeSettingsConfig CreateSnapshot()
    {
        return JsonHelper.DeepCloneOrThrow(_configAccessor.Get<TradeSettingsConfig>());
    }

    /// <summary>
    /// Builds settings =&gt; (object)settings.A.B… from the chain and reads the Draft value along
    /// the same path; a null intermediate yields a null value. Convert boxes value types so the
    /// lambda fits Func&lt;TradeSettingsConfig, object?&gt;.
    /// </summary>
    private void SetSingleProperty(IReadOnlyList<PropertyInfo> propertyChain)
    {
        var parameter = Expression.Parameter(typeof(TradeSettingsConfig), "settings");
        Expression expression = parameter;
        object? currentValue = Draft;
        foreach (var property in propertyChain)
        {
            expression = Expression.Property(expression, property);
            currentValue = currentValue is null ? null : property.GetValue(currentValue);
        }

        var valueExpression = Expression.Lambda<Func<TradeSettingsConfig, object?>>(
            Expression.Convert(expression, typeof(object)),
            parameter);
        _configAccessor.SetProperty(valueExpression, currentValue);
    }

    private static List<IReadOnlyList<PropertyInfo>> FindChangedLeafProperties(
        TradeSettingsConfig published,
        TradeSettingsConfig draft)
    {
        var changes = new List<IReadOnlyList<PropertyInfo>>();
        CollectChangedLeafProperties(typeof(TradeSettingsConfig), published, draft, [], changes);
        return changes;
    }

    /// <summary>
    /// Depth-first walk. propertyChain is one shared path: each property is pushed before it is
    /// inspected and popped afterwards, and ToArray snapshots the path when a change is recorded.
    /// </summary>
    private static void CollectChangedLeafProperties(
        Type valueType,
        object? published,
        object? draft,
        List<PropertyInfo> propertyChain,
        List<IReadOnlyList<PropertyInfo>> changes)
    {
        foreach (var property in valueType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Skips properties that cannot be both read and written back, and indexers, which
            // cannot be read without arguments.
            if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            var publishedValue = published is null ? null : property.GetValue(published);
            var draftValue = draft is null ? null : property.GetValue(draft);
            propertyChain.Add(property);

            // If either side is null there is nothing to recurse into, so the subtree counts as
            // one change; e.g. StopOrder null in the baseline but set in Draft records [StopOrder]
            // alone.
            if (IsLeafProperty(property.PropertyType) || publishedValue is null || draftValue is null)
            {
                if (!AreJsonEquivalent(publishedValue, draftValue))
                {
                    changes.Add(propertyChain.ToArray());
                }
            }
            else
            {
                CollectChangedLeafProperties(property.PropertyType, publishedValue, draftValue, propertyChain, changes);
            }

            propertyChain.RemoveAt(propertyChain.Count - 1);
        }
    }

    /// <summary>
    /// Value types, strings, collections and any type outside the config's namespace are compared
    /// as whole values and never recursed into.
    /// </summary>
    private static bool IsLeafProperty(Type type)
    {
        return type.IsValueType
               || type == typeof(string)
               || typeof(IEnumerable).IsAssignableFrom(type)
               || !string.Equals(
                   type.Namespace,
                   typeof(TradeSettingsConfig).Namespace,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// Equality is by ordinal comparison of serialized text, so separate but structurally equal
    /// objects or collections count as unchanged.
    /// </summary>
    private static bool AreJsonEquivalent(object? left, object? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left is null || right is null)
        {
            return false;
        }

        var leftJson = JsonHelper.SerializeObjectByModelOrThrow(left);
        var rightJson = JsonHelper.SerializeObjectByModelOrThrow(right);
        return string.Equals(leftJson, rightJson, StringComparison.Ordinal);
    }
}
