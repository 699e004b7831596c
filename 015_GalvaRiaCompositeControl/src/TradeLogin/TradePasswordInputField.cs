/*
 * Builds a password field in code: a bordered row with an optional label, a masked TextBox with a
 * self-drawn placeholder laid over it, and an eye button that switches masking on and off. The
 * constructor first adds local styles that strip the TextBox template's own background, borders,
 * scroll bars and buttons, so only the outer Border draws the frame. BuildField then creates the
 * visual tree and wires the events. Every text change is filtered to printable ASCII, updates the
 * placeholder, may clear the error state and raises PasswordChanged. SetError and the focus
 * handlers share _hasError to choose the border brush, and Enter raises LoginRequested.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.TradeLogin;

/// <summary>
/// 交易密码输入框（ASCII 字符清洗）。
/// </summary>
public class TradePasswordInputField : UserControl
{
    /// <summary>
    /// Assigned in BuildField, which the constructor calls, so these are non-null once construction
    /// finishes.
    /// </summary>
    private TextBox _box = null!;
    private TextBlock _placeholder = null!;
    /// <summary>眼睛开关。</summary>
    private FxButton _eyeBtn = null!;

    private Border _border = null!;
    /// <summary>
    /// False means the text is masked. This flag drives both PasswordChar and the eye icon.
    /// </summary>
    private bool _pwdVisible;
    /// <summary>必填校验失败，红色边框显示中。</summary>
    private bool _hasError;
    /// <summary>
    /// Reentrancy guard: writing cleaned text back inside TextChanged changes Text again, and this
    /// flag keeps that nested change from running the filter a second time.
    /// </summary>
    private bool _isSanitizing;
    /// <summary>
    /// Constructor options kept for later use by SetError, the focus handlers and UpdateEyeIcon.
    /// </summary>
    private readonly bool _removeFieldBorder;
    private readonly bool _useFigmaEyeIcon;
    private readonly double _eyeIconSize;
    private readonly string _borderKey;
    private readonly bool _showPlaceholder;
    private readonly bool _clearErrorOnTextChanged;

    /// <summary>
    /// Returns "" when the box or its text is null. Otherwise the text has already passed through
    /// SanitizePassword in the TextChanged handler.
    /// </summary>
    public string Password => _box?.Text ?? "";
    public event Action? PasswordChanged;
    public event Action? LoginRequested;

    public TradePasswordInputField(string? labelText = null,
        double inputHeight = 28,
        string placeholderText = "请输入交易密码",
        // 为标签预留的最小宽度（<=0 时标签按内容宽度显示）。
        double labelMinWidth = 0,
        Thickness? fieldPadding = null,
        double? textFontSize = null,
        double? labelFontSize = null,
        // 眼睛按钮区宽度（使用 Figma 眼睛图标时按眼睛图标尺寸）。
        double eyeButtonWidth = 22,
        // 眼睛图标尺寸。
        double eyeIconSize = 14,
        // true 时密码外层不画字段边框（保留底背景）。
        bool removeFieldBorder = false,
        // true 时使用 Figma 眼睛图标；false 时保留旧矢量眼睛。
        bool useFigmaEyeIcon = true,
        string backgroundKey = "SurfaceBrush",
        string borderKey = "BorderBrush",
        bool clearErrorOnTextChanged = true)
    {
        ThemeMetricAutoBinder.EnableFor(this);
        // A null, empty or whitespace-only placeholder text means the self-drawn placeholder is
        // never shown.
        _showPlaceholder = !string.IsNullOrWhiteSpace(placeholderText);
        _clearErrorOnTextChanged = clearErrorOnTextChanged;
        _removeFieldBorder = removeFieldBorder;
        _useFigmaEyeIcon = useFigmaEyeIcon;
        _eyeIconSize = eyeIconSize;
        _borderKey = borderKey;

        // Styles added to this control reach the inner TextBox, so the TextBox stays transparent
        // and borderless inside _border.
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TextBox.BackgroundProperty, Brushes.Transparent),
                new Setter(TextBox.BorderThicknessProperty, new Thickness(0)),
                new Setter(TextBox.PaddingProperty, new Thickness(0, 2, 0, 2)),
                new Setter(TextBox.MinHeightProperty, 0d)
            }
        });
        // Gives the template watermark the same tertiary colour and smaller font as the self-drawn
        // placeholder.
        Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<TextBlock>().Name("PART_Watermark"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Themes.Brushes["Brush.TextTertiary"]),
                new Setter(TextBlock.FontSizeProperty, new DynamicResourceExtension(FontKeys.Smaller))
            }
        });
        // One style per template state, so hover, focus and selection cannot bring back a border
        // or background. The empty entry stands for the base state with no pseudo-class.
        foreach (var cls in new[] { "", ":pointerover", ":focus", ":focus-visible", ":focus-within", ":selected" })
        {
            // Local copy that the selector lambda captures.
            var pseudoClass = cls;
            Styles.Add(new Style(x =>
            {
                var s = x.OfType<TextBox>();
                // The empty string adds no Class, so that style matches the base state.
                if (!string.IsNullOrEmpty(pseudoClass))
                    s = s.Class(pseudoClass);
                return s.Template().OfType<Border>().Name("PART_BorderElement");
            })
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0))
                }
            });
        }
        // Catch-all for any other Border inside the TextBox template.
        Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                new Setter(Border.BorderThicknessProperty, new Thickness(0))
            }
        });
        // Disables scrolling in both directions inside the single-line input.
        Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<ScrollViewer>())
        {
            Setters =
            {
                new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled),
                new Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled)
            }
        });
        // Hides the ScrollBar parts and collapses them to zero size so they take no space and
        // cannot be hit.
        Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<ScrollViewer>().Template().OfType<ScrollBar>())
        {
            Setters =
            {
                new Setter(IsVisibleProperty, false),
                new Setter(InputElement.IsHitTestVisibleProperty, false),
                new Setter(WidthProperty, 0d), new Setter(HeightProperty, 0d),
                new Setter(MinWidthProperty, 0d), new Setter(MinHeightProperty, 0d),
                new Setter(OpacityProperty, 0d)
            }
        });
        // Hides any Button inside the TextBox template and collapses it to zero size.
        Styles.Add(new Style(x => x.OfType<TextBox>().Template().OfType<Button>())
        {
            Setters =
            {
                new Setter(IsVisibleProperty, false),
                new Setter(InputElement.IsHitTestVisibleProperty, false),
                new Setter(WidthProperty, 0d), new Setter(HeightProperty, 0d),
                new Setter(OpacityProperty, 0d)
            }
        });

        // When no label font size is given, the theme's Smaller font size is used.
        Content = BuildField(labelText, inputHeight, placeholderText, labelMinWidth, fieldPadding,
            textFontSize, labelFontSize ?? Themes.Fonts[FontKeys.Smaller], eyeButtonWidth, backgroundKey, borderKey);
    }

    /// <summary>红色/恢复边框（如密码格式校验失败）。</summary>
    public void SetError(bool hasError)
    {
        // Stored so that the focus handlers and the TextChanged handler keep or clear the red
        // frame.
        _hasError = hasError;
        // With removeFieldBorder true, clearing the error gives a transparent brush and a
        // thickness of 0, while an error still shows a red 1px frame.
        _border.BorderBrush = hasError
            ? Themes.Brushes["Brush.StatusError100"]
            : _removeFieldBorder ? Brushes.Transparent : Themes.Brushes[_borderKey];
        _border.BorderThickness = hasError ? new Thickness(1) : (_removeFieldBorder ? new Thickness(0) : new Thickness(1));
    }

    /// <summary>设置焦点到密码框。</summary>
    public void Focus() => _box?.Focus();

    /// <summary>清除密码。</summary>
    public void ClearPassword()
    {
        // Setting Text raises TextChanged, which shows the placeholder again and raises
        // PasswordChanged.
        if (_box != null) _box.Text = string.Empty;
    }

    public void SetPassword(string? password)
    {
        // The value is filtered before it is assigned, so the TextChanged handler finds nothing to
        // rewrite; null is treated as empty.
        if (_box != null)
            _box.Text = SanitizePassword(password ?? string.Empty);
    }

    public void SetReadOnly(bool readOnly)
    {
        if (_box != null) _box.IsReadOnly = readOnly;
    }

    /// <summary>设为 <c>false</c> 时禁用可见性切换并强制隐藏密码。</summary>
    public void SetVisibilityToggleEnabled(bool enabled)
    {
        // Returns when the button does not exist.
        if (_eyeBtn == null) return;
        _eyeBtn.IsEnabled = enabled;
        _eyeBtn.Opacity = enabled ? 1 : 0.4;
        // Disabling the toggle forces masked text and resets the icon to the hidden state.
        if (!enabled)
        {
            _pwdVisible = false;
            ApplyPasswordVisibility();
            UpdateEyeIcon();
        }
    }

    private Control BuildField(string? labelText, double inputHeight,
        string placeholderText, double labelMinWidth, Thickness? fieldPadding, double? textFontSize, double labelFontSize,
        double eyeButtonWidth, string backgroundKey, string borderKey)
    {
        // With a label the columns are label (0), input (1) and eye (2); without one they are
        // input (0) and eye (1).
        var hasLabel = !string.IsNullOrEmpty(labelText);

        _border = new Border
        {
            Height = inputHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _border.SetBackgroundKey(backgroundKey);
        // When the field border is removed, only the background remains.
        if (_removeFieldBorder)
        {
            _border.BorderBrush = Brushes.Transparent;
            _border.BorderThickness = new Thickness(0);
        }
        else
        {
            _border.SetBorderBrushKey(borderKey);
            _border.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        }
        // 登录页输入框（高度 >= 40）使用 RadiusMd；小输入框继续用 RadiusSm。
        _border.SetCornerRadiusMetric(inputHeight >= 40
            ? ComponentMetricKeys.RadiusMd
            : ComponentMetricKeys.RadiusSm);

        // Padding precedence: an explicit fieldPadding wins, then PaddingLg left/right with
        // PaddingMd top/bottom when there is a label, else PaddingMd on all sides.
        if (fieldPadding is { } fp)
        {
            _border.Padding = fp;
        }
        else if (hasLabel)
        {
            _border.SetPaddingMetrics(ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingMd);
        }
        else
        {
            _border.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd);
        }

        var innerGrid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        int inputColumn = 0;

        if (hasLabel)
        {
            // 左侧标签列：宽度 = labelMinWidth
            innerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // A width of NaN leaves the label sized to its content.
            var lblWidth = labelMinWidth > 0 ? labelMinWidth : double.NaN;
            var label = new FxTextBlock { Text = labelText!, Width = lblWidth, VerticalAlignment = VerticalAlignment.Center };
            label.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone); // 字段间隔
            label.SetFontSizeKey(FontKeys.Smaller);
            // 表单标签用次要文字色
            label.SetForegroundKey("TextSecondaryBrush");
            Grid.SetColumn(label, 0);
            innerGrid.Children.Add(label);
            // The input shifts one column right to make room for the label.
            inputColumn = 1;
        }

        // 输入列
        innerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // 眼睛列
        innerGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var inputPanel = new Panel();

        // Starts masked with '*', matching _pwdVisible being false.
        _box = new TextBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Themes.Brushes["TextPrimaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            LineHeight = Themes.Fonts[LineHeightKeys.Height18],
            PasswordChar = '*'
        };
        // A fixed size when one is given, otherwise a dynamic binding to the theme's Smaller font
        // size.
        if (textFontSize.HasValue)
            _box.FontSize = textFontSize.Value;
        else
            _box.Bind(TextBox.FontSizeProperty, new DynamicResourceExtension(FontKeys.Smaller));
        // 内边距由外层 Border 提供。
        _box.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);

        _box.Bind(TextBox.CaretBrushProperty, new DynamicResourceExtension("PrimaryBrush"));

        // 自绘占位符
        _placeholder = new FxTextBlock { Text = placeholderText ?? string.Empty, VerticalAlignment = VerticalAlignment.Center, LineHeight = Themes.Fonts[LineHeightKeys.Height18], IsHitTestVisible = false };
        _placeholder.Foreground = Themes.Brushes["Brush.TextTertiary"];
        _placeholder.SetFontSizeKey(FontKeys.Smaller);

        // 仅允许 0x20..0x7E
        AsciiPasswordInputBehavior.SetIsEnabled(_box, true);

        // Order matters: clean the text first, then update the placeholder and error state from
        // the cleaned text, then notify listeners.
        _box.TextChanged += (_, _) =>
        {
            if (!_isSanitizing)
            {
                var clean = SanitizePassword(_box.Text ?? string.Empty);
                // An ordinal comparison detects any character the filter removed.
                if (!string.Equals(clean, _box.Text, StringComparison.Ordinal))
                {
                    _isSanitizing = true;
                    // The caret is clamped to the cleaned length. For example, "ab\tc" with the
                    // caret at 4 becomes "abc", and the caret moves to 3.
                    var caret = Math.Min(_box.CaretIndex, clean.Length);
                    _box.Text = clean;
                    _box.CaretIndex = caret;
                    _isSanitizing = false;
                }
            }

            var isEmpty = string.IsNullOrEmpty(_box.Text);
            // Shown only when a placeholder exists and the box is empty.
            _placeholder.IsVisible = _showPlaceholder && isEmpty; // 输入后隐藏
            // 用户修改后撤销红框，避免错误提示与“无效”边框常驻。
            if (_hasError && _clearErrorOnTextChanged)
                SetError(false);
            PasswordChanged?.Invoke();
        };
        // On focus the frame turns primary, or stays red while an error is set. When the field
        // border is removed, nothing changes.
        _box.GotFocus += (_, _) =>
        {
            if (!_removeFieldBorder)
                _border.BorderBrush = _hasError ? Themes.Brushes["Brush.StatusError100"] : Themes.Brushes["PrimaryBrush"];
        };
        // Restores the resting or error brush and reapplies the current masking state.
        _box.LostFocus += (_, _) =>
        {
            _border.BorderBrush = _hasError
                ? Themes.Brushes["Brush.StatusError100"]
                : _removeFieldBorder ? Brushes.Transparent : Themes.Brushes[_borderKey];
            ApplyPasswordVisibility();
        };
        // Enter raises LoginRequested. The key event is not marked handled.
        _box.KeyDown += (_, e) => { if (e.Key == Key.Enter) LoginRequested?.Invoke(); };

        inputPanel.Children.Add(_box);
        inputPanel.Children.Add(_placeholder);

        Grid.SetColumn(inputPanel, inputColumn);

        // -------- 眼睛按钮 --------
        var actualEyeWidth = _useFigmaEyeIcon ? _eyeIconSize : eyeButtonWidth;
        // Not focusable, so clicking the eye does not pull focus away from the text box.
        _eyeBtn = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Secondary,
            Width = actualEyeWidth,
            Height = _eyeIconSize,
            Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Focusable = false
        };

        // Draws the initial icon for the masked state.
        UpdateEyeIcon();

        // Each click flips visibility, then updates the masking and the icon together.
        _eyeBtn.Click += (_, _) =>
        {
            _pwdVisible = !_pwdVisible;
            ApplyPasswordVisibility();
            UpdateEyeIcon();
        };

        // Always the column right after the input.
        Grid.SetColumn(_eyeBtn, inputColumn + 1);

        innerGrid.Children.Add(inputPanel);
        innerGrid.Children.Add(_eyeBtn);

        _border.Child = innerGrid;

        return _border;
    }

    /// <summary>
    /// 按密码可见状态更新眼睛图标。
    /// </summary>
    private void UpdateEyeIcon()
    {
        // The icon path uses a Figma key at _eyeIconSize and clears any vector content left from
        // the other path.
        if (_useFigmaEyeIcon)
        {
            _eyeBtn!.IconKey = _pwdVisible ? FigmaIconKeys.CommonVisibilityOn24 : FigmaIconKeys.CommonVisibilityOff24;
            _eyeBtn.IconSize = _eyeIconSize;
            _eyeBtn.Content = null;
            return;
        }

        // eye shape
        var eyePath = new Avalonia.Controls.Shapes.Path
        {
            Data = new GeometryGroup
            {
                // eye outline
                Children = {
                        Geometry.Parse("M0,5 C3.5,0 10.5,0 14,5 C10.5,10 3.5,10 0,5 Z"),
                        new EllipseGeometry(new Rect(4.5, 2, 5, 6))
                    },
                FillRule = FillRule.EvenOdd
            }
        };
        // The fill follows the theme brush through a binding.
        eyePath.BindFillBrush("Brush.IconSecondary");

        // A 14x10 canvas matches the eye geometry's coordinate range (0..14 by 0..10).
        var cc = new Canvas { Width = 14, Height = 10 };
        cc.Children.Add(eyePath);

        // Hidden state: a diagonal slash is drawn across the eye.
        if (!_pwdVisible)
        {
            // slash
            var line = new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Point(1, 9),
                EndPoint = new Point(13, 1),
                StrokeThickness = 1.5
            };
            line.BindStrokeBrush("Brush.IconSecondary");
            cc.Children.Add(line);
        }

        // The icon key is cleared so the vector content is what gets shown.
        _eyeBtn!.IconKey = string.Empty;
        _eyeBtn.Content = new FxViewbox { Width = 14, Height = 10, Child = cc };
    }

    private void ApplyPasswordVisibility()
    {
        // '\0' means no masking character, so the text appears in plain form.
        _box.PasswordChar = _pwdVisible ? '\0' : '*';
    }

    /// <summary>
    /// ASCII 过滤：仅保留 0x20..0x7E 字符。
    /// </summary>
    private static string SanitizePassword(string text)
    {
        // Null or empty input gives an empty string.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // The output can never be longer than the input, so a buffer of the input's length is
        // enough and only the first len characters are used.
        var buf = new char[text.Length];
        int len = 0;
        foreach (var ch in text)
        {
            if (ch >= '\x20' && ch <= '\x7E')
                buf[len++] = ch;
        }
        return new string(buf, 0, len);
    }
}
