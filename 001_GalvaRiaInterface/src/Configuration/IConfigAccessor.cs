/*
 * Gives typed access to configuration objects. Whole configs are read and written by type, single
 * properties are named by lambda expressions, and change callbacks are subscribed per property or
 * for several properties at once. Most calls have an overload or optional argument taking an
 * instance name, which addresses one of several copies of the same config type.
 */
using System.Linq.Expressions;

namespace GalvaRia.Interface.Configuration;

public interface IConfigAccessor
{
    T Get<T>(string? instanceName = null) where T : class;

    void Set<T>(T config, string? instanceName = null) where T : class;

    TValue GetProperty<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression) where TConfig : class;

    TValue GetProperty<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, string instanceName) where TConfig : class;

    void SetProperty<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, TValue value) where TConfig : class;

    void SetProperty<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, TValue value, string instanceName) where TConfig : class;

    /// <summary>
    /// Unsubscribe takes the same expression and callback delegate as Subscribe, so callers need to
    /// keep the delegate they registered in order to remove it.
    /// </summary>
    void Subscribe<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, Action callback) where TConfig : class;

    void Subscribe<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, Action callback, string instanceName) where TConfig : class;

    void Unsubscribe<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, Action callback) where TConfig : class;

    void Unsubscribe<TConfig, TValue>(Expression<Func<TConfig, TValue>> propertyExpression, Action callback, string instanceName) where TConfig : class;

    /// <summary>
    /// One callback covers several property expressions and receives a list of strings. It is
    /// removed by the delegate alone through UnsubscribeMany.
    /// </summary>
    void SubscribeMany<TConfig>(Action<IList<string>> callback, params Expression<Func<TConfig, object?>>[] propertyExpressions) where TConfig : class;

    void UnsubscribeMany(Action<IList<string>> callback);

    /// <summary>
    /// The instance name is required here, so eviction always targets one named copy of type T.
    /// </summary>
    void EvictInstance<T>(string instanceName) where T : class;
}
