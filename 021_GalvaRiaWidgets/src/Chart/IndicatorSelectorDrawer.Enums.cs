/*
 * Declares the drawer's nested enumerations: kinds of list rows, per-item actions, primary library
 * tabs, source filters and presentation modes. It also holds a partial declaration of the record
 * for item action state.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using GalvaRia.Model.Indicator;
using GalvaRia.UI;
using SkiaSharp;

namespace GalvaRia.Widgets.Chart;

public partial class IndicatorSelectorDrawer : Grid
{
	private enum IndicatorListEntryKind
	{
		SectionHeader,
		Indicator,
		EmptyState
	}

	/// <summary>
	/// Internal rather than private, so other code in the assembly can name these actions; the
	/// row-kind, tab and filter enums stay private to the drawer.
	/// </summary>
	internal enum IndicatorItemAction
	{
		Edit,
		Delete,
		ViewSource,
		Settings,
		Uninstall,
		Backtest,
		RemoveFavorite,
		ToggleFavorite,
		Sort
	}

	private enum IndicatorLibraryPrimaryTab
	{
		Favorite,
		Indicator
	}

	private enum IndicatorLibrarySourceFilter
	{
		All,
		Custom,
		System,
		Square
	}

	internal enum IndicatorSelectorPresentationMode
	{
		ChartLibrary,
		EditorPicker
	}

	internal sealed partial record IndicatorItemActionState;
}
