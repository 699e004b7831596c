using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;

namespace GalvaRia.UI;

/// <summary>
/// 步骤条中的一个步骤：状态圆点、标题与说明。状态由所在的 <see cref="FxSteps"/> 按当前步骤推出，
/// <see cref="IsStatusLocked"/> 为 true 时保留自己设置的状态。
/// </summary>
public class FxStep : FxStackPanel
{
    public static readonly StyledProperty<string?> TitleProperty =
        AvaloniaProperty.Register<FxStep, string?>(nameof(Title));

    public static readonly StyledProperty<string?> DescriptionProperty =
        AvaloniaProperty.Register<FxStep, string?>(nameof(Description));

    public static readonly StyledProperty<FxStepStatus> StatusProperty =
        AvaloniaProperty.Register<FxStep, FxStepStatus>(nameof(Status));

    public static readonly StyledProperty<bool> IsStatusLockedProperty =
        AvaloniaProperty.Register<FxStep, bool>(nameof(IsStatusLocked));

    private readonly Ellipse _dot;
    private readonly FxTextBlock _title;
    private readonly FxTextBlock _description;

    static FxStep()
    {
        TitleProperty.Changed.AddClassHandler<FxStep>((step, e) => step._title.Text = e.NewValue as string);
        DescriptionProperty.Changed.AddClassHandler<FxStep>((step, e) =>
        {
            step._description.Text = e.NewValue as string;
            step._description.IsVisible = !string.IsNullOrEmpty(step._description.Text);
        });
        StatusProperty.Changed.AddClassHandler<FxStep>((step, _) => step.ApplyStatus());
    }

    public FxStep()
    {
        Orientation = Orientation.Vertical;
        Spacing = 2;
        _dot = new Ellipse { Width = 8, Height = 8 };
        _title = new FxTextBlock { VerticalAlignment = VerticalAlignment.Center };
        _description = new FxTextBlock { IsVisible = false };
        _description.SetFontSizeKey(FontKeys.Smaller);
        _description.SetForegroundKey(BrushKeys.TextTertiary);

        var header = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { _dot, _title },
        };
        _dot.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(header);
        Children.Add(_description);
        ApplyStatus();
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public FxStepStatus Status
    {
        get => GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public bool IsStatusLocked
    {
        get => GetValue(IsStatusLockedProperty);
        set => SetValue(IsStatusLockedProperty, value);
    }

    private void ApplyStatus()
    {
        var (dotKey, titleKey) = Status switch
        {
            FxStepStatus.Process => (BrushKeys.StatusInfo100, BrushKeys.TextPrimary),
            FxStepStatus.Finish => (BrushKeys.StatusSuccess100, BrushKeys.TextSecondary),
            FxStepStatus.Error => (BrushKeys.StatusError100, BrushKeys.StatusError100),
            _ => (BrushKeys.TextTertiary, BrushKeys.TextTertiary),
        };
        _dot.BindFillBrush(dotKey);
        _title.SetForegroundKey(titleKey);
        PseudoClasses.Set(":process", Status == FxStepStatus.Process);
        PseudoClasses.Set(":finish", Status == FxStepStatus.Finish);
        PseudoClasses.Set(":error", Status == FxStepStatus.Error);
    }
}
