/*
 * Lays out FxStep children in a horizontal row, 24 apart, and keeps each step's status in line
 * with Current. Statuses are recomputed whenever Current changes or a child is added, removed or
 * moved.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace GalvaRia.UI;

/// <summary>
/// 横向步骤条：<see cref="Current"/> 之前的步骤为完成、当前步骤为进行中、之后的为等待；
/// 锁定了状态的步骤不受影响。
/// </summary>
public class FxSteps : FxStackPanel
{
    public static readonly StyledProperty<int> CurrentProperty =
        AvaloniaProperty.Register<FxSteps, int>(nameof(Current));

    static FxSteps()
    {
        CurrentProperty.Changed.AddClassHandler<FxSteps>((steps, _) => steps.UpdateStatuses());
    }

    public FxSteps()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 24;
        Children.CollectionChanged += (_, _) => UpdateStatuses();
    }

    /// <summary>Zero-based index of the step in progress.</summary>
    public int Current
    {
        get => GetValue(CurrentProperty);
        set => SetValue(CurrentProperty, value);
    }

    /// <summary>The steps, in order.</summary>
    public Avalonia.Controls.Controls Items => Children;

    private void UpdateStatuses()
    {
        // Only FxStep children take an index, so other controls in the row don't shift the
        // numbering, while a locked step still takes one. With Current = 1 and three steps the
        // statuses are Finish, Process, Wait. A negative Current leaves every unlocked step at
        // Wait, and a Current past the last step marks them all Finish.
        var index = 0;
        foreach (var child in Children)
        {
            if (child is not FxStep step)
            {
                continue;
            }

            if (!step.IsStatusLocked)
            {
                step.Status = index < Current ? FxStepStatus.Finish
                    : index == Current ? FxStepStatus.Process
                    : FxStepStatus.Wait;
            }

            index++;
        }
    }
}
