using System;

namespace GalvaRia.UI;

/// <summary>
/// Design-system record of a component: its type name, maturity level, the functions it covers and
/// the style rule ids it follows.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class AchievementAttribute : Attribute
{
    public string ComponentType { get; set; } = string.Empty;

    public int AchievementLevel { get; set; }

    public string[] FunctionList { get; set; } = [];

    public string[] StyleList { get; set; } = [];
}
