/*
 * Gives typed access to configuration. Whole objects are read and written by type with an optional
 * instance name, single properties are selected by expression, and change callbacks can be
 * registered per property or for a group of properties. Each property member has one overload with
 * an instance name and one without.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace GalvaRia.Interface.Configuration;

public interface IConfigAccessor
{
    T Get<T>(string? instanceName = null) where T : class;

    void Set<T>(T config, string? instanceName = null) where T : class;

    /// <summary>
    /// The property is named by an expression such as c =&gt; c.Width rather than by a string, so
    /// renaming the property updates its callers.
    /// </summary>
    TValue GetProperty<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression) where TConfig : class;

    TValue GetProperty<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, string instanceName) where TConfig : class;

    void SetProperty<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, TValue value) where TConfig : class;

    void SetProperty<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, TValue value, string instanceName) where TConfig : class;

    void Subscribe<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, Action callback) where TConfig : class;

    void Subscribe<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, Action callback, string instanceName) where TConfig : class;

    /// <summary>
    /// Pass the same delegate instance that was given to Subscribe; a newly written lambda is a
    /// different delegate and may not match.
    /// </summary>
    void Unsubscribe<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, Action callback) where TConfig : class;

    void Unsubscribe<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, Action callback, string instanceName) where TConfig : class;

    void SubscribeMany<TConfig>(Action<IList<string>> callback, params Expression<Func<TConfig, object>>[] propertyExpressions) where TConfig : class;

    /// <summary>
    /// It takes only the callback, so the same delegate given to SubscribeMany is what identifies
    /// the subscription.
    /// </summary>
    void UnsubscribeMany(Action<IList<string>> callback);

    void EvictInstance<T>(string instanceName) where T : class;
}
