/*
 * Styles the shell window's context menus. ConfigureWorkbenchMenu sets spacing, theme-keyed colors
 * and font size on an FxContextMenu, and adds a tinted drop shadow to the menu's surface once its
 * template is applied. It also adds menu-local styles for items classed as workbench actions.
 * ApplyMoreMenuHostStyles strips background, padding, borders, icons, chevron and gesture text
 * from items classed as panel hosts, so their header fills the row. MarketMenuIcon maps a market
 * id to an icon key. Every style goes into the given menu's own Styles, so it affects only that
 * menu.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using GalvaRia.Interface.Settings;
using GalvaRia.UI;
using System.Linq;
using System.Runtime.CompilerServices;
using ControlExtension = GalvaRia.UI.ControlExtension;
using GridLength = Avalonia.Controls.GridLength;
using Panel = Avalonia.Controls.Panel;
using ThemeMetricExtension = GalvaRia.UI.ThemeMetricExtension;

namespace GalvaRia.Product.Shell
{
	public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, ISystemSettingsHost
	{
		private static void ConfigureWorkbenchMenu(FxContextMenu menu)
		{
			menu.Padding = new(0);
			menu.CornerRadius = new(8);
			// Clipping is turned off so anything drawn past the menu's edge, such as the shadow
			// added below, is not cut off.
			menu.ClipToBounds = false;
			menu.SetBackgroundKey("Brush.Menu.Background");
			menu.SetBorderBrushKey("Brush.Border12");
			menu.SetForegroundKey("Brush.TextSecondary");
			menu.SetFontSizeKey(FontKeys.Normal);
			// This handler is subscribed before the shadow lambda, so it runs first on each
			// template application.
			menu.TemplateApplied += OnShellMenuTemplateApplied;
			menu.TemplateApplied += (_, _) =>
			{
				// Only the first Border among the menu's direct visual children gets the shadow;
				// if there is none, the menu keeps its default surface.
				if (menu.GetVisualChildren().OfType<Border>().FirstOrDefault() is not { } surface) return;

				surface.CornerRadius = new(8);
				// The shadow is built inside a callback bound to the Brush.ShadowMd token. It
				// keeps that color's RGB but forces alpha to 153 of 255, about 60% opacity. The
				// blur radius reuses TabCloseWidth.
				surface.BindThemeTokens(() =>
				{
					Color shadow = AiShellThemeResources.GetColor("Brush.ShadowMd");
					surface.BoxShadow = new(new BoxShadow
					{
						OffsetY = 8,
						Blur = TabCloseWidth,
						Color = Color.FromArgb(153, shadow.R, shadow.G, shadow.B),
					});
				}, "Brush.ShadowMd");
			};
			// Zeroing the items presenter margin matches the zero menu padding, so items reach the
			// menu's edges.
			menu.Styles.Add(new Style(x => x.OfType<ContextMenu>().Template().OfType<ItemsPresenter>().Name("PART_ItemsPresenter"))
			{
				Setters =
				{
					new Setter(Layoutable.MarginProperty, new Thickness(0)),
				},
			});
			// Action items get 12 horizontal padding, a 34 minimum height and no background of
			// their own.
			menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("ai-workbench-menu-action"))
			{
				Setters =
				{
					new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0)),
					new Setter(Layoutable.MinHeightProperty, 34d),
					new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
				},
			});
			// The square layout root applies only when an item has both the transparent-popup
			// class and the action class.
			menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("fx-avalonia-popup-contextMenu-transparent").Class("ai-workbench-menu-action").Template().OfType<Border>().Name("PART_LayoutRoot"))
			{
				Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(0)) }
			});
		}

		private static void ApplyMoreMenuHostStyles(FxContextMenu menu)
		{
			menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("fx-context-menu-panel-host"))
			{
				Setters =
				{
					new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
					new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
				},
			});
			// Keeping the background transparent on pointer-over stops the host row from showing a
			// hover highlight.
			menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("fx-context-menu-panel-host").Class(":pointerover"))
			{
				Setters = { new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent) },
			});
			menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("fx-context-menu-panel-host").Template().OfType<Border>().Name("PART_LayoutRoot"))
			{
				Setters =
				{
					new Setter(Border.BackgroundProperty, Brushes.Transparent),
					new Setter(Border.CornerRadiusProperty, new CornerRadius(0)),
					new Setter(Decorator.PaddingProperty, new Thickness(0)),
					new Setter(Border.BorderThicknessProperty, new Thickness(0)),
				},
			});
			// One style is added per state, and each selector captures its own state value. The
			// selector needs both the transparent-popup class and the panel-host class.
			foreach (string state in new[] { ":pointerover", ":selected" })
			{
				menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("fx-avalonia-popup-contextMenu-transparent").Class("fx-context-menu-panel-host").Class(state).Template().OfType<Border>().Name("PART_LayoutRoot"))
				{
					Setters =
					{
						new Setter(Border.BackgroundProperty, Brushes.Transparent),
						new Setter(Border.CornerRadiusProperty, new CornerRadius(0)),
						new Setter(Border.BorderThicknessProperty, new Thickness(0)),
					},
				});
			}
			// Stretching the header presenter lets the hosted content span the full row width.
			menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("fx-context-menu-panel-host").Template().OfType<ContentPresenter>().Name("PART_HeaderPresenter"))
			{
				Setters = { new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch) },
			});
			// Hiding the toggle icon alone would keep its space, so width, min width and margin
			// are also zeroed to free the column.
			menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("fx-context-menu-panel-host").Template().OfType<ContentControl>().Name("PART_ToggleIconPresenter"))
			{
				Setters =
				{
					new Setter(Visual.IsVisibleProperty, false),
					new Setter(Layoutable.WidthProperty, 0d),
					new Setter(Layoutable.MinWidthProperty, 0d),
					new Setter(Layoutable.MarginProperty, new Thickness(0)),
				},
			});
			// The regular icon presenter is collapsed the same way as the toggle icon.
			menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("fx-context-menu-panel-host").Template().OfType<ContentControl>().Name("PART_IconPresenter"))
			{
				Setters =
				{
					new Setter(Visual.IsVisibleProperty, false),
					new Setter(Layoutable.WidthProperty, 0d),
					new Setter(Layoutable.MinWidthProperty, 0d),
					new Setter(Layoutable.MarginProperty, new Thickness(0)),
				},
			});
			// The submenu chevron is collapsed too, so a host row shows only its content.
			menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("fx-context-menu-panel-host").Template().OfType<Avalonia.Controls.Shapes.Path>().Name("PART_ChevronPath"))

			{
				Setters =
				{
					new Setter(Visual.IsVisibleProperty, false),
					new Setter(Layoutable.WidthProperty, 0d),
					new Setter(Layoutable.MinWidthProperty, 0d),
					new Setter(Layoutable.MarginProperty, new Thickness(0)),
				},
			});
			// Gesture text is collapsed so no shortcut column is kept on the right.
			menu.Styles.Add(new Style(x => x.OfType<MenuItem>().Class("fx-context-menu-panel-host").Template().OfType<TextBlock>().Name("PART_InputGestureText"))
			{
				Setters =
				{
					new Setter(Visual.IsVisibleProperty, false),
					new Setter(Layoutable.WidthProperty, 0d),
					new Setter(Layoutable.MinWidthProperty, 0d),
					new Setter(Layoutable.MarginProperty, new Thickness(0)),
				},
			});
		}

		/// <summary>
		/// For example, "market.hk" maps to the compass icon. Any unlisted id falls back to the
		/// line chart, the same icon as "market.stock".
		/// </summary>
		private static string MarketMenuIcon(string id)
			=> id switch
			{
				"market.watchlist" => IconKeys.CommonStar,
				"market.stock" => IconKeys.CommonLineChart,
				"market.hs" => IconKeys.CommonBarChart,
				"market.hk" or "market.us" or "market.uk" or "market.global" => IconKeys.CommonCompass,
				"market.custom" or "market.extended" => IconKeys.CommonViewGrid,
				"market.discover" => IconKeys.CommonSearch,
				_ => IconKeys.CommonLineChart,
			};
	}
}
