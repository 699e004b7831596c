/*
 * Provides the shared base for chart drawing controls. It owns the plot-area layout, the price
 * axis, the theme adapter and the renderers, and it keeps the main-chart indicator registry:
 * formula engines and special indicator plugins, their display order and which of them are left
 * out of the price axis. Every redraw request goes through RequestRefresh, which can be suppressed
 * and accumulated. When it runs, it marks geometry dirty, invalidates the visual and raises
 * InteractionLayerChanged. Attaching to the visual tree creates the indicator image cache and
 * subscribes to theme and display-settings events, and detaching undoes all of it. Pointer helpers
 * handle splitter hover and drag between panels, and they apply plugin cursors while remembering
 * the cursor each one replaces.
 */
using Avalonia.VisualTree;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.UI;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// チャート描画コントロールの基底クラス。
/// OHLC パネル、価格軸、インジケータ折れ線の独自描画を担います。
/// グリッド・軸目盛り描画は GridRenderer / AxisRenderer に委譲しています。
/// </summary>
public abstract class ChartDrawingControlBase : Avalonia.Controls.Control, IInteractionOverLayerHost, IChartIndicatorSurface
{
    #region フィールド
    /// <summary>パネル境界のヒット判定に使う高さ</summary>
    private const double PanelSplitterHitThickness = 8d;
    /// <summary>パネル境界ドラッグ時の各パネル最小高さ</summary>
    private const double MinimumPanelPlotHeight = 48d;

    /// <summary>
    /// Element whose Cursor currently holds a plugin-requested cursor. A non-null value means an
    /// override is in effect. SetDrawingPluginCursor sets it and RestoreDrawingPluginMovedCursor
    /// clears it.
    /// </summary>
    private Avalonia.Input.InputElement? _drawingPluginCursorTarget;
    /// <summary>
    /// Cursor the target had before the plugin override, written back on restore.
    /// </summary>
    private Avalonia.Input.Cursor? _drawingPluginCursorPrevious;
    /// <summary>
    /// Interceptor that produced the current override, queried again by RefreshDrawingPluginCursor.
    /// </summary>
    private IPointerInputInterceptor? _drawingPluginCursorInterceptor;

    /// <summary>
    /// Exists only while the control is attached to the visual tree. While it is null, image status
    /// queries return None.
    /// </summary>
    private IndicatorImageCache? _indicatorImages;

    // ===== 共通描画コンポーネント =====

    /// <summary>プラグインホストインスタンス</summary>
    protected readonly ChartPluginHost _pluginHost = new ChartPluginHost();
    /// <summary>サブチャート管理</summary>
    protected readonly SubChartManager _subChartManager;
    /// <summary>プロット領域管理（メイン + サブ）</summary>
    protected readonly PlotArea _plotArea = new PlotArea();
    /// <summary>価格軸レンジ管理</summary>
    protected readonly YAxis _yPriceAxis = new YAxis();
    /// <summary>グリッド/テーマ解決</summary>
    protected readonly ChartThemeAdapter _theme = new ChartThemeAdapter();
    /// <summary>グリッド描画エンジン</summary>
    protected readonly GridRenderer _gridRenderer = new GridRenderer();
    /// <summary>軸ラベル描画エンジン</summary>
    protected readonly AxisRenderer _axisRenderer = new AxisRenderer();
    /// <summary>数式線描画エンジン</summary>
    protected readonly FormulaRenderer _formulaRenderer = new FormulaRenderer();

    /// <summary>登録済みメインチャート計算式リスト。 String:IndicatorId, FormulaEngine, FormulaResult</summary>
    protected readonly Dictionary<string, (FormulaEngine Engine, FormulaResult? Result)> _mainIndicators = new();
    /// <summary>登録済みメインチャート特殊指標リスト。 String:IndicatorId, ISpecialIndicatorPlugin</summary>
    protected readonly Dictionary<string, ISpecialIndicatorPlugin> _mainSpecialIndicators = new();
    /// <summary>
    /// Stored as an exclusion set, so any id not in it counts toward the price axis range. Ids are
    /// compared ordinally.
    /// </summary>
    private readonly HashSet<string> _mainIndicatorsExcludedFromPriceAxis = new(StringComparer.Ordinal);
    /// <summary>
    /// Display order of both formula and special indicators. The add paths check
    /// IsMainIndicatorActive first, so an id enters this list at most once.
    /// </summary>
    private readonly List<string> _mainIndicatorOrder = new();

    /// <summary>
    /// レイアウト再計算が必要かどうか。
    /// </summary>
    protected bool _isGeometryDirty = true;

    /// <summary>
    /// 背景・パネル枠などの装飾再描画が必要かどうか。
    /// </summary>
    protected bool _isDecorationDirty = true;

    /// <summary>最後に描画を行った時点のコントロールサイズ</summary>
    protected Avalonia.Size _lastRenderSize;

    /// <summary>背景・グリッド・軸線の静的レイヤ</summary>
    protected Avalonia.Media.DrawingGroup? _backgroundLayerCache;

    /// <summary>OHLC・線対象インジケータの差分更新レイヤ</summary>
    protected Avalonia.Media.DrawingGroup? _overlayLayerCache;

    /// <summary>クロスヘア表示フラグ</summary>
    private protected bool IsCrosshairDisplayEnabled { get; set; } = true;
    /// <summary>
    /// While true, RequestRefresh only accumulates flags into _suppressedInvalidation instead of
    /// acting on them.
    /// </summary>
    private bool _isRefreshSuppressed;
    private ChartInvalidationKind _suppressedInvalidation;
    /// <summary>
    /// Splitter index under the pointer, or -1 for none; it drives the hover brush in
    /// DrawPanelSplitters.
    /// </summary>
    private int _hoveredPanelSplitterIndex = -1;
    /// <summary>
    /// Splitter index being dragged, or -1 when no drag is active.
    /// </summary>
    private int _draggedPanelSplitterIndex = -1;
    /// <summary>
    /// Pointer Y at drag start. Each move computes its offset from here rather than from the
    /// previous move.
    /// </summary>
    private double _panelSplitterDragStartY;
    /// <summary>
    /// Snapshot of the panel ratios at drag start. Every move resizes from this snapshot, so small
    /// moves do not add up rounding drift.
    /// </summary>
    private double[]? _panelSplitterDragStartRatios;
    /// <summary>
    /// Cursors are static and shared by all instances. ResolveDrawingCursor maps requested types
    /// onto them.
    /// </summary>
    private static readonly Avalonia.Input.Cursor PanelSplitterCursor = new(Avalonia.Input.StandardCursorType.SizeNorthSouth);
    private static readonly Avalonia.Input.Cursor DefaultChartCursor = new(Avalonia.Input.StandardCursorType.Arrow);
    private static readonly Avalonia.Input.Cursor DrawingCrossCursor = new(Avalonia.Input.StandardCursorType.Cross);
    /// <summary>
    /// SizeAll requests resolve to this DragMove cursor, not to a SizeAll cursor.
    /// </summary>
    private static readonly Avalonia.Input.Cursor DrawingMoveCursor = CreateDrawingMoveCursor();
    private static readonly Avalonia.Input.Cursor DrawingHoverCursor = new(Avalonia.Input.StandardCursorType.Hand);
    private static readonly Avalonia.Input.Cursor DrawingHorizontalResizeCursor = new(Avalonia.Input.StandardCursorType.SizeWestEast);
    private static readonly Avalonia.Input.Cursor DrawingVerticalResizeCursor = new(Avalonia.Input.StandardCursorType.SizeNorthSouth);
    private static readonly Avalonia.Input.Cursor DrawingDisabledCursor = new(Avalonia.Input.StandardCursorType.No);

    /// <summary>
    /// The default value means no button is held; IsPointerPressed depends on this.
    /// </summary>
    private protected ChartPointerState _pointerState;
    /// <summary>
    /// Holds crosshair position, display mode and suppression. The two properties below only
    /// forward to it.
    /// </summary>
    private protected readonly CrosshairViewModel _crosshairVM = new();
    protected Avalonia.Point _pressedPoint;
    protected Avalonia.Point _crosshairPos
    {
        get => _crosshairVM.Position;
        set => _crosshairVM.Position = value;
    }
    private protected CrosshairDisplayMode _crosshairMode
    {
        get => _crosshairVM.Mode;
        set => _crosshairVM.Mode = value;
    }

    /// <summary>ポインタ押下中かどうか</summary>
    private protected bool IsPointerPressed => _pointerState != default(ChartPointerState);

    /// <summary>クロスヘアが有効かどうか</summary>
    private protected bool IsCrosshairEnabled => _crosshairMode != default(CrosshairDisplayMode);

    /// <summary>クロスヘアが表示状態かどうか</summary>
    private protected bool HasVisibleCrosshair => _crosshairMode == CrosshairDisplayMode.Visible;

    /// <summary>クロスヘアを実際に描画できるかどうか</summary>
    private protected bool HasRenderableCrosshair => HasVisibleCrosshair && !_crosshairVM.IsDisplaySuppressed;

    /// <summary>インタラクションレイヤの再描画が必要になったときに発生します。</summary>
    public event EventHandler? InteractionLayerChanged;

    /// <summary>
    /// The splitter highlight is drawn with the decoration, so the decoration flag is set before a
    /// refresh of all layers is requested.
    /// </summary>
    private void MarkPanelSplitterChromeDirty()
    {
        _isDecorationDirty = true;
        RequestRefresh(ChartInvalidationKind.AllLayers);
    }

    // ===== 共通属性 =====
    /// <summary>
    /// コンテキスト メニュー。
    /// </summary>
    protected UI.FxContextMenu? _contextMenu;

    /// <summary>ウォッチリスト登録判定サービス</summary>
    private IWatchListService? _watchListService;

    /// <summary>メニューを閉じます。</summary>
    protected void OnMenuClosed()
    {
        // Does nothing when no menu has been assigned.
        _contextMenu?.Close();
    }

    /// <summary>
    /// プラグインから要求されたカーソル種別を、コントロール自身のカーソルへ適用する。
    /// </summary>
    internal bool ApplyPluginRequestedCursor(IPointerInputInterceptor interceptor)
    {
        // With no requested type, it returns false and leaves Cursor untouched, so the caller can
        // keep its own cursor.
        if (interceptor.RequestedCursorType is not { } cursorType)
        {
            return false;
        }

      // Types missing from ResolveDrawingCursor fall back to the arrow cursor.
      this.Cursor = ResolveDrawingCursor(cursorType);
        return true;
    }

    private static Avalonia.Input.Cursor ResolveDrawingCursor(Avalonia.Input.StandardCursorType cursorType)
    {
        // For example, Hand maps to DrawingHoverCursor, and an unlisted type such as IBeam becomes
        // the arrow.
        return cursorType switch
        {
            Avalonia.Input.StandardCursorType.SizeAll => DrawingMoveCursor,
            Avalonia.Input.StandardCursorType.Cross => DrawingCrossCursor,
            Avalonia.Input.StandardCursorType.Hand => DrawingHoverCursor,
            Avalonia.Input.StandardCursorType.SizeWestEast => DrawingHorizontalResizeCursor,
            Avalonia.Input.StandardCursorType.SizeNorthSouth => DrawingVerticalResizeCursor,
            Avalonia.Input.StandardCursorType.No => DrawingDisabledCursor,
            _ => DefaultChartCursor
        };
    }

    internal bool IsPointerEventRoutedThroughControl(Avalonia.Input.PointerEventArgs pointerEvent)
    {
        // Sources that are not visuals cannot be traced through the tree, so they count as not
        // routed through this control.
        if (pointerEvent.Source is not Avalonia.Visual source)
        {
            return false;
        }

        // Walks from the source up through its visual parents. The result is true when the source
        // is this control or any of its descendants.
        for (Avalonia.Visual? ancestor = source; ancestor is not null; ancestor = ancestor.GetVisualParent())
        {
            if (ancestor == this)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the cursor used for plugin move requests.
    /// </summary>
    internal static Avalonia.Input.Cursor CreateDrawingMoveCursor()
      => new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.DragMove);

    #endregion フィールド

    #region 派生クラス実装

    /// <summary>チャート表示設定を適用します。</summary>
    public abstract void ApplyDisplaySettings(ChartDisplaySettings settings);

    /// <summary>現在表示中の銘柄を取得します。</summary>
    protected abstract Security GetCurrentSecurity();

    /// <summary>データ件数。</summary>
    public abstract int DataCount { get; }

    /// <summary>指定した計算式を現在のデータで評価します。</summary>
    public abstract FormulaResult RecalculateEngine(FormulaEngine engine);

    /// <summary>インタラクションレイヤを描画します。</summary>
    public abstract void RenderInteractionLayer(Avalonia.Media.DrawingContext dc);

    #endregion 派生クラス実装

    #region ライフサイクル

    /// <summary>
    /// Runs before any attach. The sub chart manager gets the same PlotArea instance, so both share
    /// one layout.
    /// </summary>
    protected ChartDrawingControlBase()
    {
        _subChartManager = new SubChartManager(_plotArea);
        // Clips drawing to the control bounds, and Focusable lets the control take keyboard focus.
        this.ClipToBounds = true;
        this.Focusable = true;
        // Subscribed once for the control's lifetime. Resizes drive plot-area recalculation.
        this.SizeChanged += OnControlSizeChanged;
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // A new cache is made on each attach, and its callback asks for a full redraw with
        // geometry recalculation.
        _indicatorImages = new IndicatorImageCache(delegate { InvalidateAllLayers(true); });
        _formulaRenderer.SetImageCache(_indicatorImages);
        // These event sources are process-wide, so each subscription here is removed again in
        // OnDetachedFromVisualTree.
        ThemeManager.Current.ThemeChanged += OnThemeResourcesChanged;
        ThemeManager.Current.TokenChangedDetailed += OnThemeTokenChanged;
        ChartDisplaySettings.Changed += OnChartDisplaySettingsChanged;
        // The derived hook runs before the current settings are applied, so derived setup is in
        // place when ApplyDisplaySettings runs.
        OnAttachedCore();
        ApplyDisplaySettings(ChartDisplaySettings.Instance);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribes first so no theme or settings callback reaches a control that is being torn
        // down.
        ThemeManager.Current.ThemeChanged -= OnThemeResourcesChanged;
        ThemeManager.Current.TokenChangedDetailed -= OnThemeTokenChanged;
        ChartDisplaySettings.Changed -= OnChartDisplaySettingsChanged;
        OnDetachedCore();
        // The renderer drops its reference before the cache is disposed, so it never holds a
        // disposed cache.
        _formulaRenderer.SetImageCache(null);
        _indicatorImages?.Dispose();
        _indicatorImages = null;
        // The base detach runs last, after all cleanup.
        base.OnDetachedFromVisualTree(e);
    }

    /// <summary>可視ツリーへ接続済みで安全に所有者登録できる時点を派生クラスへ伝えます。</summary>
    protected virtual void OnAttachedCore()
    {
    }

    /// <summary>可視ツリーから切り離される直前を派生クラスへ伝えます。</summary>
    protected virtual void OnDetachedCore()
    {
    }

    /// <summary>
    /// 画像取得失敗の記録を消去し、再試行を許可します。
    /// </summary>
    internal void ClearIndicatorImageFailures()
    {
        // Does nothing while detached, because the cache is null then.
        _indicatorImages?.ClearFailures();
    }

    #endregion ライフサイクル

    #region プラグインイベントコールベース処理

    /// <summary>チャート設定要求を IChartPlugin へ通知します。</summary>
    protected void OnChartSettingsRequested()
    {
        // Every plugin event helper below broadcasts a single event type through the host and
        // carries no data.
        _pluginHost.BroadcastEvent(ChartEventType.ChartSettingsRequested);
    }

    /// <summary>売買連携要求を IChartPlugin へ通知します。</summary>
    protected void OnTradingRequested()
    {
        _pluginHost.BroadcastEvent(ChartEventType.TradingRequested);
    }

    /// <summary>クラウドチャート表示要求を IChartPlugin へ通知します。</summary>
    protected void OnCloudWarnRequested()
    {
        _pluginHost.BroadcastEvent(ChartEventType.CloudWarnRequested);
    }

    /// <summary>
    /// Broadcasts a request for the drawing-related cloud warning.
    /// </summary>
    protected void OnDrawingCloudWarnRequested()
    {
        this._pluginHost.BroadcastEvent(ChartEventType.DrawingCloudWarnRequested);
    }

    /// <summary>
    /// Broadcasts a request to place an order from a drawn line.
    /// </summary>
    protected void OnDrawLineOrderRequested()
    {
        this._pluginHost.BroadcastEvent(ChartEventType.DrawLineOrderRequested);
    }

    /// <summary>
    /// Broadcasts a request to open notes.
    /// </summary>
    protected void OnNoteRequested()
    {
        _pluginHost.BroadcastEvent(ChartEventType.NoteRequested);
    }

    /// <summary>板寄せ要求を IChartPlugin へ通知します。</summary>
    protected void OnOverlapRequested()
    {
        _pluginHost.BroadcastEvent(ChartEventType.OverlapRequested);
    }

    /// <summary>オプショナル登録/解除要求を IChartPlugin へ通知します。</summary>
    protected void OnAddRemoveOptionalRequested(bool isAdd)
    {
        // With no current security nothing is broadcast. Otherwise the security goes out in the
        // event args.
        Security security = GetCurrentSecurity();
        if (security != null)
        {
            // isAdd picks between the add and remove event types; both carry the same args.
            _pluginHost.BroadcastEvent(isAdd
                  ? ChartEventType.AddToWatchListRequested
                  : ChartEventType.RemoveFromWatchListRequested
              , new WatchListChangedEventArgs { Security = security });
        }
    }

    /// <summary>
    /// 現在の銘柄がウォッチリストに登録済みか確認します。
    /// </summary>
    protected async Task<bool> CheckIsInWatchListAsync()
    {
        // Returns false early in three cases: no security, no effective watch list type, or no
        // service set. Only after all three checks does it await the service.
        Security security = GetCurrentSecurity();
      if (security == null)
      {
          return false;
      }

      // The watch list type comes from the helper for this security and is passed on to
      // ContainsAsync.
      if (!FutureSecurityList.WatchListActionHelper.TryGetEffectiveWatchListType(security, out Interface.WatchList.WatchListType watchListType))
      {
          return false;
      }

      // The service field is read once into a local, so the null check and the call use the same
      // instance.
      IWatchListService? watchListService = this._watchListService;
      if (watchListService is null)
      {
          return false;
      }

      return await watchListService.ContainsAsync(security, watchListType);
    }

    #endregion プラグインイベントコールベース処理

    #region プロット領域管理
    /// <summary>
    /// Any theme switch invalidates the cached theme resources.
    /// </summary>
    private void OnThemeResourcesChanged(object? sender, EventArgs? e)
    {
        InvalidateThemeLayers();
    }

    private void OnThemeTokenChanged(object? sender, ThemeTokenChangedEventArgs e)
    {
        // Token changes that touch none of the adapter's dependency keys are ignored, which avoids
        // needless redraws.
        if (!e.AffectsAny(ChartThemeAdapter.ThemeResourceDependencyKeys))
        {
            return;
        }

        InvalidateThemeLayers();
    }

    private void InvalidateThemeLayers()
    {
        // Handlers may fire off the UI thread, so the method posts itself to the UI thread and
        // returns.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(InvalidateThemeLayers);
            return;
        }

        // Clears cached theme values before redrawing, so the redraw resolves fresh brushes.
        _theme.InvalidateCache();
        _isDecorationDirty = true;
        InvalidateAllLayers();
    }

    private void OnChartDisplaySettingsChanged()
    {
        // Same marshalling as for theme changes; settings are always applied on the UI thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(delegate { ApplyDisplaySettings(ChartDisplaySettings.Instance); });
            return;
        }

        ApplyDisplaySettings(ChartDisplaySettings.Instance);
    }

    /// <summary>
    /// 現在の結果参照が指す完成済み RenderIrState から画像 URI を抽出し、
    /// 未要求 URI の取得要求だけを開始して、既存 cache entry から status を導出します。
    /// </summary>
    internal IndicatorImageLoadStatus GetIndicatorImageLoadStatus(FormulaResult result)
    {
        // Returns None when the control is detached or the result has no render state.
        if (_indicatorImages is null || result?.RenderIrState is null)
        {
            return IndicatorImageLoadStatus.None;
        }

        List<string> imageUris = new();
        RenderIrState state = result.RenderIrState;
        // Holds the state's SyncRoot while enumerating ObjectsById, and releases it before calling
        // the cache.
        lock (state.SyncRoot)
        {
            foreach (System.Text.Json.JsonElement drawObject in state.ObjectsById.Values)
            {
                // Keeps only JSON objects whose string "type" equals "image", compared without
                // case.
                if (drawObject.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !drawObject.TryGetProperty("type", out System.Text.Json.JsonElement typeElement)
                    || typeElement.ValueKind != System.Text.Json.JsonValueKind.String
                    || !string.Equals(typeElement.GetString(), "image", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // An image without a string "resource" adds an empty string, so each image object
                // still yields one entry.
                imageUris.Add(
                    drawObject.TryGetProperty("resource", out System.Text.Json.JsonElement resourceElement)
                    && resourceElement.ValueKind == System.Text.Json.JsonValueKind.String
                        ? resourceElement.GetString() ?? string.Empty
                        : string.Empty);
            }
        }

        // The cache starts requests for URIs it has not yet requested and reports a status for the
        // whole list.
        return _indicatorImages.EnsureRequestedAndGetStatus(imageUris);
    }
    #endregion プロット領域管理

    /// <summary>
    /// プラグインから要求された PressedCursor を入力所有者 disposition に反映する。
    /// </summary>
    protected void ApplyDrawingPluginPressedCursorCore(
        IPointerInputInterceptor interceptor,
        Avalonia.Input.PointerPressedEventArgs e,
        Avalonia.Input.Cursor fallbackCursor)
    {
        // On press, the given fallback cursor applies when the plugin supplies none.
        SetDrawingPluginCursor(interceptor, e, fallbackCursor);
    }

    /// <summary>
    /// プラグインから要求された MovedCursor をイベント送信元の一時 disposition に反映する。
    /// </summary>
    internal void ApplyDrawingPluginMovedCursor(
        IPointerInputInterceptor interceptor,
        Avalonia.Input.PointerEventArgs e)
    {
      // Without a fallback, a plugin that supplies no cursor leaves the previous override restored
      // and nothing new set.
      SetDrawingPluginCursor(interceptor, e, fallbackCursor: null);
    }

    /// <summary>プラグイン入出力中に設定した一時 PointerCursor をコントロールに戻す。</summary>
    internal void RestoreDrawingPluginMovedCursor()
    {
        // Does nothing when no override is active.
        if (_drawingPluginCursorTarget is null)
        {
            return;
        }

        // Writes back the saved cursor and clears all three tracking fields together.
        _drawingPluginCursorTarget.Cursor = _drawingPluginCursorPrevious;
        _drawingPluginCursorTarget = null;
        _drawingPluginCursorPrevious = null;
        _drawingPluginCursorInterceptor = null;
    }

    /// <summary>
    /// プラグイン入力を継続した直後に、最新のプラグイン要求カーソルを再適用する。
    /// </summary>
    internal void RefreshDrawingPluginCursor()
    {
        // Only re-applies while an override is active and its interceptor is known.
        if (_drawingPluginCursorTarget is null || _drawingPluginCursorInterceptor is null)
        {
            return;
        }

        // Checks the interceptor's current cursor first, then its requested type. If neither gives
        // a cursor, the override is removed.
        Avalonia.Input.Cursor? cursor = _drawingPluginCursorInterceptor.GetCurrentPointerCursor();
        if (cursor is null
         && _drawingPluginCursorInterceptor.RequestedCursorType is { } cursorType)
        {
            cursor = ResolveDrawingCursor(cursorType);
        }

        if (cursor is null)
        {
            RestoreDrawingPluginMovedCursor();
            return;
        }

        // Updates only the Cursor; the saved previous cursor stays, so a later restore still
        // returns the original.
        _drawingPluginCursorTarget.Cursor = cursor;
    }

    private void SetDrawingPluginCursor(
        IPointerInputInterceptor interceptor,
        Avalonia.Input.PointerEventArgs e,
        Avalonia.Input.Cursor? fallbackCursor)
    {
        // Restores any earlier override first, so the cursor saved below is the element's own and
        // not an older plugin cursor.
        RestoreDrawingPluginMovedCursor();

        // Precedence is the event-specific cursor, then the requested type, then the fallback. If
        // all are null, nothing changes.
        Avalonia.Input.Cursor? cursor = interceptor.GetPointerCursor(e);
        if (cursor is null && interceptor.RequestedCursorType is { } cursorType)
        {
            cursor = ResolveDrawingCursor(cursorType);
        }

        cursor ??= fallbackCursor;
        if (cursor is null)
        {
            return;
        }

        // The override goes on the event source when it is an InputElement, otherwise on this
        // control.
        Avalonia.Input.InputElement target = e.Source as Avalonia.Input.InputElement ?? this;
        _drawingPluginCursorTarget = target;
        _drawingPluginCursorPrevious = target.Cursor;
        _drawingPluginCursorInterceptor = interceptor;
        target.Cursor = cursor;
    }


    #region ウォッチリスト

    /// <summary>ウォッチリスト判定サービスを設定します。</summary>
    public void SetWatchListService(IWatchListService service)
    {
        // Until this is called, CheckIsInWatchListAsync always returns false.
        _watchListService = service;
    }

    #endregion ウォッチリスト

    #region 計算式管理

    // ===== 計算式データ管理（メインチャート用） =====

    /// <summary>メインチャートに計算式を登録します。</summary>
    public void AddMainIndicator(string indicatorId, FormulaEngine engine, bool includeInPriceAxis = true)
    {
        // An id already active as a formula or a special indicator is ignored, and the passed
        // engine is not stored.
        if (IsMainIndicatorActive(indicatorId))
        {
            return;
        }

        // The result stays null until a recalculation or UpdateMainIndicatorResult fills it. This
        // method does not request a refresh.
        _mainIndicators[indicatorId] = (engine, null);
        UpdateMainIndicatorPriceAxisPolicy(indicatorId, includeInPriceAxis);
        _mainIndicatorOrder.Add(indicatorId);
    }

    /// <summary>メインチャートから計算式を削除します。</summary>
    public void RemoveMainIndicator(string indicatorId)
    {
        // An id is looked up in both registries; removed records whether either one held it.
        bool removed = false;

        if (_mainIndicators.TryGetValue(indicatorId, out (FormulaEngine Engine, FormulaResult? Result) entry))
        {
            // Disposes the engine before the entry is removed. The derived hook then gets the last
            // result so it can clear related caches.
            entry.Engine.Dispose();
            _mainIndicators.Remove(indicatorId);
            _mainIndicatorOrder.Remove(indicatorId);
            OnMainIndicatorRemoved(indicatorId, entry.Result);
            removed = true;
        }

        if (_mainSpecialIndicators.TryGetValue(indicatorId, out ISpecialIndicatorPlugin? specialPlugin))
        {
            // Special plugins are unregistered from the host, so they stop receiving events.
            _pluginHost.Unregister(specialPlugin);
            _mainSpecialIndicators.Remove(indicatorId);
            _mainIndicatorOrder.Remove(indicatorId);
            removed = true;
        }

        // Exclusion cleanup and the geometry refresh happen only when something was actually
        // removed.
        if (removed)
        {
            _mainIndicatorsExcludedFromPriceAxis.Remove(indicatorId);
            InvalidateAllLayers(markGeometryDirty: true);
        }
    }

    /// <summary>派生クラスが指標削除時の結果別キャッシュを後始末できる拡張点。</summary>
    protected virtual void OnMainIndicatorRemoved(string indicatorId, FormulaResult? removedResult)
    {
    }

    /// <summary>アクティブな指標かどうか（通常指標・特殊指標両方）を確認します。</summary>
    public bool IsMainIndicatorActive(string indicatorId)
    {
        return _mainIndicators.ContainsKey(indicatorId)
            || _mainSpecialIndicators.ContainsKey(indicatorId);
    }

    /// <summary>メインチャートの計算式を置き換えます（指標切替時）。</summary>
    public void ReplaceMainIndicator(string indicatorId, FormulaEngine engine, bool includeInPriceAxis = true)
    {
        // An existing formula keeps its place in _mainIndicatorOrder. Its old engine is disposed
        // and its result reset to null.
        if (_mainIndicators.TryGetValue(indicatorId, out (FormulaEngine Engine, FormulaResult? Result) existing))
        {
            existing.Engine.Dispose();
            OnMainIndicatorReplaced(indicatorId, existing.Result);
            _mainIndicators[indicatorId] = (engine, null);
            UpdateMainIndicatorPriceAxisPolicy(indicatorId, includeInPriceAxis);
            InvalidateAllLayers(markGeometryDirty: true);
        }
        else
        {
            // If the id is currently a special indicator, AddMainIndicator returns early and
            // nothing changes.
            AddMainIndicator(indicatorId, engine, includeInPriceAxis);
        }
    }

    /// <summary>派生クラスが指標差し替え時の重複キャッシュを後始末できる拡張点。</summary>
    protected virtual void OnMainIndicatorReplaced(string indicatorId, FormulaResult? oldResult)
    {
    }

    /// <summary>メインチャートの特定計算式の評価結果を取得します。</summary>
    public FormulaResult? GetMainIndicatorResult(string indicatorId)
    {
        // A formula entry returns its stored result, which may still be null before the first
        // calculation.
        if (_mainIndicators.TryGetValue(indicatorId, out (FormulaEngine Engine, FormulaResult? Result) entry))
        {
            return entry.Result;
        }

        if (_mainSpecialIndicators.TryGetValue(indicatorId, out ISpecialIndicatorPlugin? plugin))
        {
            // Special indicators have no stored result, so one is built from the plugin's title
            // lines on each call.
            return BuildTitleResultFromPlugin(indicatorId, plugin);
        }

        return null;
    }

    private static FormulaResult? BuildTitleResultFromPlugin(string indicatorId, ISpecialIndicatorPlugin plugin)
    {
        // プラグインがタイトル行を持つ場合のみ結果を構築する（描画スロットは使用しない）
        IReadOnlyList<SpecialIndicatorTitleLine>? titleLines = plugin.GetTitleLines();
        // Null or empty title lines lead to the empty-text path.
        if (titleLines is not { Count: > 0 })
        {
            // タイトル行が無くても空表示用の文言があれば、IsValid=false とその文言を持つ結果を返す。
            string? emptyText = plugin.GetEmptyTitleText();
            // Whitespace-only empty text counts as none, and the method returns null.
            if (!string.IsNullOrWhiteSpace(emptyText))
            {
                return new FormulaResult
                {
                    IndicatorId = indicatorId,
                    IndicatorName = plugin.IndicatorName,
                    IsValid = false,
                    ErrorMessage = emptyText,
                };
            }

            return null;
        }

        // Builds four parallel lists with one entry per title line. Each line is marked visible,
        // uses the Curve draw type, and keeps the plugin's own draw type in LineFieldDrawTypes.
        List<IndicatorLine> lines = new List<IndicatorLine>(titleLines.Count);
        List<bool> flags = new List<bool>(titleLines.Count);
        List<string> colorKeys = new List<string>(titleLines.Count);
        List<GalvaRia.Interface.Chart.IndicatorDrawType> fieldDrawTypes = new List<GalvaRia.Interface.Chart.IndicatorDrawType>(titleLines.Count);

        foreach (SpecialIndicatorTitleLine tl in titleLines)
        {
            lines.Add(new IndicatorLine
            {
                Name = tl.Name,
                ColorKey = tl.ColorKey,
                DrawType = IndicatorDrawType.Curve,
                Values = tl.Values,
            });
            flags.Add(true);
            colorKeys.Add(tl.ColorKey);
            fieldDrawTypes.Add(tl.DrawType);
        }

        return new FormulaResult
        {
            IndicatorId = indicatorId,
            IndicatorName = plugin.IndicatorName,
            IsValid = true,
            Lines = lines,
            LineFieldIsVisibleFlags = flags,
            LineColorKeys = colorKeys,
            LineFieldDrawTypes = fieldDrawTypes,
        };
    }

    /// <summary>
    /// コントロール終了時用に、現在の FormulaEngine 一覧をコピーして返します。
    /// </summary>
    public List<(string IndicatorId, FormulaEngine Engine)> CaptureMainIndicatorEngines()
    {
        // Returns a new list, so callers can iterate it while the registry changes. The engines
        // themselves are the same instances, not copies.
        List<(string, FormulaEngine)> result = new List<(string, FormulaEngine)>();
        foreach (KeyValuePair<string, (FormulaEngine Engine, FormulaResult? Result)> kvp in _mainIndicators)
        {
            result.Add((kvp.Key, kvp.Value.Engine));
        }

        return result;
    }

    /// <summary>
    /// バックグラウンドスレッドで計算した結果をメインスレッドで受け取って更新します。
    /// 結果は描画用スナップショットとして保持します。
    /// </summary>
    public void UpdateMainIndicatorResult(string indicatorId, FormulaResult result)
    {
        // Ids no longer registered, for example removed while a calculation ran, are ignored.
        if (_mainIndicators.TryGetValue(indicatorId, out (FormulaEngine Engine, FormulaResult? Result) entry))
        {
            // Stores a snapshot with committed render state, so drawing reads a fixed copy and not
            // the caller's result.
            FormulaResult renderSnapshot = result.CreateSnapshot();
            renderSnapshot.CommitRenderIrState();
            _mainIndicators[indicatorId] = (entry.Engine, renderSnapshot);
        }
    }

    /// <summary>登録済みメインチャート計算式 ID 一覧を返します。</summary>
    public IReadOnlyCollection<string> GetActiveMainIndicatorIds()
    {
        // Returns an array copy, so callers cannot change the order list.
        return _mainIndicatorOrder.ToArray();
    }

    /// <summary>
    /// メインチャートのすべての計算式を再評価して結果を更新します。
    /// データ入力・更新時に呼び出します。
    /// </summary>
    protected void RecalculateMainIndicators(int changedStartIndex = 0, bool useIncremental = false)
    {
        if (_mainIndicators.Count == 0)
        {
            return;
        }

        // Iterates a copy of the keys because each pass writes a new value back into the
        // dictionary.
        foreach (string id in _mainIndicators.Keys.ToList())
        {
            FormulaEngine engine = _mainIndicators[id].Engine;
            FormulaResult result = RecalculateMainIndicatorEngine(engine, changedStartIndex, useIncremental);
            FormulaResult renderSnapshot = result.CreateSnapshot();
            renderSnapshot.CommitRenderIrState();
            _mainIndicators[id] = (engine, renderSnapshot);
        }
    }

    /// <summary>指定指標を価格軸範囲の計算に含めるかどうかを返します。</summary>
    protected bool ShouldIncludeMainIndicatorInPriceAxis(string indicatorId)
      => !this._mainIndicatorsExcludedFromPriceAxis.Contains(indicatorId);

    /// <summary>
    /// 表示範囲の有効値だけから価格軸範囲を計算し、描画複製の大きい配列割当てを避ける。
    /// </summary>
    protected bool TryGetMainIndicatorPriceAxisRange(
        FormulaResult result,
        int startIndex,
        int count,
        out double min,
        out double max)
    {
        // Throws on a null result. The range counts as usable only when both ends are valid values
        // and min does not exceed max.
        ArgumentNullException.ThrowIfNull(result);
        (min, max) = result.GetValueRange(startIndex, count);
        return IndicatorLine.IsValidValue(min)
            && IndicatorLine.IsValidValue(max)
            && min <= max;
    }

    private void UpdateMainIndicatorPriceAxisPolicy(string indicatorId, bool includeInPriceAxis)
    {
        // Including removes the id from the exclusion set, and excluding adds it; both calls are
        // idempotent.
        if (includeInPriceAxis)
        {
            _mainIndicatorsExcludedFromPriceAxis.Remove(indicatorId);
            return;
        }

        _mainIndicatorsExcludedFromPriceAxis.Add(indicatorId);
    }

    /// <summary>メインチャート指標の表示順をアクティブ指標と同じ組合せで並び替えます。</summary>
    public void ReorderMainIndicators(IReadOnlyList<string> orderedIds)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);
        // With zero or one indicator there is nothing to reorder.
        if (this._mainIndicatorOrder.Count <= 1)
        {
            return;
        }

        // Example: order [A,B,C] with request [C,X,C,A] gives [C,A]. X is skipped as inactive and
        // the second C as a duplicate. B is then appended, for [C,A,B].
        HashSet<string> activeIds = this._mainIndicatorOrder.ToHashSet(StringComparer.Ordinal);
        List<string> reordered = new();
        HashSet<string> seen = new(StringComparer.Ordinal);

        foreach (string id in orderedIds)
        {
            if (!activeIds.Contains(id) || !seen.Add(id))
            {
                continue;
            }

            reordered.Add(id);
        }

        // 指定に含まれていないアクティブ指標は末尾へ補う。
        foreach (string id in this._mainIndicatorOrder)
        {
            if (!seen.Add(id))
            {
                continue;
            }

            reordered.Add(id);
        }

        // An unchanged order returns before any rebuild or refresh.
        if (this._mainIndicatorOrder.SequenceEqual(reordered, StringComparer.Ordinal))
        {
          return;
        }

        // Copies both registries before clearing them, because the rebuild below reads entries
        // from these copies.
        Dictionary<string, (FormulaEngine Engine, FormulaResult? Result)> engines = this._mainIndicators.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.Ordinal);
        Dictionary<string, ISpecialIndicatorPlugin> specialPlugins = this._mainSpecialIndicators.ToDictionary(
            pair => pair.Key,
            pair => pair.Value,
            StringComparer.Ordinal);
        this._mainIndicators.Clear();
        this._mainSpecialIndicators.Clear();

        foreach (string id in reordered)
        {
            if (engines.TryGetValue(id, out (FormulaEngine Engine, FormulaResult? Result) engine))
            {
                this._mainIndicators[id] = engine;
            }

            if (specialPlugins.TryGetValue(id, out ISpecialIndicatorPlugin? plugin))
            {
                this._mainSpecialIndicators[id] = plugin;
            }
        }

        // 表示順リストを並び替え後の順序で更新する
        this._mainIndicatorOrder.Clear();
        this._mainIndicatorOrder.AddRange(reordered);
        // プラグインホスト側の並びも合わせて再登録し、イベント通知やタイトル行取得の順を一致させる
        this._pluginHost.ReorderIndicatorPlugins(reordered);
        this.InvalidateAllLayers(markGeometryDirty: true);
    }

    /// <summary>
    /// メインチャートに特殊インジケータ プラグインを登録します。
    /// </summary>
    public void AddMainSpecialIndicator(string indicatorId, ISpecialIndicatorPlugin plugin, bool includeInPriceAxis = true)
    {
        // Ignored when the id is already active in either registry, same as AddMainIndicator.
        if (IsMainIndicatorActive(indicatorId))
        {
            return;
        }

        _mainSpecialIndicators[indicatorId] = plugin;
        UpdateMainIndicatorPriceAxisPolicy(indicatorId, includeInPriceAxis);
        _mainIndicatorOrder.Add(indicatorId);
        // Registers with the host and notifies the plugin of the current data before requesting a
        // geometry refresh.
        _pluginHost.Register(plugin);
        plugin.OnDataChanged();
        InvalidateAllLayers(markGeometryDirty: true);
    }

    /// <summary>
    /// メインチャートの特殊インジケータ プラグインを置き換えます（指標切替時）。
    /// </summary>
    public void ReplaceMainSpecialIndicator(string indicatorId, ISpecialIndicatorPlugin plugin, bool includeInPriceAxis = true)
    {
        // An existing special plugin is unregistered before the new one is registered under the
        // same id, and the order position is kept.
        if (_mainSpecialIndicators.TryGetValue(indicatorId, out ISpecialIndicatorPlugin? existingPlugin))
        {
            _pluginHost.Unregister(existingPlugin);
            _mainSpecialIndicators[indicatorId] = plugin;
            UpdateMainIndicatorPriceAxisPolicy(indicatorId, includeInPriceAxis);
            _pluginHost.Register(plugin);
            plugin.OnDataChanged();
            InvalidateAllLayers(markGeometryDirty: true);
        }
        else
        {
            // When the id is a formula indicator, AddMainSpecialIndicator returns early and
            // nothing changes.
            AddMainSpecialIndicator(indicatorId, plugin, includeInPriceAxis);
        }
    }

    /// <summary>
    /// メインチャートの計算式を現在のデータで評価します。派生クラスで実装します。
    /// </summary>
    protected abstract FormulaResult RecalculateMainIndicatorEngine(FormulaEngine engine, int changedStartIndex, bool useIncremental);

    #endregion 計算式管理

    #region プラグイン管理

    /// <summary>
    /// プラグインを登録します。
    /// </summary>
    public void RegisterPlugin(IChartPlugin plugin)
    {
        // Adds a general chart plugin to the host; it is not added to the indicator registries.
        _pluginHost.Register(plugin);
    }

    // ===== プラグインホスト・サブチャート管理の公開 =====
    public IChartPluginHost PluginHost => _pluginHost;
    /// <summary>
    /// Exposes the manager built in the constructor on the shared PlotArea.
    /// </summary>
    public SubChartManager SubChartManager => _subChartManager;

    /// <summary>
    /// 比較アイテムの追加/削除/再配置など、PlotArea の行数に影響する操作を行った後に、
    /// ビューポート計算・全レイヤー再描画を通知します。
    /// コントロールがまだ描画サイズを持たない場合はプロット領域の計算を行いません。
    /// </summary>
    public void NotifyLayoutChanged()
    {
        // Calculates the plot area only when the control has a positive size. Otherwise layout
        // waits for OnControlSizeChanged.
        if (Bounds.Width > 0 && Bounds.Height > 0)
        {
            _plotArea.Calculate(Bounds.Size);
        }

        InvalidateAllLayers(true);
    }

    /// <summary>
    /// プラグイン内部状態の変更などで指標の再描画が必要となった時に、全レイヤーを再描画します。
    /// </summary>
    public void RefreshIndicators()
    {
        // Like NotifyLayoutChanged, but without recalculating the plot area.
        InvalidateAllLayers(true);
    }

    /// <summary>
    /// レイアウト再計算を含む全レイヤーの再描画を要求します。
    /// </summary>
    public void RequestFullRefresh()
    {
        InvalidateAllLayers(markGeometryDirty: true);
    }

    /// <summary>
    /// 再描画要求の抑止を切り替えます。
    /// 抑止中の要求は蓄積され、解除時に flushPending が true なら 1 回だけ再生します。
    /// </summary>
    public void SetRefreshSuppressed(bool isSuppressed, bool flushPending = true)
    {
        // Repeated calls with the same state do nothing, and suppressions are not counted, so one
        // unsuppress ends any number of suppress calls.
        if (_isRefreshSuppressed == isSuppressed)
        {
            return;
        }

        _isRefreshSuppressed = isSuppressed;
        if (isSuppressed)
        {
            // Starting suppression throws away anything still accumulated.
            _suppressedInvalidation = ChartInvalidationKind.None;
            return;
        }

        // Pending flags are cleared before replay. Example: Visual then Geometry during
        // suppression replay as one Visual|Geometry request.
        ChartInvalidationKind pending = _suppressedInvalidation;
        _suppressedInvalidation = ChartInvalidationKind.None;
        if (flushPending && pending != ChartInvalidationKind.None)
        {
            RequestRefresh(pending);
        }
    }
    #endregion プラグイン管理

    #region 描画処理 + 派生で描画更新要求 

    /// <summary>
    /// 幾何配置の再計算が必要であることを記録します。
    /// </summary>
    protected void MarkGeometryDirty()
    {
        // Geometry changes also mark the decoration dirty, so panel chrome follows the new layout.
        _isGeometryDirty = true;
        _isDecorationDirty = true;
    }

    /// <summary>
    /// Visual and Interaction are always requested; Geometry is added only on request.
    /// </summary>
    protected void InvalidateAllLayers(bool markGeometryDirty = false)
    {
        RequestRefresh(ChartInvalidationKind.Visual
            | ChartInvalidationKind.Interaction
            | (markGeometryDirty ? ChartInvalidationKind.Geometry : ChartInvalidationKind.None));
    }

    private protected void RequestRefresh(ChartInvalidationKind invalidation)
    {
        // While suppressed, flags are ORed in and nothing else happens.
        if (_isRefreshSuppressed)
        {
            _suppressedInvalidation |= invalidation;
            return;
        }

        // Dirty flags are set before InvalidateVisual, so the next render recalculates layout.
        if ((invalidation & ChartInvalidationKind.Geometry) != 0)
        {
            MarkGeometryDirty();
        }

        if ((invalidation & ChartInvalidationKind.Visual) != 0)
        {
            InvalidateVisual();
        }

        if ((invalidation & ChartInvalidationKind.Interaction) != 0)
        {
            // Interaction-layer hosts redraw when this event fires.
            InteractionLayerChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected virtual void OnControlSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
    {
        // Zero or negative sizes are ignored, so layout is never computed for an empty area.
        if (e.NewSize.Width <= 0 || e.NewSize.Height <= 0)
        {
            return;
        }

        // The plot area is recalculated before the derived hook, so the hook sees the new layout.
        _plotArea.RecalculateWithSize(e.NewSize);
        OnSizeChangedCore(e.NewSize);
        InvalidateAllLayers(true);
    }

    /// <summary>
    /// サイズ変更時の派生クラス固有の処理。
    /// </summary>
    protected virtual void OnSizeChangedCore(Avalonia.Size newSize)
    {
    }

    /// <summary>
    /// データが変更された時の派生クラス固有の処理。
    /// </summary>
    protected virtual void OnDataChanged()
    {
        // Derived classes may override this; the default redraws everything with geometry
        // recalculation.
        InvalidateAllLayers(true);
    }

    // クロスヘア位置をメインチャートの横範囲だけにクランプします。
    protected bool ClampCrosshairXToMainPlot()
    {
        // Only clamps while the crosshair is visible and the main plot has width.
        if (!HasVisibleCrosshair)
        {
            return false;
        }

        Avalonia.Rect mainArea = _plotArea.MainPlotArea;
        if (mainArea.Width <= 0)
        {
            return false;
        }

        // Example: main plot from 50 to 500 with X at 520 moves X to 500 and returns true. A shift
        // under 0.001 counts as no change.
        double clampedX = Math.Clamp(_crosshairPos.X, mainArea.Left, mainArea.Right);
        if (Math.Abs(clampedX - _crosshairPos.X) < 0.001)
        {
            return false;
        }

        _crosshairPos = new Avalonia.Point(clampedX, _crosshairPos.Y);
        return true;
    }

    // メイン/サブパネルを含む描画領域内かを判定します。
    protected bool IsPointerInAnyPlotArea(Avalonia.Point point)
    {
        // Checks the main plot first, then each sub plot; the first hit returns true.
        if (_plotArea.MainPlotArea.Contains(point))
        {
            return true;
        }

        foreach (Avalonia.Rect subArea in _plotArea.SubPlotAreas)
        {
            if (subArea.Contains(point))
            {
                return true;
            }
        }

        return false;
    }

    // クロスヘア継続判定用：横方向はメイン描画領域内か
    protected bool IsPointerInCrosshairXRange(Avalonia.Point point)
    {
        Avalonia.Rect mainArea = _plotArea.MainPlotArea;
        // Only the main plot's horizontal span counts, whatever panel the pointer is over.
        return mainArea.Width > 0
            && point.X >= mainArea.Left
            && point.X <= mainArea.Right;
    }

    // クロスヘア継続判定用：縦方向はメイン/サブの最上下端範囲内か
    protected bool IsPointerInCrosshairVerticalRange(Avalonia.Point point)
    {
        Avalonia.Rect mainArea = _plotArea.MainPlotArea;
        if (mainArea.Height <= 0)
        {
            return false;
        }

        // The span runs from the topmost to the lowest panel edge, including gaps between panels.
        // Example: main 0–300 and sub 310–400 accept any Y from 0 to 400.
        double top = mainArea.Top;
        double bottom = mainArea.Bottom;

        foreach (Avalonia.Rect subArea in _plotArea.SubPlotAreas)
        {
            top = Math.Min(top, subArea.Top);
            bottom = Math.Max(bottom, subArea.Bottom);
        }

        return point.Y >= top && point.Y <= bottom;
    }

    protected double ResolveCrosshairYToNearestPlotEdge(double y)
    {
        // A Y inside any panel is returned unchanged.
        if (IsCrosshairYInsideAnyPlot(y))
        {
            return y;
        }

        // Candidates are the top and bottom of the main plot and of each sub plot.
        List<double> candidates = new(2 + (_plotArea.SubPlotAreas.Count * 2))
        {
            _plotArea.MainPlotArea.Top,
            _plotArea.MainPlotArea.Bottom
        };
        foreach (Avalonia.Rect subArea in _plotArea.SubPlotAreas)
        {
            candidates.Add(subArea.Top);
            candidates.Add(subArea.Bottom);
        }

        double nearest = candidates[0];
        double nearestDistance = Math.Abs(y - nearest);
        // Example: main 0–300, sub 310–400, Y=306. The distance is 6 to 300 and 4 to 310, so 310
        // wins. On a tie the earlier candidate stays.
        for (int i = 1; i < candidates.Count; i++)
        {
            double candidate = candidates[i];
            double distance = Math.Abs(y - candidate);
            if (distance < nearestDistance)
            {
                nearest = candidate;
                nearestDistance = distance;
            }
        }

        return nearest;
    }

    private bool IsCrosshairYInsideAnyPlot(double y)
    {
        // Both bounds are inclusive, so edges count as inside.
        if (y >= _plotArea.MainPlotArea.Top && y <= _plotArea.MainPlotArea.Bottom)
        {
            return true;
        }

        foreach (Avalonia.Rect subArea in _plotArea.SubPlotAreas)
        {
            if (y >= subArea.Top && y <= subArea.Bottom)
            {
                return true;
            }
        }

        return false;
    }
    #endregion 描画処理

    private protected bool TryHandlePanelSplitterPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left-button press can start a splitter drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return false;
        }

        Avalonia.Point point = e.GetPosition(this);
        // A press away from any splitter returns false so other handlers can use it.
        int splitterIndex = HitTestPanelSplitter(point.Y);
        if (splitterIndex < 0)
        {
            return false;
        }

        _draggedPanelSplitterIndex = splitterIndex;
        _hoveredPanelSplitterIndex = splitterIndex;
        _panelSplitterDragStartY = point.Y;
        // Copies the ratios so later moves resize from the starting layout.
        _panelSplitterDragStartRatios = _plotArea.PanelRatios.ToArray();
        this.Cursor = PanelSplitterCursor;
        // Captures the pointer so moves outside the control keep reaching the drag.
        e.Pointer.Capture(this);
        e.Handled = true;
        this.MarkPanelSplitterChromeDirty();
        return true;
    }

    private protected bool TryHandlePanelSplitterMoved(Avalonia.Input.PointerEventArgs e)
    {
        Avalonia.Point point = e.GetPosition(this);
        if (_draggedPanelSplitterIndex >= 0 && _panelSplitterDragStartRatios is not null)
        {
            // Ends the drag if the button was released without a release event reaching the
            // control.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                this.EndPanelSplitterDrag(e.Pointer, point.Y);
                return false;
            }

            // 各 SubArea 実描画に PlotArea.Calculate の最小高・予約高ガードを適用する。
            double totalPlotHeight = _plotArea.MainPlotArea.Height
                + _plotArea.SubPlotAreas.Sum(static (Avalonia.Rect area) => area.Height);
            // Resizes by the total offset from the drag start against the start ratios, keeping
            // each panel at least MinimumPanelPlotHeight tall.
            bool changed = _plotArea.ResizePanelBoundary(
                _draggedPanelSplitterIndex,
                _panelSplitterDragStartRatios,
                point.Y - _panelSplitterDragStartY,
                totalPlotHeight,
                MinimumPanelPlotHeight);
            if (changed)
            {
                // Layout is recalculated and a full refresh requested only when the boundary
                // actually changed.
                this._plotArea.RecalculateWithSize(this.Bounds.Size);
                this.RequestRefresh(ChartInvalidationKind.Full);
            }

            this.Cursor = PanelSplitterCursor;
            e.Handled = true;
            return true;
        }

        int hoveredSplitterIndex = HitTestPanelSplitter(point.Y);
        // Chrome is redrawn only when the hovered splitter changes, not on every move.
        if (_hoveredPanelSplitterIndex != hoveredSplitterIndex)
        {
            _hoveredPanelSplitterIndex = hoveredSplitterIndex;
            if (hoveredSplitterIndex < 0)
            {
                this.Cursor = DefaultChartCursor;
            }

            this.MarkPanelSplitterChromeDirty();
        }

        // Returns true while over a splitter, so the event counts as handled by the splitter
        // logic.
        if (hoveredSplitterIndex >= 0)
        {
            this.Cursor = PanelSplitterCursor;
            e.Handled = true;
            return true;
        }

        return false;
    }

    private protected bool TryHandlePanelSplitterReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (_draggedPanelSplitterIndex < 0)
        {
            return false;
        }

        // Ends the drag at the release position and marks the event handled.
        EndPanelSplitterDrag(e.Pointer, e.GetPosition(this).Y);
        e.Handled = true;
        return true;
    }

    private protected void HandlePanelSplitterPointerExited()
    {
        // Exits during a drag are ignored because the pointer is captured.
        if (_draggedPanelSplitterIndex >= 0)
        {
            return;
        }

        // Clears the hover and resets the cursor only if a splitter was highlighted.
        if (_hoveredPanelSplitterIndex >= 0)
        {
            _hoveredPanelSplitterIndex = -1;
            this.Cursor = DefaultChartCursor;
            this.MarkPanelSplitterChromeDirty();
        }
    }

    protected void DrawPanelSplitters(Avalonia.Media.DrawingContext dc, Avalonia.Rect chartBounds)
    {
        // One splitter per pair of adjacent panels; with one panel or none, the count is zero.
        int splitterCount = Math.Max(0, _plotArea.PanelRatios.Count - 1);
        for (int index = 0; index < splitterCount; index++)
        {
            double splitterTop = GetPanelSplitterTop(index);
            // Hovered or dragged splitters use the hover surface brush; the others use the divider
            // brush.
            string brushKey = index == _hoveredPanelSplitterIndex || index == _draggedPanelSplitterIndex
                ? "Brush.Interactive.HoverSurface"
                : "Brush.Divider08";
            dc.FillRectangle(
                GalvaRia.UI.Themes.Brushes[brushKey],
                new Avalonia.Rect(
                    chartBounds.Left,
                    splitterTop,
                    chartBounds.Width,
                    _plotArea.SplitterHeight),
                0);
        }
    }

    private int HitTestPanelSplitter(double y)
    {
        // Returns the first matching splitter, or -1 for none.
        int splitterCount = Math.Max(0, _plotArea.PanelRatios.Count - 1);
        for (int index = 0; index < splitterCount; index++)
        {
            double splitterTop = GetPanelSplitterTop(index);
            if (IsWithinPanelSplitterHitArea(y, splitterTop, _plotArea.SplitterHeight))
            {
                return index;
            }
        }

        return -1;
    }

    internal static bool IsWithinPanelSplitterHitArea(double y, double splitterTop, double visualThickness)
    {
        // The hit band is widened to at least PanelSplitterHitThickness. Example: thickness 2 at
        // top 100 pads 3 each side, so it hits from 97 to 105. Thicker splitters get no padding.
        double verticalPadding = Math.Max(0, (PanelSplitterHitThickness - visualThickness) / 2);
        return y >= splitterTop - verticalPadding && y <= splitterTop + visualThickness + verticalPadding;
    }

    private double GetPanelSplitterTop(int index)
    {
        // Splitter 0 sits at the main plot's bottom, and splitter i at the bottom of sub plot i-1.
        return index == 0
            ? _plotArea.MainPlotArea.Bottom
            : _plotArea.SubPlotAreas[index - 1].Bottom;
    }

    private void EndPanelSplitterDrag(Avalonia.Input.IPointer pointer, double pointerY)
    {
        // Releases capture first, then clears the drag state.
        pointer.Capture(null);
        _draggedPanelSplitterIndex = -1;
        _panelSplitterDragStartRatios = null;
        // Hit-tests again at the release Y, so the hover highlight and cursor match where the
        // pointer ended.
        _hoveredPanelSplitterIndex = HitTestPanelSplitter(pointerY);
        this.Cursor = _hoveredPanelSplitterIndex >= 0 ? PanelSplitterCursor : DefaultChartCursor;
        this.MarkPanelSplitterChromeDirty();
    }
}
