/*
 * A navigation bar that moves a history date back or forward by one day. It lays out a previous
 * button, a centred date label and a next button in a three-column grid. Each click steps a
 * private current date, copies it into SelectedDate and the label, and raises DateChanged with the
 * new date and a direction of -1 or 1. Moving forward stops at today, moving back stops before
 * year 1900, and both buttons do nothing while the current date still holds its default value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.Controls;

/// <summary>
/// 历史分时日期导航栏
/// </summary>
public class HistoryDateNavigationBar : Border
{
    private readonly Button _prevButton;
    private readonly Button _nextButton;
    private readonly TextBlock _dateText;
    /// <summary>
    /// Date the buttons step from. Only SetDate writes it, and the value default(DateTime) makes
    /// both click handlers ignore clicks. It is kept apart from SelectedDate, which this class
    /// writes but never reads.
    /// </summary>
    private DateTime _currentDate;

    /// <summary>
    /// 选中的日期
    /// </summary>
    public DateTimeOffset? SelectedDate
    {
        get => GetValue(SelectedDateProperty);
        set => SetValue(SelectedDateProperty, value);
    }

    /// <summary>
    /// 日期切换事件（携带新日期）
    /// </summary>
    public event Action<DateTime, int>? DateChanged;

    /// <summary>
    /// 历史日期导航栏中选择的日期属性
    /// </summary>
    public static readonly StyledProperty<DateTimeOffset?> SelectedDateProperty =
        AvaloniaProperty.Register<HistoryDateNavigationBar, DateTimeOffset?>(nameof(SelectedDate));

    /// <summary>
    /// 构造函数
    /// </summary>
    public HistoryDateNavigationBar()
    {
        BorderExtension.SetBackgroundKey(this, "Brush.SurfaceTertiary");
        BorderExtension.SetBorderBrushKey(this, "Brush.Border04");
        // Only the top edge gets a border, which separates the bar from the content above it.
        BorderThickness = new Thickness(0, 1, 0, 0);

        // In "Auto,*,Auto" the buttons size to their content and the star column takes the rest of
        // the width, so the date label stays centred between them.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Height = 40
        };

        _prevButton = new FxButton
        {
            Content = "< 前一天",
            MinWidth = 80,
            Margin = new Thickness(16, 0, 8, 0)
        };
        grid.Children.Add(_prevButton);

        _dateText = new TextBlock
        {
            Text = "",
            FontSize = Themes.Fonts[FontKeys.Normal],
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        TextBlockExtension.SetForegroundKey(_dateText, "Brush.TextPrimary");
        Grid.SetColumn(_dateText, 1);
        grid.Children.Add(_dateText);

        _nextButton = new FxButton
        {
            Content = "后一天 >",
            MinWidth = 80,
            Margin = new Thickness(8, 0, 16, 0)
        };
        Grid.SetColumn(_nextButton, 2);
        grid.Children.Add(_nextButton);

        Child = grid;

        _prevButton.Click += OnPrevClick;
        _nextButton.Click += OnNextClick;
    }

    private void OnPrevClick(object? sender, RoutedEventArgs e)
    {
        if (_currentDate == default)
        {
            return;
        }

        var newDate = _currentDate.AddDays(-1);
        // This is the lower bound. For example, stepping back from 1900-01-01 gives 1899-12-31,
        // whose year is rejected, so the date stays unchanged and no event fires.
        if (newDate.Year < 1900)
        {
            return;
        }

        SetDate(newDate);
        DateChanged?.Invoke(newDate, -1); // -1 表示前往上一日
    }

    private void OnNextClick(object? sender, RoutedEventArgs e)
    {
        if (_currentDate == default)
        {
            return;
        }

        var newDate = _currentDate.AddDays(1);
        // Only the date parts are compared, so a step that lands on today is allowed and a step to
        // tomorrow is not. The event fires only when the move is accepted.
        if (newDate.Date <= DateTime.Today)
        {
            SetDate(newDate);
            DateChanged?.Invoke(newDate, 1); // 1 表示前往下一日
        }
    }

    private void SetDate(DateTime date)
    {
        // The year check is repeated here so that SetDate rejects such dates even when it is
        // called on its own.
        if (date.Year < 1900)
        {
            return;
        }

        _currentDate = date;
        // DateTimeOffset takes its offset from the date's Kind, so a local or unspecified date
        // gets the local offset.
        SelectedDate = new DateTimeOffset(date);
        _dateText.Text = date.ToString("yyyy-MM-dd");
        // This runs after every accepted change, which keeps the next button disabled exactly when
        // OnNextClick would reject the step.
        UpdateNextButtonState();
    }

    private void UpdateNextButtonState()
    {
        // This uses the same today limit as OnNextClick.
        _nextButton.IsEnabled = _currentDate.AddDays(1).Date <= DateTime.Today;
    }
}
