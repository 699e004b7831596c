/*
 * A date picker control made of a bordered trigger and a popup anchored below it. The trigger
 * shows the selected date as yyyy/MM/dd, or that format string when nothing is selected. The
 * popup's content is rebuilt from scratch for a day, month or year view. State lives in the
 * SelectedDate, IsDropDownOpen and CurrentView styled properties, plus the private _navMonth and
 * _yearGridStart fields. Class handlers in the static constructor turn property changes into
 * trigger-text updates, popup open/close and content rebuilds. Navigation clicks change _navMonth
 * and rebuild, so every view reads the current fields instead of being patched in place. Picking a
 * day sets SelectedDate, closes the popup and raises DateInvoked. Light dismiss or minimizing the
 * owner window also set IsDropDownOpen back to false.
 */
namespace GalvaRia.UI;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;

/// <summary>
/// Figma 1101:24918 (Frame3755).
/// 自定义日期选择器：触发器（日历图标 + "yyyy/MM/dd"）+ 三视图弹层（Day/Month/Year）。
/// 通过 FxPopup 浮层渲染，弹层位于触发器下方；
/// 第二次点击触发器（image 18:9140）关闭弹层。视图切换时仅替换弹层内容。
/// </summary>
public class FxDateField : ContentControl
{
  private const string DateFormat = "yyyy/MM/dd";
  /// <summary>
  /// The placeholder is the same literal as the format, so an empty selection shows the pattern
  /// itself in the trigger.
  /// </summary>
  private const string PlaceholderText = "yyyy/MM/dd";
  /// <summary>触发器默认宽度（带日历图标 + 日期文本，容纳 yyyy/MM/dd）。</summary>
  private const double DefaultTriggerWidth = 106;
  /// <summary>触发器默认高度（单行文本容器）。</summary>
  private const double DefaultTriggerHeight = 24;
  /// <summary>视图 Header 两侧双/单箭头图标尺寸（Figma common-double-arrow-left/right-16, common-arrow-left/right-24）。</summary>
  private const double HeaderArrowIconSize = 16;
  /// <summary>视图 Header 两侧双/单箭头按钮外框尺寸（Figma 18:9131 / 18:9137 24×24 容器）。</summary>
  private const double HeaderArrowButtonSize = 24;
  /// <summary>年选择页第一帧起始年（按 Figma 固定）。</summary>
  private const int YearGridBase = 2011;
  /// <summary>年选择页年份覆盖的年限（4×4 格子）。</summary>
  private const int YearGridCount = 16;

  /// <summary>
  /// Every change runs OnSelectedDateChanged through the class handler in the static constructor.
  /// Comparisons elsewhere use only the date part, so a time component does not affect highlighting
  /// or selectability.
  /// </summary>
  public static readonly StyledProperty<DateTime?> SelectedDateProperty =
      AvaloniaProperty.Register<FxDateField, DateTime?>(nameof(SelectedDate), default);

  /// <summary>
  /// The single source of truth for the popup: OnDropDownToggled mirrors it into the popup's
  /// IsOpen, and the popup's Closed handler writes it back.
  /// </summary>
  public static readonly StyledProperty<bool> IsDropDownOpenProperty =
      AvaloniaProperty.Register<FxDateField, bool>(nameof(IsDropDownOpen), false);

  /// <summary>
  /// Any change rebuilds the popup content, even while the popup is closed.
  /// </summary>
  public static readonly StyledProperty<FxDatePickerView> CurrentViewProperty =
      AvaloniaProperty.Register<FxDateField, FxDatePickerView>(nameof(CurrentView), FxDatePickerView.Day);

  /// <summary>触发区宽度（直接对应触发器 Border.Width）。</summary>
  public static readonly StyledProperty<double> TriggerWidthProperty =
      AvaloniaProperty.Register<FxDateField, double>(nameof(TriggerWidth), DefaultTriggerWidth);

  /// <summary>触发区高度（直接对应触发器 Border.Height）。</summary>
  public static readonly StyledProperty<double> TriggerHeightProperty =
      AvaloniaProperty.Register<FxDateField, double>(nameof(TriggerHeight), DefaultTriggerHeight);

  /// <summary>
  /// Raised after the trigger text and browsing month are updated. It fires only when the property
  /// value actually changes, so clicking the already-selected day does not raise it.
  /// </summary>
  public event EventHandler<DateTime?>? SelectedDateChanged;

  /// <summary>A day cell was clicked; raised even when the day was already selected.</summary>
  public event EventHandler<DateTime>? DateInvoked;

  /// <summary>Latest selectable day (date part only); null means no upper bound.</summary>
  public DateTime? MaximumDate { get; set; }

  public DateTime? SelectedDate { get => GetValue(SelectedDateProperty); set => SetValue(SelectedDateProperty, value); }
  public bool IsDropDownOpen { get => GetValue(IsDropDownOpenProperty); set => SetValue(IsDropDownOpenProperty, value); }
  public FxDatePickerView CurrentView { get => GetValue(CurrentViewProperty); set => SetValue(CurrentViewProperty, value); }

  /// <summary>触发区宽度（直接对应触发器 Border.Width）。</summary>
  public double TriggerWidth { get => GetValue(TriggerWidthProperty); set => SetValue(TriggerWidthProperty, value); }

  /// <summary>触发区高度（直接对应触发器 Border.Height）。</summary>
  public double TriggerHeight { get => GetValue(TriggerHeightProperty); set => SetValue(TriggerHeightProperty, value); }

  /// <summary>
  /// The setter needs a backing field so it can skip work when the same delegate instance is
  /// assigned again.
  /// </summary>
  private Func<DateTime, bool>? _dateFilter;
  /// <summary>
  /// 日期可选条件筛选函数：返回 true 表示该日期允许被选中。
  /// 共享参数语义：不局限于"允许禁用日期"，可承载任意日期筛选逻辑（如只允许选择未来日期、工作日等）。
  /// 默认 null 表示全部允许。
  /// </summary>
  public Func<DateTime, bool>? DateFilter
  {
    get => _dateFilter;
    set
    {
      // Comparison is by reference: a new delegate with identical logic still triggers a rebuild.
      if (ReferenceEquals(_dateFilter, value)) return;
      _dateFilter = value;
      // Only the day view shows per-day enabled state, so only it is refreshed. A closed popup
      // picks up the new filter when it next opens, because opening rebuilds.
      if (IsDropDownOpen && CurrentView == FxDatePickerView.Day)
        RebuildPopupContent();
    }
  }

  /// <summary>日期是否可被选中（已选中视为允许，DateFilter 兜底判断）。</summary>
  public bool IsDateSelectable(DateTime date)
  {
    var d = date.Date;
    // The current selection is always selectable, even past MaximumDate or rejected by the filter,
    // so it never shows as disabled.
    if (SelectedDate is { } sel && sel.Date == d) return true;
    // Both sides are compared by date. With a maximum of 2024-05-10 15:00, 2024-05-10 is allowed
    // and 2024-05-11 is not.
    if (MaximumDate is { } max && d > max.Date) return false;
    // The filter receives the date at midnight. Without a filter every remaining date passes.
    return _dateFilter?.Invoke(d) ?? true;
  }

  /// <summary>
  /// Always the first day of the browsed month at midnight. Every assignment builds day 1, or
  /// shifts an existing day 1 by whole months or years.
  /// </summary>
  private DateTime _navMonth;
  /// <summary>
  /// First year of the 16-year page in the year view. Only the constructor and a SelectedDate
  /// change set it; nothing in the year view moves it.
  /// </summary>
  private int _yearGridStart;
  /// <summary>
  /// These are assigned in BuildVisualTree, which the constructor calls before anything reads them.
  /// </summary>
  private Border _triggerBorder = null!;
  private TextBlock _triggerText = null!;
  private FxPopup _popup = null!;
  private ContentControl _popupContent = null!;
  /// <summary>
  /// True while OnDropDownToggled itself changes the popup's IsOpen, so the Closed handler ignores
  /// closes it caused.
  /// </summary>
  private bool _syncingDropDown;
  /// <summary>
  /// Held so the PropertyChanged handler can be removed from the same window it was added to.
  /// </summary>
  private Window? _ownerWindow;

  static FxDateField()
  {
    SelectedDateProperty.Changed.AddClassHandler<FxDateField>((d, _) => d.OnSelectedDateChanged());
    // A null new value is treated as closed.
    IsDropDownOpenProperty.Changed.AddClassHandler<FxDateField>((d, e) => d.OnDropDownToggled((bool)(e.NewValue ?? false)));
    CurrentViewProperty.Changed.AddClassHandler<FxDateField>((d, _) => d.RebuildPopupContent());
    TriggerWidthProperty.Changed.AddClassHandler<FxDateField>((d, _) => d.UpdateTriggerSize());
    TriggerHeightProperty.Changed.AddClassHandler<FxDateField>((d, _) => d.UpdateTriggerSize());
  }

  public FxDateField()
  {
    // Without a selection, browsing starts at today's month. For a year of 2025,
    // ComputeYearGridStart gives 2011, so the page is 2011–2026.
    var today = DateTime.Today;
    _navMonth = new DateTime(today.Year, today.Month, 1);
    _yearGridStart = ComputeYearGridStart(today.Year);

    // Must run before UpdateTriggerText, because it creates _triggerText.
    BuildVisualTree();
    UpdateTriggerText();
  }

  protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
  {
    base.OnAttachedToVisualTree(e);
    // If the top level is not a Window, no handler is attached and minimizing does not close the
    // popup.
    _ownerWindow = TopLevel.GetTopLevel(this) as Window;
    if (_ownerWindow is not null)
      _ownerWindow.PropertyChanged += OnOwnerWindowPropertyChanged;
  }

  protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
  {
    if (_ownerWindow is not null)
    {
      _ownerWindow.PropertyChanged -= OnOwnerWindowPropertyChanged;
      _ownerWindow = null;
    }
    base.OnDetachedFromVisualTree(e);
  }

  private void OnOwnerWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
  {
    // Closes the dropdown only on a switch to Minimized while it is open. Other window properties
    // and states are ignored.
    if (e.Property == Window.WindowStateProperty
        && e.NewValue is WindowState ws
        && ws == WindowState.Minimized
        && IsDropDownOpen)
    {
      IsDropDownOpen = false;
    }
  }

  // ------------------- visual tree -------------------

  private void BuildVisualTree()
  {
    var icon = new GalvaRiaIcon
    {
      Width = 14,
      Height = 14,
      IconKey = FigmaIconKeys.CommonCalendar24,
      FillColorKey = "Brush.IconPrimary",
      VerticalAlignment = VerticalAlignment.Center,
      HorizontalAlignment = HorizontalAlignment.Center,
    };

    // Figma children[4]：触发区34:70602 内资料区 34:70603（x=2 padding）里 FrameText4 为容器 height:14px，
    // 图标由 FrameText4 居中 VerticalAlignment="Center"。
    // lineHeight 14 让文本渲染内容垂直居中于容器，避免默认 1.0 行高让文本"飘"在容器中央以上。
    _triggerText = new TextBlock { FontSize = 12, Height = 14, LineHeight = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) };
    // Bound to a resource observable, so the colour follows resource changes such as a theme
    // switch.
    SetDyn(_triggerText, TextBlock.ForegroundProperty, "Brush.TextPrimary");

    var contentStack = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 2,
      Height = 14,
      VerticalAlignment = VerticalAlignment.Center,
    };
    contentStack.Children.Add(icon);
    contentStack.Children.Add(_triggerText);

    // image 18:9140 描述的初始形态（24px 高 × 106px 宽按 Figma 基线），
    // 实例通过 TriggerWidthProperty / TriggerHeightProperty 把宽高传进来，
    // 并同步更新 Border.Width/Height。

    _triggerBorder = new Border
    {
      Width = TriggerWidth,
      Height = TriggerHeight,
      CornerRadius = new CornerRadius(4),
      BorderThickness = new Thickness(1),
      Padding = new Thickness(8, 0, 12, 0),
      Child = contentStack,
      Cursor = new Cursor(StandardCursorType.Hand),
      HorizontalAlignment = HorizontalAlignment.Left,
      VerticalAlignment = VerticalAlignment.Top,
    };
    SetDyn(_triggerBorder, Border.BackgroundProperty, "Brush.SurfaceButtonBase");
    SetDyn(_triggerBorder, Border.BorderBrushProperty, "Brush.Border04");
    // The whole bordered area is the click target that opens and closes the popup.
    _triggerBorder.PointerPressed += OnTriggerPointerPressed;

    // A stable child for the popup. Views are swapped by replacing its Content, while the popup
    // and its placement stay the same.
    _popupContent = new ContentControl();
    // 弹层宽度采用固定值 264px（由 WrapPopup 统一设置）。
    _popup = new FxPopup
    {
      PlacementTarget = _triggerBorder,
      Placement = PlacementMode.Bottom,
      HorizontalOffset = 0,
      VerticalOffset = 4,
      IsLightDismissEnabled = true,
      Child = _popupContent,
    };
    // Skipping closes made during OnDropDownToggled avoids writing back to IsDropDownOpen while
    // that property's own change is being handled.
    _popup.Closed += (_, _) =>
    {
      // 弹层被外部收回（如点击外部关闭）时，反向同步 IsDropDownOpen = false
      if (_syncingDropDown) return;
      if (IsDropDownOpen) IsDropDownOpen = false;
    };

    // The popup sits in the same panel as the trigger, but its position comes from
    // PlacementTarget, not from the panel layout.
    var host = new Panel();
    host.Children.Add(_triggerBorder);
    host.Children.Add(_popup);
    Content = host;
  }

  private void UpdateTriggerSize()
  {
    // Guards a size change that arrives before BuildVisualTree has created the border.
    if (_triggerBorder is null) return;
    _triggerBorder.Width = TriggerWidth;
    _triggerBorder.Height = TriggerHeight;
  }

  private void OnTriggerPointerPressed(object? sender, PointerPressedEventArgs e)
  {
    // Non-left presses are ignored and left unhandled.
    if (!e.GetCurrentPoint(_triggerBorder).Properties.IsLeftButtonPressed) return;
    // Figma image 18:9138（userState=none）：点击触发器打开并回到 Day 视图；
    // 已打开时再次点击触发器不再切换视图，由 IsDropDownOpen 翻转控制弹层关闭。
    if (!IsDropDownOpen) CurrentView = FxDatePickerView.Day;
    IsDropDownOpen = !IsDropDownOpen;
    // Marked handled so the press does not bubble to parent controls.
    e.Handled = true;
  }

  private void OnDropDownToggled(bool open)
  {
    _syncingDropDown = true;
    try
    {
      // Rebuilding before showing means the popup reflects selection or filter changes made while
      // it was closed. Closing leaves the old content in place.
      if (open) RebuildPopupContent();
      _popup.IsOpen = open;
    }
    finally
    {
      _syncingDropDown = false;
    }
  }

  // ------------------- popup views -------------------

  private void RebuildPopupContent()
  {
    // An unknown view value leaves the popup empty.
    _popupContent.Content = CurrentView switch
    {
      FxDatePickerView.Day => BuildDayView(),
      FxDatePickerView.Month => BuildMonthView(),
      FxDatePickerView.Year => BuildYearView(),
      _ => null,
    };
  }

  private Control BuildDayView()
  {
    // Header：左侧 24×24 双箭头（上一年） + 24×24 单层箭头（上一月），间距 4px（Figma 18:9129 HorizontalStackPanel）。
    var prevYear = BuildHeaderDoubleArrowButton(FigmaIconKeys.CommonDoubleArrowLeft16);
    // Each rebuild creates fresh arrow controls and handlers. The previous ones are dropped along
    // with the old content.
    prevYear.PointerPressed += (_, e) =>
    {
      if (!e.GetCurrentPoint(prevYear).Properties.IsLeftButtonPressed) return;
      // Shifting a first-of-month by a year stays on day 1: 2024-02-01 becomes 2023-02-01.
      _navMonth = _navMonth.AddYears(-1);
      RebuildPopupContent();
      e.Handled = true;
    };

    var prevMonth = BuildHeaderIconArrowButton(FigmaIconKeys.CommonArrowLeft24);
    prevMonth.PointerPressed += (_, e) =>
    {
      if (!e.GetCurrentPoint(prevMonth).Properties.IsLeftButtonPressed) return;
      _navMonth = _navMonth.AddMonths(-1);
      RebuildPopupContent();
      e.Handled = true;
    };

    // 右侧：24×24 单层箭头（下一月） + 24×24 双箭头（下一年）。
    var nextMonth = BuildHeaderIconArrowButton(FigmaIconKeys.CommonArrowRight24);
    nextMonth.PointerPressed += (_, e) =>
    {
      if (!e.GetCurrentPoint(nextMonth).Properties.IsLeftButtonPressed) return;
      _navMonth = _navMonth.AddMonths(1);
      RebuildPopupContent();
      e.Handled = true;
    };

    var nextYear = BuildHeaderDoubleArrowButton(FigmaIconKeys.CommonDoubleArrowRight16);
    nextYear.PointerPressed += (_, e) =>
    {
      if (!e.GetCurrentPoint(nextYear).Properties.IsLeftButtonPressed) return;
      _navMonth = _navMonth.AddYears(1);
      RebuildPopupContent();
      e.Handled = true;
    };

    // 中央：显示当前月份，点击按钮进入月选择页（4×3 底图）。
    // Figma 18:9113 跟随按钮宽度自动调整；Button 形态 Padding=8,0 等价于原始容器宽度。
    // Button Height=24 与前后 24×24 箭头按钮对齐。
    var yearMonthBtn = new FxButton
    {
      Variant = GalvaRiaButtonVariant.TextSecondary,
      Size = GalvaRiaControlSize.Small,
      Content = $"{_navMonth.Year}年{_navMonth.Month}月",
      FontSize = 13,
      Padding = new Thickness(8, 0),
      MinHeight = 0,
      Height = 24,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    // Changing CurrentView triggers the rebuild through the class handler, so no explicit rebuild
    // is needed here.
    yearMonthBtn.Click += (_, _) => CurrentView = FxDatePickerView.Month;

    // Header 整体居中，分布为 |双箭头 单箭头| 年月按钮 |单箭头 双箭头|。
    // 3 列 Grid：col0 = 左组双/单箭头，col1 = 年月按钮，col2 = 右组单/双箭头。
    var leftStack = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 4,
      Height = 24,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    leftStack.Children.Add(prevYear);
    leftStack.Children.Add(prevMonth);

    var rightStack = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 4,
      Height = 24,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    rightStack.Children.Add(nextMonth);
    rightStack.Children.Add(nextYear);

    var headerRow = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
      Height = 24,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    Grid.SetColumn(leftStack, 0);
    Grid.SetColumn(yearMonthBtn, 1);
    Grid.SetColumn(rightStack, 2);
    headerRow.Children.Add(leftStack);
    headerRow.Children.Add(yearMonthBtn);
    headerRow.Children.Add(rightStack);

    // 月日栅格：固定 7 列（日一二三四五六），首行为星期标题，
    // 其后渲染出固定 6 行（42 个格子），不依赖月份长短自动调整高度。
    var dayGrid = new UniformGrid { Columns = 7, Rows = 7 };
    foreach (var w in new[] { "日", "一", "二", "三", "四", "五", "六" })
      dayGrid.Children.Add(BuildWeekdayLabel(w));

    DateTime firstOfMonth = _navMonth;
    // Sunday-first layout. For _navMonth 2024-05-01, a Wednesday, firstWeekDay is 3 and gridStart
    // is 2024-04-28. The 42 cells then run through 2024-06-08.
    int firstWeekDay = (int)firstOfMonth.DayOfWeek;        // Sunday = 0
    DateTime gridStart = firstOfMonth.AddDays(-firstWeekDay);  // 回溯到周日

    for (int i = 0; i < 42; i++)
    {
      var date = gridStart.AddDays(i);
      // Comparing the month number alone is enough, because 42 consecutive days never reach the
      // same month of another year.
      bool inCurrentMonth = date.Month == _navMonth.Month;
      bool isSelected = SelectedDate.HasValue && SelectedDate.Value.Date == date.Date;
      dayGrid.Children.Add(BuildDayCell(date, inCurrentMonth, isSelected));
    }

    // 内容区：Header 在上、日期栅格在下（含前后相邻月补足）。
    var dayContent = new StackPanel { Spacing = 0 };
    dayContent.Children.Add(headerRow);
    dayContent.Children.Add(dayGrid);

    // Day view frame: 296 high with 4 padding.
    return WrapPopup(dayContent, 296, 4);
  }

  /// <summary>视图 Header 单箭头按钮（上一月 / 下一月）。</summary>
  private Border BuildHeaderIconArrowButton(string iconKey)
  {
    var icon = new GalvaRiaIcon
    {
      Width = HeaderArrowIconSize,
      Height = HeaderArrowIconSize,
      IconKey = iconKey,
      FillColorKey = "Brush.IconSecondary",
      HoverFillResourceKey = "Brush.IconPrimary",
      VerticalAlignment = VerticalAlignment.Center,
      HorizontalAlignment = HorizontalAlignment.Center,
    };
    // The transparent background makes the whole 24×24 square hit-testable, not just the icon's
    // pixels.
    return new Border
    {
      Width = HeaderArrowButtonSize,
      Height = HeaderArrowButtonSize,
      CornerRadius = new CornerRadius(4),
      Background = Brushes.Transparent,
      Cursor = new Cursor(StandardCursorType.Hand),
      VerticalAlignment = VerticalAlignment.Center,
      Child = icon,
    };
  }

  /// <summary>视图 Header 双箭头按钮（image 18:9181 上一年 + 18:9183 下一年）。</summary>
  private Border BuildHeaderDoubleArrowButton(string iconKey)
  {
    var icon = new GalvaRiaIcon
    {
      Width = HeaderArrowIconSize,
      Height = HeaderArrowIconSize,
      IconKey = iconKey,
      FillColorKey = "Brush.IconSecondary",
      HoverFillResourceKey = "Brush.IconPrimary",
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    // A fixed 24×24 grid centres the 16px icon inside the button square.
    var wrapper = new Grid
    {
      Width = HeaderArrowButtonSize,
      Height = HeaderArrowButtonSize,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    wrapper.Children.Add(icon);
    return new Border
    {
      Width = HeaderArrowButtonSize,
      Height = HeaderArrowButtonSize,
      CornerRadius = new CornerRadius(4),
      Background = Brushes.Transparent,
      Cursor = new Cursor(StandardCursorType.Hand),
      VerticalAlignment = VerticalAlignment.Center,
      Child = wrapper,
    };
  }

  private TextBlock BuildWeekdayLabel(string text)
  {
    // Figma 18:9135 星期列表文本：13px，颜色 Text_Secondary。
    var tb = new TextBlock
    {
      Text = text,
      FontSize = 13,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      Width = 32, Height = 32,
      TextAlignment = TextAlignment.Center,
    };
    SetDyn(tb, TextBlock.FontFamilyProperty, FontKeys.Family);
    SetDyn(tb, TextBlock.ForegroundProperty, "Brush.TextSecondary");
    return tb;
  }

  internal FxButton BuildDayCell(DateTime date, bool inCurrentMonth, bool isSelected)
  {
    // A day that fails IsDateSelectable becomes a disabled button, so its Click never fires.
    bool selectable = IsDateSelectable(date);  // DateFilter 禁用日期视觉弱化 + 不可点击

    // 32×32 日期单元格。
    var text = $"{date.Day}";
    var dayBtn = new FxButton
    {
      Width = 32, Height = 32,
      MinWidth = 0, MinHeight = 0,
      Padding = new Thickness(0),
      FontSize = 13,
      Content = text,
      Variant = isSelected ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Ghost,
      IsEnabled = selectable,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      HorizontalContentAlignment = HorizontalAlignment.Center,
      VerticalContentAlignment = VerticalAlignment.Center,
    };
    // 选中态文本为 TextOnColor；其余按可选/本月/非本月区分前景色。
    if (isSelected)
    {
      // Selected cells always pass IsDateSelectable, so the disabled colour never applies to them.
      ContentControlExtension.SetForegroundKey(dayBtn, "Brush.TextOnColor");
    }
    else
    {
      // Precedence is disabled, then in-month, then out-of-month. A filtered day is TextDisable in
      // any month; an allowed adjacent-month day is TextTertiary.
      ContentControlExtension.SetForegroundKey(dayBtn, !selectable
          ? "Brush.TextDisable"
          : inCurrentMonth ? "Brush.TextPrimary" : "Brush.TextTertiary");
    }

    var captured = date;
    // The order matters for listeners. Setting SelectedDate first moves the browsing month, and
    // DateInvoked runs last, with the new date already set and the popup closed.
    dayBtn.Click += (_, _) =>
    {
      SelectedDate = captured;
      IsDropDownOpen = false;
      DateInvoked?.Invoke(this, captured);
    };
    return dayBtn;
  }

  private Control BuildMonthView()
  {
    // image 18:9113 描述月选择视图：当前年及前后各一年，每年 12 个月份单元格。
    int currentYear = _navMonth.Year;
    var stack = new StackPanel { Spacing = 12 };
    for (int row = -1; row <= 1; row++)
    {
      int rowYear = currentYear + row;
      stack.Children.Add(BuildMonthYearSection(rowYear));
    }

    // Three 12-month sections exceed the frame, so only vertical scrolling is enabled.
    var scroll = new ScrollViewer
    {
      Content = stack,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    // Header 两侧箭头（上一年/下一年）。
    var leftArrow = BuildHeaderDoubleArrowButton(FigmaIconKeys.CommonArrowLeft24);
    leftArrow.PointerPressed += (_, e) =>
    {
      if (!e.GetCurrentPoint(leftArrow).Properties.IsLeftButtonPressed) return;
      // Each arrow shifts the browsed year by one, which also moves the three-year window.
      _navMonth = _navMonth.AddYears(-1);
      RebuildPopupContent();
      e.Handled = true;
    };

    var rightArrow = BuildHeaderDoubleArrowButton(FigmaIconKeys.CommonArrowRight24);
    rightArrow.PointerPressed += (_, e) =>
    {
      if (!e.GetCurrentPoint(rightArrow).Properties.IsLeftButtonPressed) return;
      _navMonth = _navMonth.AddYears(1);
      RebuildPopupContent();
      e.Handled = true;
    };

    var yearBtn = new FxButton
    {
      Variant = GalvaRiaButtonVariant.TextSecondary,
      Size = GalvaRiaControlSize.Small,
      Content = $"{currentYear}年",
      FontSize = 13,
      Padding = new Thickness(8, 0),
      MinHeight = 0,
      Height = 24,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    // Goes up one level, to the year view.
    yearBtn.Click += (_, _) => CurrentView = FxDatePickerView.Year;

    var headerRow = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto"),
      Height = 24,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    Grid.SetColumn(leftArrow, 0);
    Grid.SetColumn(yearBtn, 1);
    Grid.SetColumn(rightArrow, 2);
    headerRow.Children.Add(leftArrow);
    headerRow.Children.Add(yearBtn);
    headerRow.Children.Add(rightArrow);

    // 行顺序：月份导航按钮在年份列表上侧
    var outerStack = new Grid
    {
      RowDefinitions = new RowDefinitions("Auto,*"),
    };
    Grid.SetRow(headerRow, 0);
    Grid.SetRow(scroll, 1);
    outerStack.Children.Add(headerRow);
    outerStack.Children.Add(scroll);

    return WrapPopup(outerStack, 296, 12);
  }

  private Control BuildMonthYearSection(int year)
  {
    var title = new TextBlock
    {
      Text = year.ToString(),
      FontSize = 12,
      Margin = new Thickness(0, 0, 0, 0)
    };
    SetDyn(title, TextBlock.ForegroundProperty, "Brush.TextSecondary");

    // image 18:9113 月选择页为 4×3 区域。
    var pane = new UniformGrid { Columns = 4, Rows = 3 };
    for (int m = 1; m <= 12; m++)
    {
      pane.Children.Add(BuildMonthCell(year, m));
    }

    var block = new StackPanel { Spacing = 8 };
    block.Children.Add(title);
    block.Children.Add(pane);
    return block;
  }

  private Control BuildMonthCell(int year, int month)
  {
    // Figma 18:9152（status section）由选中年月决定哪些单元高亮。
    bool isSelected = SelectedDate is { } sel && sel.Year == year && sel.Month == month;
    var text = $"{month}月";

    if (isSelected)
    {
      // Figma 18:9150：选中态 = BrandPrimary 1px 描边 + 中心文本 BrandPrimary 12 px；单元格背景透明，
      // 让弹层背景呈现。通过颜色资源绑定跟随主题切换。
      var mTextBlock = new TextBlock { Text = text, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
      SetDyn(mTextBlock, TextBlock.ForegroundProperty, "Brush.BrandPrimary");
      var border = new Border
      {
        Width = 54, Height = 24,
        CornerRadius = new CornerRadius(4),
        BorderThickness = new Thickness(1),
        Background = Brushes.Transparent,
        Margin = new Thickness(2),
        Cursor = new Cursor(StandardCursorType.Hand),
        Child = mTextBlock,
      };
      SetDyn(border, Border.BorderBrushProperty, "Brush.BrandPrimary");
      border.PointerPressed += (_, e) =>
      {
        if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
        // Picking a month only moves browsing to that month's first day and returns to the day
        // view. SelectedDate is unchanged.
        _navMonth = new DateTime(year, month, 1);
        CurrentView = FxDatePickerView.Day;
        e.Handled = true;
      };
      return border;
    }

    var monthBtn = new FxButton
    {
      Width = 54, Height = 24,
      MinWidth = 0, MinHeight = 0,
      Padding = new Thickness(8, 0),
      FontSize = 12,
      Margin = new Thickness(2),
      Content = $"{month}月",
      Variant = GalvaRiaButtonVariant.Default,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    // Unselected month cells take the shared base background and hover swap.
    ApplySurfaceButtonBaseHover(monthBtn);
    monthBtn.Click += (_, _) =>
    {
      _navMonth = new DateTime(year, month, 1);
      CurrentView = FxDatePickerView.Day;
    };
    return monthBtn;
  }

  private Control BuildYearView()
  {
    // Figma 18:9153（status section）：选中态（单元格 18:9158）= BrandPrimary 1px 描边 + 中心文本 BrandPrimary(12px)。
    // 选中年由 SelectedDate（无则 _navMonth）决定。
    var grid = new UniformGrid { Columns = 4, Rows = 4 };
    // The highlighted year is the selection's year, or the browsed year when nothing is selected.
    int current = SelectedDate?.Year ?? _navMonth.Year;
    for (int i = 0; i < YearGridCount; i++)
    {
      // Cells run left to right, top to bottom from _yearGridStart. Start 2011 fills 2011–2026.
      int y = _yearGridStart + i;
      bool isCurrent = y == current;
      grid.Children.Add(BuildYearCell(y, isCurrent));
    }

    // image 18:8657 年选择页结构：年份标题文本 + 年份栅格
    // 标题 13px、margin=0,0,0,8；单元格 54×24 Padding=8×0 圆角 4px。
    var yearLabel = new TextBlock
    {
      Text = $"{current}年",
      FontSize = 13,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(0, 0, 0, 8),
    };
    SetDyn(yearLabel, TextBlock.ForegroundProperty, "Brush.TextPrimary");

    var card = new StackPanel { Spacing = 0 };
    card.Children.Add(yearLabel);
    card.Children.Add(grid);

    // 弹层高度 172、内边距 12px、单元格 Margin=2。
    return WrapPopup(card, 172, 12);
  }

  private Control BuildYearCell(int year, bool selected)
  {
    if (selected)
    {
      // 选中态：Border 1px BrandPrimary 描边 + 透明背景；
      // 文本 BrandPrimary 水平与垂直居中，文本 12px。
      var yTextBlock = new TextBlock { Text = year.ToString(), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
      SetDyn(yTextBlock, TextBlock.ForegroundProperty, "Brush.BrandPrimary");
      var border = new Border
      {
        Width = 54, Height = 24,
        CornerRadius = new CornerRadius(4),
        BorderThickness = new Thickness(1),
        Background = Brushes.Transparent,
        Margin = new Thickness(2),
        Cursor = new Cursor(StandardCursorType.Hand),
        Child = yTextBlock,
      };
      SetDyn(border, Border.BorderBrushProperty, "Brush.BrandPrimary");
      border.PointerPressed += (_, e) =>
      {
        if (!e.GetCurrentPoint(border).Properties.IsLeftButtonPressed) return;
        // The browsed month number is kept. With _navMonth at 2024-05-01, clicking 2019 gives
        // 2019-05-01, and the month view shows 2018–2020.
        _navMonth = new DateTime(year, _navMonth.Month, 1);
        CurrentView = FxDatePickerView.Month;
        e.Handled = true;
      };
      return border;
    }

    // 非选中态：按钮 + SurfaceButtonBase 背景 + 2px 外边距。
    var yyBtn = new FxButton
    {
      Width = 54, Height = 24,
      MinWidth = 0, MinHeight = 0,
      Padding = new Thickness(8, 0),
      FontSize = 12,
      Margin = new Thickness(2),
      Content = year.ToString(),
      Variant = GalvaRiaButtonVariant.Default,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    };
    ApplySurfaceButtonBaseHover(yyBtn);
    yyBtn.Click += (_, _) =>
    {
      // Same as the selected-cell branch: keep the month number, switch year, go to the month
      // view.
      _navMonth = new DateTime(year, _navMonth.Month, 1);
      CurrentView = FxDatePickerView.Month;
    };
    return yyBtn;
  }

  /// <summary>视图内容 Button（月/年选择栏）底色覆盖为 SurfaceButtonBase，
  /// 指针进入时切换为 SurfaceHover，离开时恢复。</summary>
  private static void ApplySurfaceButtonBaseHover(FxButton button)
  {
    // The hover handlers set the background key directly, so they override whatever the button
    // variant would show.
    ContentControlExtension.SetBackgroundKey(button, "Brush.SurfaceButtonBase");
    button.PointerEntered += (_, _) => ContentControlExtension.SetBackgroundKey(button, "Brush.SurfaceHover");
    button.PointerExited += (_, _) => ContentControlExtension.SetBackgroundKey(button, "Brush.SurfaceButtonBase");
  }

  /// <summary>
  /// The frame has a fixed 264 width and a caller-given height. ClipToBounds hides anything that
  /// overflows.
  /// </summary>
  private Border WrapPopup(Control content, double height, double padding)
  {
    // Figma Frame3755 Fill=Surface_Tertiary、BorderBrush=Border_12（弹层边界框 0.5px）、圆角 6px。
    var border = new Border
    {
      Width = 264,
      Height = height,
      Padding = new Thickness(padding),
      CornerRadius = new CornerRadius(6),
      BorderThickness = new Thickness(0.5),
      Child = content,
      ClipToBounds = true,
    };
    SetDyn(border, Border.BackgroundProperty, "Brush.SurfaceTertiary");
    SetDyn(border, Border.BorderBrushProperty, "Brush.Border12");
    return border;
  }

  // ------------------- helpers -------------------

  private void OnSelectedDateChanged()
  {
    UpdateTriggerText();
    // Clearing the selection leaves browsing where it was. A date moves both the day view and the
    // year page to it.
    if (SelectedDate is { } sel)
    {
      _navMonth = new DateTime(sel.Year, sel.Month, 1);
      _yearGridStart = ComputeYearGridStart(sel.Year);
    }
    SelectedDateChanged?.Invoke(this, SelectedDate);
  }

  private void UpdateTriggerText()
  {
    // Formats only the date part, so a time component in SelectedDate never appears.
    _triggerText.Text = SelectedDate is { } sel ? sel.ToString(DateFormat) : PlaceholderText;
  }

  /// <summary>把年份映射到 [YearGridBase, YearGridBase + YearGridCount) 的对齐起点；保持整 16 年一帧。</summary>
  private static int ComputeYearGridStart(int year)
  {
    // Floor division into 16-year pages anchored at 2011. 2030 gives raw 19, so the page starts at
    // 2027. The negative branch subtracts 15 first, because C# integer division truncates toward
    // zero: 2010 gives raw -1, (-16)/16 = -1, so the page starts at 1995 and covers 1995–2010.
    int raw = year - YearGridBase;
    return raw >= 0 ? (raw / YearGridCount) * YearGridCount + YearGridBase
                    : ((raw - (YearGridCount - 1)) / YearGridCount) * YearGridCount + YearGridBase;
  }

  private static void SetDyn(StyledElement el, AvaloniaProperty prop, string key)
  {
    // The binding follows the resource lookup from this element, so a changed resource value
    // updates the property automatically.
    el.Bind(prop, el.GetResourceObservable(key));
  }
}
