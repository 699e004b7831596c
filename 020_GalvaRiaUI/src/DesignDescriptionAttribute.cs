using System;

namespace GalvaRia.UI;

/// <summary>
/// Short design-system name of a component, shown beside its <see cref="System.ComponentModel.DescriptionAttribute"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class DesignDescriptionAttribute : Attribute
{
    public DesignDescriptionAttribute(string description)
    {
        Description = description;
    }

    public string Description { get; }
}
