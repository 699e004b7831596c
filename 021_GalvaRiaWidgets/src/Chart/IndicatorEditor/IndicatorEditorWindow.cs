/*
 * Hosts the indicator editor window, which opens on a home page, a new indicator or a stored
 * indicator, and decides what the user may change and when the window may close. The constructor
 * stores optional services, sets up two debounced actions for tooltips and syntax checks,
 * subscribes to the catalog and the cloud-sync event bus, builds the shell and shows home. Open
 * then copies the request's chart context into fields before it routes. Shared fields tie the
 * parts together: _currentDocument, _currentModel and _isLocked drive the editing state, and
 * _documentTabs and their dirty flags drive the close flow. Closing is a two-pass handshake: the
 * first pass cancels and asks about unsaved tabs, then sets _allowWindowClose and closes again,
 * and OnClosed undoes every subscription the constructor made.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.Model.Events.Chart;
using GalvaRia.Model.Indicator;
using GalvaRia.ServiceBase.Events;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 图表指标编辑器窗口。
/// </summary>
internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
{
    /// <summary>
    /// 属性区下拉框的变体。
    /// </summary>
    private const FxComboBoxVariant PropertyComboBoxVariant = FxComboBoxVariant.PrimaryMedium;

    /// <summary>
    /// 属性区下拉候选项的变体。
    /// </summary>
    private const FxItemVariant PropertyComboBoxItemVariant = FxItemVariant.Default;

    /// <summary>
    /// 当前编辑中的指标标识。
    /// </summary>
    private string _currentIndicatorId = string.Empty;

    /// <summary>
    /// 创建指标编辑器窗口。
    /// </summary>
    /// <param name="catalogService">指标目录服务。</param>
    /// <param name="publishAction">发布指标的动作。</param>
    /// <param name="backtestAction">打开回测的动作。</param>
    /// <param name="indicatorDetailAction">打开指标详情的动作。</param>
    public IndicatorEditorWindow(
        IIndicatorCatalogService catalogService = null,
        Action<string, bool> publishAction = null,
        Func<IndicatorBacktestOpenRequest, Task> backtestAction = null,
        Action<Window, string, string> indicatorDetailAction = null)
        : base("指标编辑器", null, WindowWidth, WindowHeight, true, GalvaRiaWindowCloseMode.Dispose, true, true, null)
    {
        // Every constructor parameter defaults to null, so any of these may be missing; only
        // _catalogService is checked here before its Changed event is subscribed.
        _catalogService = catalogService;
        _publishAction = publishAction;
        _backtestAction = backtestAction;
        _indicatorDetailAction = indicatorDetailAction;
        // After 400 ms (SourceFunctionToolTipShowDelayMs) this runs
        // ShowPendingSourceFunctionToolTip; the condition passed with it holds only while the
        // window is open, the source editor exists and a tooltip is pending.
        _sourceFunctionToolTipDelay = new DeferredUiAction(
            TimeSpan.FromMilliseconds(SourceFunctionToolTipShowDelayMs),
            ShowPendingSourceFunctionToolTip,
            () => !_isClosed && _sourceEditor is not null && _pendingSourceFunctionToolTip.HasValue);
        // After 300 ms (SourceSyntaxValidationDelayMs) this runs BeginSourceSyntaxValidation; its
        // condition additionally requires a current model, so a check cannot start with nothing
        // loaded.
        _sourceSyntaxValidationDelay = new DeferredUiAction(
            TimeSpan.FromMilliseconds(SourceSyntaxValidationDelayMs),
            BeginSourceSyntaxValidation,
            () => !_isClosed && _sourceEditor is not null && _currentModel is not null);
        // The minimum size of 900 x 720 sits below the 1100 x 900 initial size passed to the base
        // constructor, so the user can shrink the window by up to 200 x 180.
        MinWidth = MinWindowWidth;
        MinHeight = MinWindowHeight;
        TitleAlignment = GalvaRiaWindowTitleAlignment.Center;
        ShowMaximizeButton = true;
        SetWindowBackgroundKey("Brush.SurfacePrimary");
        if (_catalogService is not null)
        {
            // OnClosed removes this handler again, so the catalog service does not keep a closed
            // window reachable through its event.
            _catalogService.Changed += OnCatalogChanged;
        }
        // The returned subscription is stored so that OnClosed can dispose it and set it to null.
        _indicatorCloudSyncSubscription = GalvaRiaEventBus.Shared.Subscribe<IndicatorCloudSyncChangedEvent>(OnIndicatorCloudSyncChanged);
        // All three handlers are detached at the end of OnClosed, mirroring this registration.
        Closed += OnClosed;
        Closing += OnWindowClosing;
        Opened += OnDraftRecoveryWindowOpened;
        // The body host stretches its content both ways, so each page placed in it fills the area
        // the shell gives it.
        _bodyHost = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        // Status text starts hidden and empty; ShowStatus reveals it and ClearEditorStatus hides
        // it again.
        _statusText = new FxTextBlock
        {
            IsVisible = false,
            Text = string.Empty,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        _statusText.SetFontSizeKey(FontKeys.Smaller);
        _statusText.SetForegroundKey("Brush.TextTertiary");
        // The shell is built before the function library warmup starts and before ShowHome, so a
        // window that never receives Open still shows the home page.
        WindowContent = BuildShell();
        BeginFunctionLibraryWarmup();
        ShowHome();
    }

    /// <summary>
    /// 按打开请求展示主页、新建指标或载入指定指标。
    /// </summary>
    /// <param name="request">工作区打开请求。</param>
    public void Open(IndicatorWorkspaceOpenRequest request)
    {
        // Open copies the security, the apply-to-chart action, the applied flag and the period
        // into fields before any branch runs, so new, home and existing indicators all see the
        // same context; a null period key stays null because of the ?. operator.
        _workspaceSecurity = request.Security;
        _applyToChartAction = request.ApplyToChartAction;
        _isAppliedToChart = request.IsAppliedToChart;
        _editorPeriodKey = request.PeriodKey?.Trim();
        // CreateNew takes priority over IndicatorId: a request with CreateNew true and an ID of
        // "A" creates a new indicator and ignores "A".
        if (request.CreateNew)
        {
            CreateNewIndicator(request.InitialSourceCode, request.InitialParamsJson);
            return;
        }

        // A null, empty or whitespace-only ID falls back to the home page; any other ID is trimmed
        // first, so " MA " loads "MA".
        if (string.IsNullOrWhiteSpace(request.IndicatorId))
        {
            ShowHome();
            return;
        }

        ShowIndicator(request.IndicatorId.Trim());
    }
}

/// <summary>
/// 管理指标编辑器窗口中的选择、上下文和可用性状态。
/// </summary>
internal sealed partial class IndicatorEditorWindow
{
    /// <summary>新建指标时的默认源码。</summary>
    private const string DefaultSource = "// 在这里编写指标源码";

    /// <summary>语法检查进行中的状态文案。</summary>
    private const string SyntaxCheckingStatusText = "语法检查：检查中…";

    /// <summary>系统指标复制创建的系统提示文案。</summary>
    private const string SystemIndicatorCopyPromptText = "系统指标为只读类型，若编辑此源码，请在自编指标";

    /// <summary>系统指标复制创建的操作文案。</summary>
    private const string SystemIndicatorCopyActionText = "新建并拷贝源码";

    /// <summary>系统指标只读时显示的提示文案。</summary>
    private const string SystemIndicatorReadonlyPromptText = "系统指标为内置类型，当前仅支持只读查看。";

    /// <summary>编辑器锁定时的完整提示文案。</summary>
    private const string EditorLockedPromptText = "当前源码已锁定";

    /// <summary>编辑器解锁时的完整提示文案。</summary>
    private const string EditorUnlockedPromptText = "当前源码已解锁";

    /// <summary>锁定态源码被编辑时显示的最小提示文案。</summary>
    private const string LockedSourceEditPromptText = "指标已锁定，请解锁后编辑";

    /// <summary>指标保存成功的全局提示标题。</summary>
    private const string IndicatorSavedPromptTitle = "指标已保存";

    /// <summary>指标保存成功提示中的应用至图表按钮文案。</summary>
    private const string ApplyToChartPromptActionText = "应用至图表";

    private readonly GalvaRia.Interface.Chart.IIndicatorCatalogService _catalogService;
    private System.IDisposable _indicatorCloudSyncSubscription;
    private readonly System.Action<string, bool> _publishAction;
    private readonly System.Func<GalvaRia.Interface.Chart.IndicatorBacktestOpenRequest, System.Threading.Tasks.Task> _backtestAction;
    private readonly System.Action<Avalonia.Controls.Window, string, string> _indicatorDetailAction;
    /// <summary>
    /// Global prompts are anchored to this window itself.
    /// </summary>
    private Avalonia.Controls.Window PromptAnchorWindow => this;
    private readonly Avalonia.Controls.ContentControl _bodyHost;
    private readonly GalvaRia.UI.FxTextBlock _statusText;

    /// <summary>编辑器属性内容区，主列表和警告摘要共用。</summary>
    private GalvaRia.UI.FxGrid _propertiesContentHost;

    /// <summary>当前属性编辑区具体内容。</summary>
    private Avalonia.Controls.Control _indicatorPropertiesContent;
    private GalvaRia.UI.FxGrid _shellRoot;
    private Avalonia.Controls.Control _toolbarHost;
    private Avalonia.Controls.Control _footerHost;
    private GalvaRia.UI.FxBorder _previewLayerHost;
    private GalvaRia.UI.FxBorder _previewLayer;
    private GalvaRia.UI.FxGrid _previewContent;
    private GalvaRia.UI.FxButton _previewCloseButton;
    private CandleChartWidget _previewChart;
    private int _previewStartVersion;
    private double _sourceEditorFontSize;
    /// <summary>
    /// A single readonly token source lasts for the whole window; OnClosed cancels it and then
    /// disposes it.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _sourceEditorCts = new();
    /// <summary>
    /// Completion candidates start as an empty array rather than null, so lookups work before the
    /// function library finishes loading.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<IndicatorSourceCompletionCandidate> _sourceCompletionCandidates =
        System.Array.Empty<IndicatorSourceCompletionCandidate>();
    /// <summary>
    /// The map uses a case-insensitive comparer, so "ma" and "MA" resolve to the same definition;
    /// it starts empty until the function library is loaded.
    /// </summary>
    private System.Collections.Generic.IReadOnlyDictionary<string, IndicatorFunctionDefinition> _functionDefinitionMap =
        new System.Collections.Generic.Dictionary<string, IndicatorFunctionDefinition>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The name set shares that case-insensitive comparer, so a membership test agrees with a map
    /// lookup.
    /// </summary>
    private System.Collections.Generic.IReadOnlySet<string> _functionDefinitionNames =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    private bool _isFunctionLibraryLoading;
    /// <summary>
    /// Set first in OnClosed; both debounced actions' conditions require it to be false.
    /// </summary>
    private bool _isClosed;
    private GalvaRia.UI.FxOverflowTabBar _documentTabBar;
    private GalvaRia.UI.FxButton _addDocumentButton;
    private GalvaRia.UI.FxButton _viewSourceButton;
    private GalvaRia.UI.FxButton _insertButton;
    private GalvaRia.UI.FxContextMenu _insertMenu;
    private int _insertCaretIndex;
    private GalvaRia.UI.FxButton _lockButton;
    private GalvaRia.UI.FxButton _backtestButton;
    private GalvaRia.UI.FxButton _publishButton;
    private GalvaRia.UI.FxButton _testButton;
    private GalvaRia.UI.FxButton _saveButton;
    private GalvaRia.UI.FxOverflowTabBar _propertyTabs;
    private Avalonia.Controls.Control _warningPropertiesContent;
    private GalvaRia.UI.FxTextBox _nameEditor;
    private GalvaRia.UI.FxTextBox _descriptionEditor;
    private IndicatorSourceEditor _sourceEditor;
    private Avalonia.Controls.ScrollViewer _sourceEditorScrollViewer;
    private Avalonia.Controls.Presenters.TextPresenter _sourceEditorTextPresenter;
    private GalvaRia.UI.FxPopup _sourceCompletionPopup;
    private GalvaRia.UI.FxBorder _sourceCompletionSurface;
    private GalvaRia.UI.FxPopup _sourceCompletionDescriptionPopup;
    private GalvaRia.UI.FxBorder _sourceCompletionDescriptionSurface;
    private GalvaRia.UI.FxListBox _sourceCompletionList;
    private GalvaRia.UI.FxPopup _sourceParameterHintPopup;
    private IndicatorSourceCompletionToken? _sourceCompletionToken;
    private bool _isApplyingSourceCompletion;
    private int _sourceCompletionRefreshVersion;
    private int _sourceParameterHintVersion;
    private GalvaRia.UI.FxToolTip _sourceFunctionToolTip;
    private (string Token, bool DotPrefixed, int Revision)? _sourceHoverKey;
    private (IndicatorFunctionDefinition Definition, IndicatorSourceHoverTarget Target)?
        _pendingSourceFunctionToolTip;
    private Avalonia.Point? _sourceLastPointerPosition;
    private IndicatorSourceSyntaxHighlighter.HoverIndex _sourceHoverIndex;
    /// <summary>
    /// Both debounced actions are readonly, are created in the constructor and are disposed in
    /// OnClosed.
    /// </summary>
    private readonly GalvaRia.UI.DeferredUiAction _sourceFunctionToolTipDelay;
    private readonly GalvaRia.UI.DeferredUiAction _sourceSyntaxValidationDelay;
    private System.Threading.Tasks.Task _functionLibraryWarmupTask;
    private SourceHoverDiagnosticState? _lastSourceHoverDiagnosticState;
    private int? _lastSourcePointerEventRow;
    private GalvaRia.UI.FxButton _copySystemIndicatorButton;
    private GalvaRia.UI.FxComboBox _typeEditor;
    /// <summary>
    /// Keeps the latest trade-function result so that ApplyEditorEditingState can reapply the
    /// type-combo lock after any change to editability.
    /// </summary>
    private bool _sourceHasTradeFunction;
    private GalvaRia.UI.FxComboBox _saveLocationEditor;
    private GalvaRia.UI.FxComboBox _digitEditor;
    private GalvaRia.UI.FxComboBox _categoryEditor;
    private GalvaRia.UI.FxStackPanel _parameterRowsHost;
    private GalvaRia.UI.FxButton _addParameterButton;
    private GalvaRia.UI.FxButton _deleteParameterButton;
    private int _lastNewIndicatorIndex;
    private IndicatorEditorWindow.ParameterEditorRow _selectedParameterEditor;
    /// <summary>
    /// Mirrors canModify as last computed by ApplyEditorEditingState.
    /// </summary>
    private bool _parameterEditingEnabled;
    private IndicatorInsertDialog _insertDialog;
    private IndicatorEditorIndicatorSelector _indicatorSelector;
    private IndicatorModel _currentModel;
    private IndicatorDocumentTab _currentDocument;
    /// <summary>
    /// Describes only the current document; ApplyDocumentLockState writes it when the target tab is
    /// _currentDocument.
    /// </summary>
    private bool _isLocked;
    private bool _isDirty;
    private bool _isRestoringEditor;
    private int _editorRestoreGeneration;
    /// <summary>
    /// While true, a close request is cancelled with a warning instead of prompting about unsaved
    /// tabs.
    /// </summary>
    private bool _isOperationRunning;
    private System.Threading.CancellationTokenSource _sourceSyntaxValidationCts;
    private bool _isSyncingDocumentTabSelection;
    private bool _isSyncingCategorySelection;
    private bool _isSyncingPropertySelection;
    /// <summary>
    /// Guards against a second close prompt while the first is still awaiting the user.
    /// </summary>
    private bool _isWindowClosePromptRunning;
    private bool _isDocumentCloseRunning;
    /// <summary>
    /// Set just before CloseByDefault so the re-entered Closing handler returns at once and the
    /// window actually closes.
    /// </summary>
    private bool _allowWindowClose;
    /// <summary>
    /// Each extra Y-axis box is toggled together with the other property boxes in
    /// ApplyEditorEditingState.
    /// </summary>
    private readonly System.Collections.Generic.List<GalvaRia.UI.FxTextBox> _extraYAxisEditors = new();
    private readonly System.Collections.Generic.List<IndicatorEditorWindow.ParameterEditorRow> _parameterEditors = new();
    private readonly System.Collections.Generic.List<IndicatorEditorWindow.IndicatorDocumentTab> _documentTabs = new();
    /// <summary>
    /// The four fields below are filled from the request in Open.
    /// </summary>
    private GalvaRia.Model.Security _workspaceSecurity;
    private System.Action<string> _applyToChartAction;
    private bool _isAppliedToChart;
    private string _editorPeriodKey;
    private bool _isDraftRecoveryRunning;

    /// <summary>
    /// 默认新建指标名称。
    /// </summary>
    private const string DefaultNewIndicatorName = "新建指标";

    /// <summary>
    /// 默认指标分类。
    /// </summary>
    private const string DefaultCategory = "默认分组";

    /// <summary>指标类型：主图叠加。</summary>
    private const string MainOverlayType = "主图叠加";

    /// <summary>指标类型：主图（K线附属）。</summary>
    private const string MainAttachedType = "主图（K线附属）";

    /// <summary>指标类型：副图。</summary>
    private const string SubIndicatorType = "副图";

    /// <summary>保存位置：云端。</summary>
    private const string CloudSaveLocation = "云端";

    /// <summary>保存位置：本地。</summary>
    private const string LocalSaveLocation = "本地";

    /// <summary>小数位数按品种自动适配的选项。</summary>
    private const string AutoDigitOption = "按照品种适配";

    /// <summary>参数编辑区最少展示的行数。</summary>
    private const int MinimumParameterRowCount = 4;

    /// <summary>参数编辑区最多允许的行数。</summary>
    private const int MaximumParameterRowCount = 20;

    /// <summary>额外 Y 轴刻度值输入框数量。</summary>
    private const int ExtraYAxisValueCount = 4;

    /// <summary>参数名称最大长度。</summary>
    private const int ParameterNameMaxLength = 8;

    /// <summary>数值输入框最大长度。</summary>
    private const int NumericInputMaxLength = 20;

}

/// <summary>
/// 管理指标编辑器窗口的视觉、交互和命令参数。
/// </summary>
internal sealed partial class IndicatorEditorWindow
{
    /// <summary>
    /// Initial size passed to the base constructor; the minimum size follows.
    /// </summary>
    private const double WindowWidth = 1100;
    private const double WindowHeight = 900;
    private const double MinWindowWidth = 900;
    private const double MinWindowHeight = 720;
    private const double PropertyPanelWidth = 302;
    private const double WorkspaceDividerWidth = 8;
    private const double SourceCodeTopPadding = 14;
    private const double SourceCodeLineHeight = 27;
    private const double SourceTitleHorizontalPadding = 14;
    private const double SourceTitleVerticalPadding = 8;
    private const double SourcePaneCornerRadius = 8;
    private const double SourcePaneBorderThickness = 0.5;
    private const double SourceEditorFontSizeStep = 1;

    /// <summary>
    /// 源码函数悬浮说明距离鼠标指针的横向像素偏移。
    /// </summary>
    private const double SourceFunctionToolTipOffset = 12;

    /// <summary>
    /// 源码联想面板中列表的宽度。
    /// </summary>
    private const double SourceCompletionPopupWidth = 350;

    /// <summary>
    /// 源码联想面板列表的最大展示高度。
    /// </summary>
    private const double SourceCompletionPopupMaxHeight = 260;

    /// <summary>
    /// 独立源码联想说明框的宽度。
    /// </summary>
    private const double SourceCompletionDescriptionWidth = 360;

    /// <summary>
    /// 源码联想列表单项固定行高，确保独立说明框能逐一对齐候选项。
    /// </summary>
    private const double SourceCompletionItemHeight = 24;

    /// <summary>
    /// 独立说明框与候选列表之间的垂直间距。
    /// </summary>
    private const double SourceCompletionVerticalOffset = 2;

    /// <summary>
    /// 区别常量、线形和颜色同名函数的补全分类。
    /// </summary>
    private const string SourceCompletionColorCategory = "线形和颜色";

    /// <summary>
    /// 源码函数悬浮说明展示前的等待毫秒数。
    /// </summary>
    private const int SourceFunctionToolTipShowDelayMs = 400;

    /// <summary>
    /// 源码停止编辑后触发语法检查的等待毫秒数。
    /// </summary>
    private const int SourceSyntaxValidationDelayMs = 300;
    private const double FooterButtonWidth = 66;
    private const double HomeCardWidth = 254;
    private const double HomeCardPreviewHeight = 160;
    private const double HomeCardFooterHeight = 48;
    /// <summary>
    /// 160 + 48 gives a home card height of 208.
    /// </summary>
    private const double HomeCardHeight = HomeCardPreviewHeight + HomeCardFooterHeight;
    private const double HomeActionIconSize = 16;
    private const double HomePreviewPropertyWidth = 72;
    private const double HomePreviewTitleHeight = 16;
    private const double PreviewCloseButtonSize = 28;
    private const double PreviewCloseButtonMargin = 8;
    private const double PreviewLayerBorderThickness = 1;
    private const double PreviewDrawerHeight = 646;
    private const int PreviewLayerGridRow = 2;
    private const int PreviewLayerGridRowSpan = 3;
    /// <summary>
    /// The preview layer starts at row 2 and spans 3 rows (2, 3 and 4), so the footer row is 5,
    /// directly below it.
    /// </summary>
    private const int EditorFooterGridRow = PreviewLayerGridRow + PreviewLayerGridRowSpan;
    private const double PreviewDrawerInset = 12;
    private const double PreviewHeaderHeight = 36;
    private const double PreviewChartTopGap = 8;
    private const double PreviewHeaderTitlePadding = 4;
    private const string PreviewSecurityCode = "300033";
    /// <summary>
    /// With 50 ms between attempts, 60 attempts add up to 3000 ms of delay.
    /// </summary>
    private const int PreviewChartReadyStartMaxAttempts = 60;
    private const int PreviewChartReadyStartRetryDelayMs = 50;
    /// <summary>
    /// 200 attempts at 50 ms add up to 10000 ms of delay.
    /// </summary>
    private const int PreviewResultMaxAttempts = 200;
    private const int PreviewResultRetryDelayMs = 50;

    /// <summary>工具栏尾部下拉图标边长。</summary>
    private const double ToolbarTrailingIconSize = 16;

    /// <summary>图标与文案之间的间距。</summary>
    private const double ToolbarTrailingIconGap = 2;

    /// <summary>工具栏分隔线固定高度。</summary>
    private const double ToolbarDividerHeight = 12;

    /// <summary>参数面板中的动作按钮同样采用容高的正方形热区。</summary>
    private const double ParameterActionIconSize = 16;
    /// <summary>
    /// A 20-pixel button around a 16-pixel icon leaves (20 - 16) / 2 = 2 pixels on each side.
    /// </summary>
    private const double ParameterActionButtonSize = 20;

    /// <summary>
    /// 参数编辑器采用 20 像素行高，输入区与操作列统一垂直居中。
    /// </summary>
    private const double ParameterEditorCellHeight = 20;

    /// <summary>
    /// 参数表头沿用属性区 32 像素高度，并通过文本居中获得视觉垂直居中。
    /// </summary>
    private const double ParameterHeaderHeight = 32;

    /// <summary>
    /// 编辑器属性区中的固定标签宽度。
    /// </summary>
    private const double PropertyLabelColumnWidth = 60;

    /// <summary>
    /// 标签列与编辑控件列之间的固定 20 像素间距。
    /// </summary>
    private const double PropertyLabelEditorGap = 20;

    /// <summary>
    /// 指标选择器的左右外边距。
    /// </summary>
    private const double IndicatorSelectorSideMargin = 12;

    /// <summary>
    /// 属性内容区顶部间距。
    /// </summary>
    private const double PropertyContentTopGap = 26;

    /// <summary>
    /// 文档标签内容区宽度。
    /// </summary>
    private const double DocumentTabContentWidth = 111;

    /// <summary>
    /// 新建指标按钮采用容高正方形，与工具栏按钮高度一致。
    /// </summary>
    private const double DocumentTabAddButtonSize = 24;

    /// <summary>
    /// 关闭按钮固定为 14 像素正方形线条图标。
    /// </summary>
    private const double DocumentTabCloseButtonSize = 14;

    /// <summary>
    /// 标签动作图标保持紧凑尺寸，不占用较大热区。
    /// </summary>
    private const double DocumentTabActionIconSize = 12;

    /// <summary>
    /// 图表指标编辑器窗口启用自动折叠，避免较窄窗口中标签与动作被裁剪。
    /// </summary>
    private const bool IsDocumentTabOverflowEnabled = true;

    /// <summary>
    /// These brush keys are exposed unchanged through DocumentTabActionStyleForTest and
    /// DocumentTabActiveStyleForTest.
    /// </summary>
    private const string DocumentTabAddNormalBackgroundBrushKey = "Brush.SurfaceQuaternary";
    private const string DocumentTabActionHoverBackgroundBrushKey = "Brush.SurfaceHover";
    private const string DocumentTabActionIconBrushKey = "Brush.IconSecondary";
    private const string DocumentTabActiveBackgroundBrushKey = "Brush.SurfaceActive";

    /// <summary>说明框圆角。</summary>
    private const double NoteBoxCornerRadius = 8;

    /// <summary>说明框内边距。</summary>
    private const double NoteBoxPadding = 12;

    /// <summary>
    /// 测试入口：读取属性行的列定义。
    /// </summary>
    internal static string PropertyRowColumnDefinitionsForTest
    {
        // Produces "60,20,*": a 60-pixel label column, a 20-pixel gap, and an editor column that
        // takes the remaining width.
        get { return $"{PropertyLabelColumnWidth},{PropertyLabelEditorGap},*"; }
    }

    /// <summary>
    /// 测试入口：读取工具栏尾部图标边长。
    /// </summary>
    internal static double ToolbarTrailingIconSizeForTest
    {
        get { return ToolbarTrailingIconSize; }
    }

    /// <summary>
    /// 测试入口：解析工具栏下拉图标资源键。
    /// </summary>
    internal static string ResolveToolbarDropDownIconKeyForTest(bool isOpen)
    {
        return ResolveToolbarDropDownIconKey(isOpen);
    }

    /// <summary>
    /// 测试入口：读取属性区下拉框变体。
    /// </summary>
    internal static FxComboBoxVariant PropertyComboBoxVariantForTest
    {
        get { return PropertyComboBoxVariant; }
    }

    /// <summary>
    /// 测试入口：读取属性区下拉候选项变体。
    /// </summary>
    internal static FxItemVariant PropertyComboBoxItemVariantForTest
    {
        get { return PropertyComboBoxItemVariant; }
    }

    /// <summary>
    /// 测试入口：读取预览图层所在行、跨行数和底栏所在行。
    /// </summary>
    internal static (int, int, int) PreviewLayerPlacementForTest
    {
        // Returns (2, 3, 5), so a test can check that the footer row equals the start row plus the
        // span.
        get { return (PreviewLayerGridRow, PreviewLayerGridRowSpan, EditorFooterGridRow); }
    }

    /// <summary>
    /// 测试入口：读取标签关闭按钮尺寸。
    /// </summary>
    internal static double DocumentTabCloseButtonSizeForTest
    {
        get { return DocumentTabCloseButtonSize; }
    }

    /// <summary>
    /// 测试入口：读取标签动作图标尺寸。
    /// </summary>
    internal static double DocumentTabActionIconSizeForTest
    {
        get { return DocumentTabActionIconSize; }
    }

    /// <summary>
    /// 测试入口：读取标签栏是否启用自动折叠。
    /// </summary>
    internal static bool IsDocumentTabOverflowEnabledForTest
    {
        get { return IsDocumentTabOverflowEnabled; }
    }

    /// <summary>
    /// 测试入口：读取系统指标复制创建的提示文案。
    /// </summary>
    internal static string SystemIndicatorCopyPromptTextForTest
    {
        get { return SystemIndicatorCopyPromptText; }
    }

    /// <summary>
    /// 测试入口：读取系统指标复制创建的操作文案。
    /// </summary>
    internal static string SystemIndicatorCopyActionTextForTest
    {
        get { return SystemIndicatorCopyActionText; }
    }

    /// <summary>
    /// 测试入口：判断文档标签是否显示关闭按钮。
    /// </summary>
    /// <param name="indicatorId">指标标识。</param>
    /// <param name="currentIndicatorId">当前窗口显示的指标标识。</param>
    /// <returns>true 表示显示关闭按钮。</returns>
    internal static bool ShouldShowDocumentTabCloseForTest(string indicatorId, string currentIndicatorId)
    {
        // Forwards to the private rule so tests can check close-button visibility without building
        // tabs.
        return ShouldShowDocumentTabClose(indicatorId, currentIndicatorId);
    }

    /// <summary>
    /// 测试入口：读取激活标签的视觉参数。
    /// </summary>
    internal static (string BackgroundBrushKey, string RadiusMetricKey) DocumentTabActiveStyleForTest
    {
        get { return (DocumentTabActiveBackgroundBrushKey, DocumentTabRadiusMetricKey); }
    }

    /// <summary>
    /// 测试入口：读取标签动作按钮的紧凑图标和热区状态键。
    /// </summary>
    internal static (string NormalBackgroundBrushKey, string HoverBackgroundBrushKey, string IconBrushKey) DocumentTabActionStyleForTest
    {
        get { return (DocumentTabAddNormalBackgroundBrushKey, DocumentTabActionHoverBackgroundBrushKey, DocumentTabActionIconBrushKey); }
    }

    /// <summary>
    /// 测试入口：创建与指标编辑器使用同一形态的属性输入框。
    /// </summary>
    internal static GalvaRia.UI.FxTextBox CreatePropertyTextBoxForTest(string text)
    {
        return CreatePropertyTextBox(text, true, false);
    }

    /// <summary>
    /// 测试入口：应用指标名称的校验状态。
    /// </summary>
    internal static void ApplyIndicatorNameValidationStateForTest(GalvaRia.UI.FxTextBox editor)
    {
        ApplyIndicatorNameValidationState(editor);
    }

    /// <summary>
    /// 测试入口：解析指标名称与描述输入框的外环视觉语义。
    /// </summary>
    internal static (string BorderKey, string ForegroundKey) ResolvePropertyTextBoxFocusVisualForTest(bool isError, bool isFocused)
    {
        return ResolvePropertyTextBoxFocusVisual(isError, isFocused);
    }

    /// <summary>
    /// 显示编辑器状态文本。
    /// </summary>
    /// <param name="message">状态文本。</param>
    /// <param name="foregroundKey">前景色资源键。</param>
    private void ShowStatus(string message, string foregroundKey)
    {
        // The preview is hidden before the new message is written, so a warning or error never
        // leaves a stale preview covering the source.
        if (ShouldHideIndicatorPreviewForStatus(foregroundKey))
        {
            // 预览属于成功态附属信息；读取、保存或校验进入失败态时，
            // 不能只清除状态文案而让另一个窗口大小的图层继续遮盖源码。
            HideIndicatorPreview();
        }

        // Text, colour and visibility are all set on each call, so a later message fully replaces
        // an earlier one.
        _statusText.Text = message;
        _statusText.SetForegroundKey(foregroundKey);
        _statusText.IsVisible = true;
    }

    /// <summary>
    /// 警告、错误和异常状态都代表当前结果不可安全预览，统一隐藏预览。
    /// </summary>
    internal static bool ShouldHideIndicatorPreviewForStatus(string foregroundKey)
    {
        // Keys are compared ordinally: only these two exact keys hide the preview, and
        // "Brush.TextTertiary" or a differently cased key leaves it shown.
        return string.Equals(foregroundKey, "Brush.StatusWarning100", System.StringComparison.Ordinal)
            || string.Equals(foregroundKey, "Brush.StatusError100", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// 使用全局顶部下滑提示反馈指标保存已经成功。
    /// </summary>
    /// <param name="indicatorId">刚保存或创建的指标标识。</param>
    private void ShowIndicatorSavedPrompt(string indicatorId)
    {
        // 从图表管理页进入编辑器时，行末按钮已经提供应用上下文；重复提示会打断连续保存。
        if (!ShouldShowIndicatorSavedPrompt(_isAppliedToChart))
            return;

        // The action is copied into a local before the prompt is shown, so the button still calls
        // it after OnClosed has set the field to null.
        var applyToChartAction = _applyToChartAction;
        if (applyToChartAction is null)
        {
            // With no apply action, the success prompt is shown without an action button.
            GalvaRiaGlobalPromptService.ShowSuccess(
                IndicatorSavedPromptTitle,
                null,
                null,
                null,
                IndicatorSavedPromptAutoCloseAfter,
                PromptAnchorWindow);
            return;
        }

        // 只有确实拥有图表应用协调器的入口才展示该动作，避免误导用户点击无效按钮。
        GalvaRiaGlobalPromptService.ShowSuccess(
            IndicatorSavedPromptTitle,
            null,
            ApplyToChartPromptActionText,
            () =>
            {
                // Marks the window as applied, so ShouldShowIndicatorSavedPrompt returns false and
                // later saves in this window show no further prompt.
                _isAppliedToChart = true;
                applyToChartAction(indicatorId);
            },
            IndicatorSavedPromptAutoCloseAfter,
            PromptAnchorWindow);
    }

    /// <summary>
    /// 判断保存成功后是否需要补充提示。管理页已提示应用入口时保持保存成功状态静默。
    /// </summary>
    internal static bool ShouldShowIndicatorSavedPrompt(bool isAppliedToChart)
    {
        // Example: false gives true (prompt shown); true gives false (silent).
        return !isAppliedToChart;
    }

    /// <summary>
    /// 指标既未同步云端也未上传广场时，保存后提示用户指标仅保存在本地。
    /// </summary>
    internal static bool ShouldShowLocalPublishPrompt(bool isCloudSynced, bool isUploadedToSquare)
    {
        // True only when both flags are false; either cloud sync or a square upload suppresses the
        // local-only prompt.
        return !isCloudSynced && !isUploadedToSquare;
    }

    /// <summary>
    /// 测试入口：读取保存成功提示的自动关闭时长。
    /// </summary>
    internal static System.TimeSpan IndicatorSavedPromptAutoCloseAfterForTest => IndicatorSavedPromptAutoCloseAfter;

    /// <summary>
    /// 清除编辑器状态文本。
    /// </summary>
    private void ClearEditorStatus()
    {
        _statusText.Text = string.Empty;
        _statusText.IsVisible = false;
    }

    /// <summary>
    /// 窗口关闭前检查未保存内容。
    /// </summary>
    /// <param name="sender">事件发送者。</param>
    /// <param name="e">取消事件参数。</param>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Records whether this call set _isWindowClosePromptRunning, so the finally block clears
        // only a flag that this call owns.
        var ownsClosePrompt = false;
        try
        {
            // 第二次关闭尝试由此通道完成真实释放，避免 Closing 递归拦截用户的关闭意图。
            if (_allowWindowClose)
            {
                return;
            }

            CaptureCurrentDocument();
            // A running operation cancels the close; the warning colour also hides any preview
            // through ShowStatus.
            if (_isOperationRunning)
            {
                e.Cancel = true;
                ShowStatus("当前仍有操作进行中，请稍候再关闭窗口。", "Brush.StatusWarning100");
                return;
            }

            // With no dirty tab the handler returns without setting Cancel, so the close goes
            // ahead.
            if (!_documentTabs.Any(static document => document.IsDirty))
            {
                return;
            }

            // Cancel must be set before the first await: an async void handler returns to the
            // event raiser at that point, and the raiser reads Cancel then.
            e.Cancel = true;
            if (_isWindowClosePromptRunning)
            {
                // 当前标签的确认框尚未返回时重复请求最外层关闭，避免第二个确认框反过来覆盖
                // 第一个用户决策导致的取消语义。
                return;
            }

            _isWindowClosePromptRunning = true;
            ownsClosePrompt = true;
            // 外层关闭按未关闭标签从左到右依次求证；每个标签拥有独立确认框，
            // 放弃或保存成功都只移除该标签，保存失败则立即停在失败标签。
            if (!await ResolveDocumentsBeforeWindowCloseAsync(
                    _documentTabs.ToArray(),
                    static document => document.IsDirty,
                    ResolveUnsavedChangesAsync).ConfigureAwait(true))
            {
                // A false result, for example a failed save, leaves the close cancelled and the
                // window open; the finally block still releases the prompt flag.
                return;
            }

            // The flag is set before CloseByDefault so the Closing event that this call raises
            // takes the early return at the top.
            _allowWindowClose = true;
            CloseByDefault();
        }
        catch (Exception ex)
        {
            // The failure is logged with its message and shown as a warning, and the handler
            // returns normally.
            global::GalvaRia.Logging.LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 关闭指标编辑器失败: error={ex.Message}");
            ShowStatus("关闭指标编辑器失败，请稍后重试。", "Brush.StatusWarning100");
        }
        finally
        {
            // Cleared on every path of the call that started the prompt, including cancellation and
            // failure, so a later close request can prompt again.
            if (ownsClosePrompt)
            {
                _isWindowClosePromptRunning = false;
            }
        }
    }

    /// <summary>
    /// 窗口关闭后释放订阅。
    /// </summary>
    /// <param name="sender">事件发送者。</param>
    /// <param name="e">事件参数。</param>
    private void OnClosed(object? sender, EventArgs e)
    {
        // Set first so that the conditions of any pending debounced tooltip or syntax check fail
        // from here on.
        _isClosed = true;
        // The insert dialog is closed and its reference dropped so it does not outlive the editor.
        if (_insertDialog is not null)
        {
            _insertDialog.Close();
            _insertDialog = null;
        }
        ResetEditorPropertiesReferences();
        DisposeIndicatorPreview();
        if (_sourceEditor is not null)
        {
            DetachSourceEditorEvents();
        }
        // Syntax validation is cancelled before its delay is disposed, so an in-flight check and a
        // pending one are both stopped.
        _sourceFunctionToolTipDelay.Dispose();
        CancelSourceSyntaxValidation();
        _sourceSyntaxValidationDelay.Dispose();
        // Cancel comes before Dispose, so work holding the token sees cancellation rather than a
        // disposed source.
        _sourceEditorCts.Cancel();
        _sourceEditorCts.Dispose();
        if (_catalogService is not null)
        {
            _catalogService.Changed -= OnCatalogChanged;
        }
        _indicatorCloudSyncSubscription?.Dispose();
        _indicatorCloudSyncSubscription = null;
        if (_indicatorSelector is not null)
        {
            _indicatorSelector.IndicatorSelected -= OnIndicatorSelected;
        }
        // Clearing the field does not affect a saved-prompt button that is already showing,
        // because that button captured its own copy.
        _applyToChartAction = null;
        if (_insertMenu is not null)
        {
            _insertMenu.Opened -= OnInsertMenuOpened;
            _insertMenu.Closed -= OnInsertMenuClosed;
        }
        if (_documentTabBar is not null)
        {
            _documentTabBar.SelectionChanged -= OnDocumentTabSelectionChanged;
        }
        // Removing these handlers mirrors the constructor's registration, including this handler
        // itself.
        Closing -= OnWindowClosing;
        Closed -= OnClosed;
        Opened -= OnDraftRecoveryWindowOpened;
    }

    /// <summary>
    /// 判断当前模型是否可编辑。
    /// </summary>
    /// <returns>可编辑时返回 true。</returns>
    private bool CanEditCurrentModel()
    {
        // Editability depends on the current model, its ID and its catalog entry, looked up on
        // every call.
        return CanEditIndicatorModel(_currentModel, _currentIndicatorId, FindCatalogItem(_currentIndicatorId));
    }

    /// <summary>
    /// 判断当前模型是否允许修改（既可编辑，又未被锁定）。
    /// </summary>
    /// <returns>当前指标可编辑且未锁定时返回 true。</returns>
    private bool CanModifyCurrentModel()
    {
        return CanModifyIndicator(CanEditCurrentModel(), _isLocked);
    }

    /// <summary>
    /// 判断指标是否允许修改（仅由可编辑性与锁定状态决定）。
    /// </summary>
    internal static bool CanModifyIndicator(bool canEdit, bool isLocked)
    {
        // Example: (true, false) gives true; (true, true) and (false, false) both give false.
        return canEdit && !isLocked;
    }

    /// <summary>
    /// 判断锁定态下是否应提示用户解锁后再编辑。
    /// </summary>
    internal static bool ShouldShowLockedSourcePrompt(bool isLocked, bool isOperationRunning)
    {
        // The locked prompt is suppressed while an operation runs, so only a user edit on a
        // locked, idle indicator triggers it.
        return isLocked && !isOperationRunning;
    }

    /// <summary>
    /// 锁定态最小化编辑拒绝文本的测试视图。
    /// </summary>
    internal static string LockedSourceEditPromptTextForTest
    {
        get { return LockedSourceEditPromptText; }
    }

    /// <summary>
    /// 把锁定状态应用到当前标签。
    /// </summary>
    /// <param name="isLocked">是否锁定。</param>
    private void ApplyCurrentLockState(bool isLocked)
    {
        ApplyDocumentLockState(_currentDocument, isLocked);
    }

    /// <summary>
    /// 把锁定状态写入对应标签的文档快照；若为当前标签，同时更新当前锁定状态和当前模型。
    /// </summary>
    /// <param name="document">要写入锁定状态的标签。</param>
    /// <param name="isLocked">是否锁定。</param>
    private void ApplyDocumentLockState(IndicatorDocumentTab? document, bool isLocked)
    {
        // The current-document check comes before the null check: with no tabs both references are
        // null, so _isLocked is still updated.
        if (ReferenceEquals(document, _currentDocument))
        {
            _isLocked = isLocked;
            if (_currentModel is not null)
                _currentModel.IsReadonly = isLocked;
        }

        if (document is null)
            return;

        // The tab flag, the saved model and the draft model all take the same read-only value, so
        // either snapshot restores with a matching lock.
        document.IsLocked = isLocked;
        if (document.Model is not null)
            document.Model.IsReadonly = isLocked;
        if (document.DraftModel is not null)
            document.DraftModel.IsReadonly = isLocked;
    }

    /// <summary>
    /// 根据系统指标和锁定状态应用源码编辑框、表单、参数编辑和保存按钮的可交互状态。
    /// </summary>
    private void ApplyEditorEditingState()
    {
        // Computed once so every control below gets the same answer.
        var canModify = CanModifyCurrentModel();
        if (_sourceEditor is not null)
        {
            // Read-only mode also turns off undo, so a locked source cannot be changed through
            // undo history.
            _sourceEditor.IsReadOnly = !canModify;
            _sourceEditor.IsUndoEnabled = canModify;
            if (!canModify)
            {
                // The completion list and the parameter hint are closed once editing is
                // disallowed, so neither stays open over read-only text.
                HideSourceCompletion();
                HideSourceParameterHint();
            }
        }

        ApplyPropertyTextBoxEditingState(_nameEditor, canModify, "Brush.TextPrimary");
        ApplyPropertyTextBoxEditingState(_descriptionEditor, canModify, "Brush.TextTertiary");
        // The type combo is left to ApplySourceTradeFunctionState, because a trade function keeps
        // it disabled even when the model is modifiable.
        ApplySourceTradeFunctionState(_sourceHasTradeFunction);
        ApplyPropertyComboBoxEditingState(_saveLocationEditor, canModify);
        ApplyPropertyComboBoxEditingState(_digitEditor, canModify);
        ApplyPropertyComboBoxEditingState(_categoryEditor, canModify);
        foreach (var editor in _extraYAxisEditors)
        {
            ApplyPropertyTextBoxEditingState(editor, canModify, "Brush.TextPrimary");
        }

        foreach (var row in _parameterEditors)
        {
            ApplyPropertyTextBoxEditingState(row.NameEditor, canModify, "Brush.TextPrimary");
            ApplyPropertyTextBoxEditingState(row.MinimumEditor, canModify, "Brush.TextPrimary");
            ApplyPropertyTextBoxEditingState(row.MaximumEditor, canModify, "Brush.TextPrimary");
            ApplyPropertyTextBoxEditingState(row.DefaultEditor, canModify, "Brush.TextPrimary");
        }

        _parameterEditingEnabled = canModify;
        // The first parameter row is selected when editing is allowed; otherwise the selection is
        // cleared, for example when the indicator is locked.
        SelectParameterEditorRow(canModify ? _parameterEditors.FirstOrDefault() : null);
    }

    /// <summary>
    /// 把源码是否含交易函数的识别结果应用到指标类型控件：含交易函数时固定为主图叠加且不可切换。
    /// </summary>
    /// <param name="hasTradeFunction">源码是否含交易函数。</param>
    private void ApplySourceTradeFunctionState(bool hasTradeFunction)
    {
        // The flag is stored even when the type editor does not exist yet, so it applies once the
        // control is built.
        _sourceHasTradeFunction = hasTradeFunction;
        // This uses editability, not modifiability: a locked but editable indicator with a trade
        // function is still switched to main overlay, while an indicator that cannot be edited
        // keeps its type.
        if (_typeEditor is not null && hasTradeFunction && CanEditCurrentModel())
        {
            _typeEditor.SelectedItem = MainOverlayType;
        }
        // The combo is enabled only when the model is modifiable and has no trade function.
        ApplyPropertyComboBoxEditingState(_typeEditor, CanModifyCurrentModel() && !hasTradeFunction);
    }

    /// <summary>
    /// 用源码校验结果修正模型的交易函数状态；仅当模型仍是当前编辑的源码时才同步到控件。
    /// </summary>
    /// <param name="model">校验结果写入的模型。</param>
    /// <param name="result">源码校验结果。</param>
    private void ApplyValidatedTradeFunctionState(IndicatorModel model, IndicatorEditorValidationResult result)
    {
        // A failed validation leaves the model and the controls unchanged.
        if (!result.Succeeded)
        {
            return;
        }

        // IsBacktesting follows the result in both directions, so removing the last trade function
        // clears it again.
        model.IsBacktesting = result.HasTradeFunction;
        // Only an editable model is switched to main overlay, so the type of an indicator that
        // cannot be edited stays as it is.
        if (result.HasTradeFunction
            && CanEditIndicatorModel(model, model.IndicatorId, FindCatalogItem(model.IndicatorId)))
        {
            // 交易模型统一归为主图叠加，让本地文档、保存对象和图表执行入口一致。
            model.AttachedType = IndicatorModel.MainOverlayAttachedType;
            model.IsMain = true;
            model.PositionPeriod = 1;
        }

        // Controls are updated only when the result matches the displayed ID and the normalized
        // editor text; a result for older text still updates the model but not the type combo.
        if (string.Equals(model.IndicatorId, _currentIndicatorId, StringComparison.Ordinal)
            && string.Equals(model.SourceCode, NormalizeEditorSourceText(_sourceEditor?.Text), StringComparison.Ordinal))
        {
            ApplySourceTradeFunctionState(result.HasTradeFunction);
        }
    }
}
