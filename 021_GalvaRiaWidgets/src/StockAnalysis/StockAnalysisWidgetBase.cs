/*
 * Runs the shared lifecycle of stock-analysis widgets. Subclasses supply BuildRows to lay out the
 * rows and LoadAsync to fetch data for the selected security. StartDataFeed starts a 30-second
 * timer and calls Refresh. Each Refresh cancels the previous request, starts subscriptions and
 * launches a new load, whose token source is kept in _request. IsCurrent tells a load whether its
 * result still applies, and failure reporting relies on it. Setting security stops the feed and
 * rebuilds the rows, and a change of server date also triggers a rebuild.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets.StockAnalysis
{
	public abstract partial class StockAnalysisWidgetBase : Widget, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelRefreshable
	{
		protected readonly FxStackPanel _rows = new();
		/// <summary>
		/// The bad placeholder stays until a real security is set, and Refresh skips loading while
		/// it is there.
		/// </summary>
		protected Security _security = Security.BadSecurity;
		/// <summary>
		/// Holds the server date the rows were built for. Refresh rebuilds the rows when this date
		/// changes.
		/// </summary>
		protected DateTime _displayDate;
		private readonly DispatcherTimer _timer = new()
		{
			Interval = TimeSpan.FromSeconds(30),
		};
		/// <summary>
		/// Holds the token source of the one in-flight load, and is null when no load is running.
		/// </summary>
		private CancellationTokenSource? _request;
		private bool _active;
		private bool _disposed;
		private FxGrid? _analysisStatusHost;
		private FxTextBlock? _analysisStatus;
		private FxButton? _analysisRetry;
		private readonly List<FxPopover> _analysisPopovers = new();

		protected StockAnalysisWidgetBase()
		{
			Padding = new Thickness(0);
			BorderThickness = new Thickness(0);
			this.SetBackgroundKey("Brush.SurfaceSecondary");
			var scrollViewer = new FxScrollViewer
			{
				Content = _rows,
				CornerRadius = new CornerRadius(0),
				BorderThickness = new Thickness(0),
				HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
			};
			scrollViewer.SetBackgroundKey("Brush.SurfaceSecondary");
			Content = scrollViewer;
			_timer.Tick += (_, _) =>
			{
				// A tick refreshes only when no load is pending, so a slow load is not restarted
				// every 30 seconds.
				if (_request is null)
				{
					Refresh();
				}
			};
		}

		public Security security
		{
			get => _security;
			set
			{
				if (_disposed || _security == value)
				{
					return;
				}

				// Stopping first cancels the old request and subscriptions before the rows are
				// rebuilt for the new security.
				StopDataFeed();
				_security = value;
				Rebuild();
				RestartDataFeed();
			}
		}

		protected abstract void BuildRows();
		/// <summary>
		/// LoadAsync receives the source itself rather than only its token, so it can pass the
		/// source to IsCurrent.
		/// </summary>
		protected abstract Task LoadAsync(Security selected, CancellationTokenSource request);

		protected void InitializeWidget()
		{
			Rebuild();
		}

		private void Rebuild()
		{
			// The popovers belong to buttons in rows that are about to be cleared, so they are
			// detached and forgotten here.
			CloseAnalysisPopovers(true);
			_rows.Children.Clear();
			_displayDate = DateTimeService.ServerTime.Date;
			// An unsupported security gets only the status row, and BuildRows is not called.
			if (!Security.IsNullOrBad(_security) && !SupportsStockAnalysis(_security))
			{
				AddAnalysisStatus();
				return;
			}
			BuildRows();
		}

		protected virtual bool NeedsRefresh => true;
		protected virtual void ResetLoadedState() { }
		protected virtual void StartSubscriptions() { }
		protected virtual void StopSubscriptions() { }
		protected virtual void DisposeSubscriptions() { }
		protected virtual void OnLoadFailed() { }

		protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize) => false;

		public override void StartDataFeed()
		{
			// The _active flag makes repeated calls harmless. A detached or hidden widget does not
			// start.
			if (_disposed || _active || !this.IsAttachedToVisualTree() || !IsEffectivelyVisible)
			{
				return;
			}

			_active = true;
			_timer.Start();
			Refresh();
		}

		public override void StopDataFeed()
		{
			_active = false;
			_timer.Stop();
			// _request is cleared before Cancel so the cancelled load fails the ReferenceEquals
			// checks, both in IsCurrent and in its finally block.
			var request = _request;
			_request = null;
			request?.Cancel();
			StopSubscriptions();
			// Popovers are closed but stay registered, because the rows are kept.
			CloseAnalysisPopovers();
		}

		protected bool IsActive(Security selected) => !_disposed && _active && _security == selected && this.IsAttachedToVisualTree() && IsEffectivelyVisible;
		protected bool IsCurrent(Security selected, CancellationTokenSource request) =>
			IsActive(selected) && !request.IsCancellationRequested && ReferenceEquals(_request, request);

		protected void Refresh()
		{
			if (!IsActive(_security) || Security.IsNullOrBad(_security))
			{
				return;
			}

			// When the server date has moved on since the last build, the rows are rebuilt before
			// loading.
			if (_displayDate != DateTimeService.ServerTime.Date)
			{
				Rebuild();
			}
			if (!SupportsStockAnalysis(_security) || !NeedsRefresh)
			{
				return;
			}

			var previous = _request;
			_request = null;
			previous?.Cancel();
			StartSubscriptions();
			var request = new CancellationTokenSource();
			_request = request;
			// The load runs fire-and-forget. LoadObservedAsync catches every exception, so no task
			// fault goes unobserved.
			_ = LoadObservedAsync(_security, request);
		}

		private async Task LoadObservedAsync(Security selected, CancellationTokenSource request)
		{
			try
			{
				await LoadAsync(selected, request);
			}
			catch (OperationCanceledException)
			{
				// 新选品、旧任务取消或页面隐藏都不是用户可见错误。
			}
			catch (Exception ex)
			{
				// Only the current load shows the retry status, but every failure is logged.
				if (IsCurrent(selected, request))
				{
					ShowAnalysisStatus("读取失败，请重试", retry: true);
					OnLoadFailed();
				}
				LogHelper.Quote.LogError($"[{GetType().Name}] 读取失败: {ex}");
			}
			finally
			{
				// A newer Refresh may already have replaced _request, so this load clears only its
				// own entry. It always disposes the source it was handed.
				if (ReferenceEquals(_request, request))
				{
					_request = null;
				}
				request.Dispose();
			}
		}

		protected static FxTextBlock Text(string text, string color)
		{
			var control = new FxTextBlock
			{
				Text = text,
				VerticalAlignment = VerticalAlignment.Center,
				TextWrapping = TextWrapping.Wrap,
			};
			control.SetFontSizeKey(FontKeys.Smaller);
			control.SetForegroundKey(color);
			return control;
		}

		// 行情数值必须固定使用数字字体，不能随组件普通文本设计系统变化。
		protected static FxTextBlock NumberText(string text, string color)
		{
			var control = Text(text, color);
			// Marking the font family as preserved keeps the theme binder from replacing the
			// number font bound below.
			FxComponentThemeBinder.SetPreserveFontFamilyBinding(control, true);
			control.Bind(TextBlock.FontFamilyProperty,
				new DynamicResourceExtension(FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")));
			return control;
		}

		public override void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			// The flag is set first, so StartDataFeed and the security setter both refuse to act
			// from here on.
			_disposed = true;
			StopDataFeed();
			DisposeSubscriptions();
			CloseAnalysisPopovers(true);
			base.Dispose();
		}

	}
}
