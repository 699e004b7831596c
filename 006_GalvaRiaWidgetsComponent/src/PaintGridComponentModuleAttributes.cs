namespace GalvaRia.Widgets.Component;

/// <summary>
/// Marks a module as the outside provider of a view for the given control type under the named
/// grid modules.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class OutsideViewableAttribute(Type controlType, Type moduleType, params string[] moduleNames) : Attribute
{
    public Type ControlType { get; } = controlType;
    public Type ModuleType { get; } = moduleType;
    public string[] ModuleNames { get; } = moduleNames;
}

/// <summary>
/// Marks a module as handling quote responses for the given control type under the named grid
/// modules.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class OutsideQuoteResponseHandleAttribute(Type controlType, Type moduleType, params string[] moduleNames) : Attribute
{
    public Type ControlType { get; } = controlType;
    public Type ModuleType { get; } = moduleType;
    public string[] ModuleNames { get; } = moduleNames;
}

/// <summary>
/// Marks a module as serving block security requests for the given control type under the named
/// grid modules.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class OutsideBlockSecurityRequestAttribute(Type controlType, Type moduleType, params string[] moduleNames) : Attribute
{
    public Type ControlType { get; } = controlType;
    public Type ModuleType { get; } = moduleType;
    public string[] ModuleNames { get; } = moduleNames;
}

/// <summary>
/// Names the control type whose view metadata a module describes.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class OutsideViewMetaDataAttribute(Type controlType) : Attribute
{
    public Type ControlType { get; } = controlType;
}
