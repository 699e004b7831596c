/*
 * Builds the status row, section headings, icon buttons, help popovers and dividers that
 * stock-analysis widgets place into the _rows stack. The status row holds a message and a retry
 * button. ShowAnalysisStatus updates that row and does nothing until AddAnalysisStatus has created
 * it. The retry button and the DIY panel refresh both go through RefreshFromUser, which clears
 * loaded state and then calls Refresh. Help popovers are collected in _analysisPopovers so that
 * CloseAnalysisPopovers can close them and, when releasing, detach and forget them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Model;
namespace GalvaRia.Widgets.StockAnalysis
{
	public abstract partial class StockAnalysisWidgetBase
	{
		/// <summary>
		/// Rebuild, Refresh and RefreshFromUser all use this check to skip building or loading for
		/// a security the business service does not support.
		/// </summary>
		protected static bool SupportsStockAnalysis(Security security) => GalvaRia.Business.StockAnalysis.StockAnalysisService.SupportsSecurity(security);

		protected void AddAnalysisStatus()
		{
			// The text starts empty, and the ShowAnalysisStatus call at the end of this method
			// then sets both the text and the row's visibility.
			_analysisStatus = Text(string.Empty, "Brush.TextSecondary");
			_analysisRetry = new FxButton
			{
				Content = "重试",
				Variant = GalvaRiaButtonVariant.Ghost,
				Size = GalvaRiaControlSize.Small,
			};
			_analysisRetry.Click += (_, _) => RefreshFromUser();

			// The message fills the star column 0 and the retry button sits in the Auto column 1.
			_analysisStatusHost = new FxGrid
			{
				ColumnDefinitions = new("*,Auto"),
				MinHeight = 28,
			};
			_analysisStatusHost.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);
			_analysisStatusHost.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginSm, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginSm);
			_analysisStatusHost.Children.Add(_analysisStatus);
			Grid.SetColumn(_analysisRetry, 1);
			_analysisStatusHost.Children.Add(_analysisRetry);
			_rows.Children.Add(_analysisStatusHost);
			// A real but unsupported security gets the unsupported-market text. Any other case,
			// including the bad placeholder security, shows the loading text.
			ShowAnalysisStatus(!Security.IsNullOrBad(_security) && !SupportsStockAnalysis(_security)
				? "当前市场暂不支持此项数据"
				: "正在加载…");
		}

		// DIY“刷新模块”入口：清空已加载状态后立即重新拉取该模块的数据。
		void GalvaRia.Interface.DiyPage.IDiyPanelRefreshable.RefreshPanel() => RefreshFromUser();

		private void RefreshFromUser()
		{
			// These are the same gates Refresh applies, plus the support check, so a retry on an
			// inactive or unsupported widget leaves subclass state untouched.
			if (!IsActive(_security) || Security.IsNullOrBad(_security) || !SupportsStockAnalysis(_security))
			{
				return;
			}
			// Subclass state is reset before Refresh, so the reload starts from nothing instead of
			// reusing earlier results.
			ResetLoadedState();
			ShowAnalysisStatus("正在加载…");
			Refresh();
		}

		protected void ShowAnalysisStatus(string text, bool retry = false)
		{
			// This is a no-op until AddAnalysisStatus has created all three controls, for example
			// in a widget whose rows never add the status row.
			if (_analysisStatus is null || _analysisStatusHost is null || _analysisRetry is null)
			{
				return;
			}

			_analysisStatus.Text = text;
			// Passing empty text hides the whole row, retry button included, whatever the retry
			// flag is.
			_analysisStatusHost.IsVisible = text.Length > 0;
			_analysisRetry.IsVisible = retry;
		}

		/// <summary>
		/// Builds a heading row. With inlineAction the columns are Auto,Auto,*, so the action sits
		/// right after the title with a 4-pixel gap. Otherwise the columns are *,Auto and the
		/// action is pushed to the right edge. leftMarginMetric replaces only the left margin key.
		/// </summary>
		protected static FxGrid AnalysisHeading(string title, Control? action = null, bool emphasized = false,
			bool inlineAction = false, string? leftMarginMetric = null)
		{
			var grid = new FxGrid
			{
				ColumnDefinitions = new(inlineAction ? "Auto,Auto,*" : "*,Auto"),
				MinHeight = 28,
			};
			grid.SetMarginMetrics(leftMarginMetric ?? ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone,
				ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone);
			var heading = Text(title, "Brush.TextPrimary");
			if (emphasized)
			{
				// The medium weight is read from the theme fonts inside BindThemeTokens rather
				// than being set once as a fixed value.
				heading.BindThemeTokens(() => heading.FontWeight = (FontWeight)(int)Themes.Fonts[FontWeightKeys.Medium]);
			}
			grid.Children.Add(heading);
			if (action is not null)
			{
				action.VerticalAlignment = VerticalAlignment.Center;
				if (inlineAction)
				{
					action.Margin = new Thickness(4, 0, 0, 0);
				}
				Grid.SetColumn(action, 1);
				grid.Children.Add(action);
			}
			return grid;
		}

		/// <summary>
		/// Returns an icon-only 16×16 button. Because it has no visible text, the title serves as
		/// both its accessibility name and its tooltip.
		/// </summary>
		protected static FxButton AnalysisIcon(string key, string title)
		{
			var button = new FxButton
			{
				Variant = GalvaRiaButtonVariant.TextPrimary,
				IconKey = key,
				IconSize = 12,
				MinWidth = 16,
				Width = 16,
				MinHeight = 16,
				Height = 16,
				Padding = new Thickness(0),
			};
			Avalonia.Automation.AutomationProperties.SetName(button, title);
			ToolTip.SetTip(button, title);
			return button;
		}

		protected FxButton AnalysisHelp(string title, string body)
		{
			var button = AnalysisIcon(IconKeys.CommonInfo, title);
			button.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
			var content = Text(body, "Brush.TextSecondary");
			// Long help text wraps at 300 pixels wide instead of stretching the popover.
			content.MaxWidth = 300;
			content.Focusable = true;
			content.FocusAdorner = null;
			var popup = new FxPopover
			{
				PlacementTarget = button,
				Placement = PlacementMode.BottomEdgeAlignedRight,
				ShouldUseOverlayLayer = true,
				HeaderText = title,
				PopoverContent = content,
			};
			((ISetLogicalParent)popup).SetParent(button);
			// Each click toggles the popover, so a second click closes it.
			button.Click += (_, _) => popup.IsOpen = !popup.IsOpen;
			// The popover is registered so that StopDataFeed, Rebuild and Dispose can close it
			// later.
			_analysisPopovers.Add(popup);
			return button;
		}

		/// <summary>
		/// Without release, popovers are only closed and stay registered, which is what
		/// StopDataFeed does. With release, their logical parent is also cleared and the list is
		/// emptied, which Rebuild and Dispose do before the buttons are discarded.
		/// </summary>
		protected void CloseAnalysisPopovers(bool release = false)
		{
			foreach (var popup in _analysisPopovers)
			{
				popup.IsOpen = false;
				if (release)
				{
					((ISetLogicalParent)popup).SetParent(null);
				}
			}
			if (release)
			{
				_analysisPopovers.Clear();
			}
		}

		protected static FxBorder AnalysisDivider()
		{
			var divider = new FxBorder
			{
				Height = 1,
				IsHitTestVisible = false,
			};
			divider.SetMarginMetrics(ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd, "-1");
			divider.SetBackgroundKey("Brush.Divider08");
			return divider;
		}
	}
}
