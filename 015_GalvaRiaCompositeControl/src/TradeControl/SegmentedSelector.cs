using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.TradeControl;

/// <summary>
/// 단일 라인 가로 세그먼트 셀렉터. 활성 세그먼트는 테마 토큰 배경/테두리로 강조.
/// gap/padding/radius = 메트릭 토큰 기반. 색·폰트는 런타임 테마 토큰
/// (<see cref="TextBlockExtension.SetForegroundKey"/>) 바인딩.
/// 세그먼트별 명시 Cursor 부여 (잠금 시 Arrow).
/// </summary>
public sealed class SegmentedSelector : UserControl
{
    private const double TrackHeight = 28;
    private const double SegmentHorizontalPadding = 12;
    private const double TrackPadding = 2;
    private const double SegmentBorderThickness = 0.5;

    /// <summary>
    /// Defaults to 0, so the first option starts selected. With no options it points at no segment
    /// and every later set is rejected.
    /// </summary>
    private int _selectedIndex;
    private bool _locked;

    /// <summary>
    /// Parallel to _labels: index i in both lists belongs to the same option.
    /// </summary>
    private readonly List<FxBorder> _segments = new();
    private readonly List<FxTextBlock> _labels = new();

    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);
    private static readonly Cursor ArrowCursor = new(StandardCursorType.Arrow);

    /// <summary>
    /// 세그먼트 생성자 — 전달 순서대로 0, 1, ... 인덱스 부여, 첫 번째가 기본 선택.
    /// </summary>
    public SegmentedSelector(params string[] options)
    {
        StackPanel panel = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        panel.SetSpacingMetric(ComponentMetricKeys.GapXs);

        for (int i = 0; i < options.Length; i++)
        {
            FxTextBlock label = new()
            {
                Text = options[i],
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.SetFontSizeKey(FontKeys.Smallest);
            _labels.Add(label);

            FxBorder segment = new()
            {
                Child = label,
                Padding = new Thickness(SegmentHorizontalPadding, 0, SegmentHorizontalPadding, 0),
                VerticalAlignment = VerticalAlignment.Stretch,
                BorderThickness = new Thickness(SegmentBorderThickness),
                Cursor = HandCursor,
            };
            segment.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            // Copy the loop index so each handler keeps its own segment index instead of sharing
            // the loop variable.
            int captured = i;
            segment.PointerPressed += (_, _) => HandleSegmentPressed(captured);
            _segments.Add(segment);

            panel.Children.Add(segment);
        }

        FxBorder track = new()
        {
            Child = panel,
            Height = TrackHeight,
            Padding = new Thickness(TrackPadding),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        track.SetBackgroundKey("Brush.SurfaceQuaternary");
        track.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);

        Content = track;
        ApplySelection();
    }

    /// <summary>
    /// <see cref="SelectedIndex"/> 변경 시 발화 (사용자 클릭 포함).
    /// <see cref="SetSelectedIndexSilently"/> 는 발화하지 않음.
    /// </summary>
    public event EventHandler? SelectionChanged;

    /// <summary>
    /// true 시 사용자 클릭 무시, 비선택 세그먼트는 비활성 색상·Arrow 커서로 표시.
    /// </summary>
    public bool IsLocked
    {
        get => _locked;
        set
        {
            if (_locked == value)
            {
                return;
            }

            _locked = value;
            // The lock changes inactive text colour and every cursor, so all segments must be
            // repainted.
            ApplySelection();
        }
    }

    /// <summary>
    /// 현재 선택 인덱스 — <see cref="SegmentedSelector"/> 생성자에 전달된 options 순서와 동일 의미.
    /// 잠금된 상태에서도 변경 허용하고. 사용자 클릭만 잠금 체크.
    /// </summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            if (value < 0 || value >= _segments.Count || value == _selectedIndex)
            {
                return;
            }

            _selectedIndex = value;
            ApplySelection();
            // Raised only after the visuals are repainted, and only for an in-range index that
            // differs from the current one; other values are ignored without notice.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// 프로그램적 sync 전용 — 외부 상태(설정 로딩 등)로 인해 선택이 변경될 시
    /// <see cref="SelectionChanged"/> 발화 없이 시각 상태만 갱신.
    /// </summary>
    public void SetSelectedIndexSilently(int index)
    {
        if (index < 0 || index >= _segments.Count)
        {
            return;
        }

        // Unlike the SelectedIndex setter, an unchanged index is not skipped, so this always
        // repaints but never raises SelectionChanged.
        _selectedIndex = index;
        ApplySelection();
    }

    private void HandleSegmentPressed(int index)
    {
        // Only user clicks honour the lock; setting SelectedIndex from code still works while
        // locked.
        if (_locked)
        {
            return;
        }

        SelectedIndex = index;
    }

    private void ApplySelection()
    {
        for (int i = 0; i < _segments.Count; i++)
        {
            FxBorder segment = _segments[i];
            FxTextBlock label = _labels[i];

            if (i == _selectedIndex)
            {
                segment.SetBackgroundKey("Brush.SurfaceActive");
                segment.SetBorderBrushKey("Brush.Border04");
                label.SetForegroundKey("Brush.TextPrimary");
                label.FontWeight = FontWeight.Medium;
            }
            else
            {
                // Transparent rather than null keeps the inactive segment hit-testable across its
                // whole area, so clicks on its padding still raise PointerPressed.
                segment.Background = Brushes.Transparent;
                segment.BorderBrush = null;
                label.SetForegroundKey(_locked ? "Brush.TextDisable" : "Brush.TextSecondary");
                label.FontWeight = FontWeight.Normal;
            }

            // Applied to the selected segment too, so nothing shows a hand cursor while locked.
            segment.Cursor = _locked ? ArrowCursor : HandCursor;
        }
    }
}
