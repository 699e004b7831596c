/*
 * Turns lambdas such as x => x.Db.Port into dotted property paths ("Db.Port"), and walks such
 * paths over config objects or types by reflection to read a value, find its type or assign it.
 * Every step is limited to non-indexed properties with a public instance getter, and casts in the
 * lambda are ignored. Reading comes in a throwing form and a Try form that returns false instead;
 * the throwing members reject paths with empty segments before walking.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace GalvaRia.ServiceBase.Configuration;

/// <summary>
/// Config プロパティ式の解析とリフレクション読み取りを行います。
/// </summary>
internal static class ConfigExpressionHelper
{
    /// <summary>
    /// プロパティアクセス式を Config ルートからのドット区切りパスにします。
    /// </summary>
    internal static string GetPropertyPath<TConfig, TValue>(
        Expression<Func<TConfig, TValue>> propertyExpression)
    {
        ArgumentNullException.ThrowIfNull(propertyExpression);

        // Convert nodes are stripped so boxing lambdas such as x => (object?)x.Port, the form
        // SubscribeMany takes, resolve to the property.
        var expression = StripConvert(propertyExpression.Body);
        // x => x names the config root, which the empty string represents.
        if (ReferenceEquals(expression, propertyExpression.Parameters[0]))
        {
            return string.Empty;
        }

        // The chain is walked from the leaf back to the parameter, so the stack turns the names
        // into root-first order.
        var segments = new Stack<string>();
        while (expression is MemberExpression memberExpression)
        {
            // Fields, static properties, properties without a public getter, and indexers are all
            // rejected.
            if (memberExpression.Member is not PropertyInfo { GetMethod: { IsPublic: true, IsStatic: false } } property
                || property.GetIndexParameters().Length != 0)
            {
                throw new ArgumentException(
                    "Config expressions may contain only public instance properties.",
                    nameof(propertyExpression));
            }

            segments.Push(property.Name);
            if (memberExpression.Expression == null)
            {
                throw new ArgumentException(
                    "Config expressions must be rooted at their parameter.",
                    nameof(propertyExpression));
            }

            expression = StripConvert(memberExpression.Expression);
        }

        // Method calls, or a root other than the parameter such as a captured variable, end the
        // loop without reaching the parameter and are rejected here.
        if (!ReferenceEquals(expression, propertyExpression.Parameters[0])
            || segments.Count == 0)
        {
            throw new ArgumentException(
                "Config expressions must be property access chains rooted at their parameter.",
                nameof(propertyExpression));
        }

        // Example: x => x.Db.Port gives "Db.Port".
        return string.Join(".", segments);
    }

    /// <summary>
    /// Config オブジェクトから公開プロパティの値を取得します。
    /// </summary>
    internal static object? GetPropertyValue(object config, string propertyPath)
    {
        ArgumentNullException.ThrowIfNull(config);
        ValidatePropertyPath(propertyPath);

        object? current = config;
        var segments = propertyPath.Split('.');
        for (var i = 0; i < segments.Length; i++)
        {
            // Null can only be the previous segment's value, because config itself is non-null, so
            // segments[i - 1] always exists here.
            if (current == null)
            {
                throw new InvalidOperationException(
                    $"Property '{segments[i - 1]}' returned null; cannot continue through '{propertyPath}'.");
            }

            var property = GetReadableProperty(current.GetType(), segments[i], propertyPath);
            current = property.GetValue(current);
        }

        // A null final value is returned as null, unlike in TryGetPropertyValue.
        return current;
    }

    /// <summary>
    /// Config オブジェクトの指定プロパティを試行的に取得します。
    /// </summary>
    internal static bool TryGetPropertyValue(
        object? config,
        string propertyPath,
        out object? value)
    {
        value = null;
        // An empty path (the root) gives false here rather than the config itself.
        if (config == null || string.IsNullOrEmpty(propertyPath))
        {
            return false;
        }

        object? current = config;
        var segments = propertyPath.Split('.');
        for (var i = 0; i < segments.Length; i++)
        {
            var propertyName = segments[i];
            if (current == null)
            {
                return false;
            }

            // Applies the same property rule as GetReadableProperty but answers false instead of
            // throwing; the path is not validated, so an empty segment simply finds no property.
            var property = current.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
            if (property?.GetMethod is not ({ IsPublic: true, IsStatic: false }) || property.GetIndexParameters().Length != 0)
            {
                return false;
            }

            current = property.GetValue(current);
        }

        // A property holding null counts as not found, so callers cannot tell a null value from a
        // missing property.
        if (current == null)
        {
            return false;
        }

        value = current;
        return true;
    }

    /// <summary>
    /// 指定したプロパティパスの CLR 型を取得します。
    /// </summary>
    internal static Type GetPropertyType(Type configType, string propertyPath)
    {
        ArgumentNullException.ThrowIfNull(configType);
        ValidatePropertyPath(propertyPath);

        var current = configType;
        foreach (var propertyName in propertyPath.Split('.'))
        {
            // Follows declared property types only, so the members are looked up on the declared
            // type even if instances hold a subclass.
            current = GetReadableProperty(current, propertyName, propertyPath).PropertyType;
        }

        return current;
    }

    /// <summary>
    /// 指定プロパティパスの値を設定します。
    /// 公開ゲッターと公開セッターを持つインスタンス プロパティのみ対象です。
    /// パス途中の Null は暗黙生成せず、InvalidOperationException を投げます。
    /// </summary>
    /// <param name="config">設定インスタンス。Null 不可。</param>
    /// <param name="propertyPath">設定するプロパティのドット区切りパス。Null および空文字不可、空セグメント不可。</param>
    /// <param name="value">プロパティに設定する値。</param>
    /// <exception cref="ArgumentNullException">config が Null の場合。</exception>
    /// <exception cref="ArgumentException">propertyPath が Null、空、空セグメント、または指定型に存在しない場合。</exception>
    /// <exception cref="InvalidOperationException">読み取り専用プロパティ、または途中の値が Null の場合。</exception>
    internal static void SetPropertyValue(object config, string propertyPath, object? value)
    {
        ArgumentNullException.ThrowIfNull(config);
        ValidatePropertyPath(propertyPath);

        var segments = propertyPath.Split('.');
        object current = config;
        // Every segment but the last is read to reach the object that owns the target property.
        for (var i = 0; i < segments.Length - 1; i++)
        {
            var propertyName = segments[i];
            var property = GetReadableProperty(current.GetType(), propertyName, propertyPath);
            current = property.GetValue(current)
                      ?? throw new InvalidOperationException(
                          $"Property '{propertyName}' returned null; cannot continue through '{propertyPath}'.");
        }

        var targetName = segments[^1];
        var targetProperty = GetReadableProperty(current.GetType(), targetName, propertyPath);
        var setter = targetProperty.SetMethod;
        if (setter is not ({ IsPublic: true, IsStatic: false }))
        {
            throw new InvalidOperationException(
                $"Property '{targetName}' on type '{current.GetType().Name}' is read-only.");
        }

        // Null is refused for value types that are not Nullable<T>, such as int; int? and
        // reference types accept it.
        if (value == null
            && targetProperty.PropertyType.IsValueType
            && Nullable.GetUnderlyingType(targetProperty.PropertyType) == null)
        {
            throw new InvalidOperationException(
                $"Property '{targetName}' on type '{current.GetType().Name}' does not accept null.");
        }

        targetProperty.SetValue(current, value);
    }

    private static PropertyInfo GetReadableProperty(
        Type ownerType,
        string propertyName,
        string propertyPath)
    {
        var property = ownerType.GetProperty(
            propertyName,
            BindingFlags.Public | BindingFlags.Instance);
        // Write-only, static and indexed properties, and those with a non-public getter, are all
        // reported as not found.
        if (property?.GetMethod is not ({ IsPublic: true, IsStatic: false }) || property.GetIndexParameters().Length != 0)
        {
            throw new ArgumentException(
                $"Public instance property '{propertyName}' was not found on type '{ownerType.Name}' for path '{propertyPath}'.",
                nameof(propertyPath));
        }

        return property;
    }

    private static Expression StripConvert(Expression expression)
    {
        // Loops because nested casts such as (object)(long)x.Port produce stacked Convert nodes.
        while (expression is UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked } unary)
        {
            expression = unary.Operand;
        }

        return expression;
    }

    private static void ValidatePropertyPath(string propertyPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(propertyPath);
        // Example: "Db..Port", ".Db" and "Db." are rejected, while "Port" and "Db.Port" pass.
        if (propertyPath.StartsWith('.') || propertyPath.EndsWith('.')
            || propertyPath.Contains("..", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"Property path '{propertyPath}' contains an empty segment.",
                nameof(propertyPath));
        }
    }
}
