/*
 * Carries one indicator's changed settings as init-only values: parameters and line styles as JSON
 * text, plus a flag for applying them to all periods.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Interface.Chart;
using GalvaRia.Model.Indicator;
using SkiaSharp;

namespace GalvaRia.Widgets.Chart;

public sealed class IndicatorSettingChange
{
	/// <summary>
	/// Each string defaults to empty rather than null, so an instance built without these
	/// properties still yields non-null strings.
	/// </summary>
	public string IndicatorId { get; init; } = string.Empty;
	public string ParamsJson { get; init; } = string.Empty;
	public string LineStylesJson { get; init; } = string.Empty;
	public bool ApplyToAllPeriods { get; init; }
}
