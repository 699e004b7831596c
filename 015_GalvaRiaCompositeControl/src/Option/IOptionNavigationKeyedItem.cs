namespace GalvaRia.CompositeControl.Option;

/// <summary>
/// 导航项的稳定身份。
/// 插件隔离以后，<see cref="object.Equals(object?)"/> 的类型判断会把不同框架定义的
/// 同名类型当作不同类型，因此相等判断必须改为基于键值。
/// </summary>
public interface IOptionNavigationKeyedItem
{
    /// <summary>
    /// Equal keys mean the same item, so hash codes must come from Key as well.
    /// </summary>
    string Key { get; }
}
