/*
 * Wraps one drawing anchor for editing and writes every accepted change straight back to it. Date
 * and time edits are clamped to a single day and snapped to the latest timeline node not after the
 * requested moment. The anchor's Distance is then set to that node's index minus the base index.
 * Price and Distance edits are written directly. Each effective change raises PropertyChanged for
 * the affected properties and then invokes the optional callback; edits that leave the anchor as
 * it was raise nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

/// <summary>
/// 单个关键点的参数编辑视图模型。
/// </summary>
internal sealed class KeyPointSettingModel : INotifyPropertyChanged
{
    private readonly DrawingAnchor _anchor;
    private readonly Action? _onChanged;
    /// <summary>
    /// Never null: an absent timeline becomes an empty array. Then date and time edits are stored
    /// as requested and Distance is left untouched.
    /// </summary>
    private readonly IReadOnlyList<DateTime> _timeline;
    private readonly int _baseTimelineIndex;

    /// <summary>
    /// 绑定绘图对象中的某个锚点，所有输入都直接写回该锚点。
    /// </summary>
    public KeyPointSettingModel(DrawingAnchor anchor, int index, Action? onChanged = null)
        : this(anchor, index, null, 0, onChanged)
    {
    }

    /// <summary>
    /// 绑定可交易时间轴，日期/时分写回关键点时使用最近交易节点。
    /// </summary>
    public KeyPointSettingModel(DrawingAnchor anchor, int index, IReadOnlyList<DateTime>? timeline, int baseTimelineIndex, Action? onChanged = null)
    {
        _anchor = anchor;
        Index = index;
        _timeline = timeline ?? Array.Empty<DateTime>();
        // Keeps the base inside the timeline, so Distance arithmetic starts from a real node.
        _baseTimelineIndex = ClampBaseTimelineIndex(baseTimelineIndex, _timeline.Count);
        _onChanged = onChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// 关键点索引，0开始显示为定位点1。
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// 设置面板标题中显示的1开始编号。
    /// </summary>
    public string Label => $"定位点{Index + 1}";

    /// <summary>
    /// 当前关键点是否有真实时间位置。
    /// </summary>
    public bool HasValidDateTime => DisplayDateTime.Year > 1;

    /// <summary>
    /// 当前关键点所在交易日期。
    /// </summary>
    public DateTime Date
    {
        get => DisplayDateTime.Date;
        set
        {
            DateTime requested = value.Date;
            // Keeps the current time of day and changes only the date, before snapping.
            SetDateTime(requested.Add(DisplayDateTime.TimeOfDay), notifyDate: true, notifyTime: true);
        }
    }

    /// <summary>
    /// 当前天的时差。
    /// </summary>
    public TimeSpan Time
    {
        get => DisplayDateTime.TimeOfDay;
        set
        {
            DateTime requested = DisplayDateTime.Date;
            // Keeps the current date; the new time is clamped to 00:00:00–23:59:59 and then
            // snapped to a node.
            SetDateTime(requested.Add(ClampTime(value)), notifyDate: true, notifyTime: true);
        }
    }

    /// <summary>
    /// 手动输入精确日时后更新关键点显示时间和日期位置。
    /// </summary>
    public void SetExactTime(TimeSpan value)
    {
        DateTime requested = DisplayDateTime.Date;
        // Unlike the Time setter, this stores the requested moment itself rather than the snapped
        // node. Distance is still taken from the snapped node.
        SetDateTime(requested.Add(ClampTime(value)), notifyDate: true, notifyTime: true, preserveRequestedTime: true);
    }

    /// <summary>
    /// 当前关键点的价格。
    /// </summary>
    public double Price
    {
        get => _anchor.Price;
        set
        {
            // Differences below 1e-9 count as no change, which prevents repeated notifications
            // from stepper round-trips.
            if (Math.Abs(_anchor.Price - value) < 0.000000001)
            {
                return;
            }

            _anchor.Price = value;
            OnPropertyChanged();
            _onChanged?.Invoke();
        }
    }

    /// <summary>
    /// 当前关键点相对基准K线的间距序数。
    /// </summary>
    public int Distance
    {
        get => _anchor.Distance;
        set
        {
            if (_anchor.Distance == value)
            {
                return;
            }

            _anchor.Distance = value;
            OnPropertyChanged();
            _onChanged?.Invoke();
        }
    }

    /// <summary>
    /// 关键点当前的图表显示时间或真实时间。
    /// </summary>
    private DateTime DisplayDateTime =>
        _anchor.CurrentDisplayTime.Year > 1 ? _anchor.CurrentDisplayTime : _anchor.RealTime;

    /// <summary>
    /// 通知属性变化。
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// 把编辑后的日期或时分映射到最近交易节点，再统一写回真实时间和显示时间。
    /// </summary>
    private void SetDateTime(DateTime requestedTime, bool notifyDate, bool notifyTime, bool preserveRequestedTime = false)
    {
        DateTime value = NormalizeToTimeline(requestedTime, out int timelineIndex);
        DateTime storedTime = preserveRequestedTime ? requestedTime : value;
        // The early return requires both stored times to match and Distance to already equal the
        // node offset; with no timeline, equal times alone suffice.
        if (_anchor.RealTime == storedTime && _anchor.CurrentDisplayTime == storedTime)
        {
            if (timelineIndex < 0 || _anchor.Distance == timelineIndex - _baseTimelineIndex)
            {
                return;
            }
        }

        // Real and display times are always set together, so DisplayDateTime reads back the stored
        // value.
        _anchor.RealTime = storedTime;
        _anchor.CurrentDisplayTime = storedTime;
        if (timelineIndex >= 0)
        {
            _anchor.Distance = timelineIndex - _baseTimelineIndex;
        }

        if (notifyDate)
        {
            OnPropertyChanged(nameof(Date));
        }

        if (notifyTime)
        {
            OnPropertyChanged(nameof(Time));
        }

        if (timelineIndex >= 0)
        {
            OnPropertyChanged(nameof(Distance));
        }

        _onChanged?.Invoke();
    }

    /// <summary>
    /// 找到不晚于编辑目标的最近交易节点，时间轴为空时返回原值。
    /// </summary>
    private DateTime NormalizeToTimeline(DateTime requestedTime, out int timelineIndex)
    {
        timelineIndex = -1;
        if (_timeline.Count == 0)
        {
            return requestedTime;
        }

        // Advances past every node not later than the request. Example: with nodes [09:30, 09:31,
        // 09:32] and a request of 09:31:40, the scan stops at 2, giving node 09:31 at index 1. A
        // request earlier than every node maps to the first node.
        int index = 0;
        while (index < _timeline.Count && _timeline[index] <= requestedTime)
        {
            index++;
        }

        timelineIndex = index <= 0 ? 0 : index - 1;
        return _timeline[timelineIndex];
    }

    /// <summary>
    /// 时分只接受当天范围，避免跨日产生无效关键点。
    /// </summary>
    private static TimeSpan ClampTime(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        // The upper bound is 23:59:59, so for example 23:59:59.5 becomes 23:59:59.
        TimeSpan max = new(23, 59, 59);
        return value > max ? max : value;
    }

    /// <summary>
    /// 基准K线系数保持在当前时间轴范围内。
    /// </summary>
    private static int ClampBaseTimelineIndex(int baseTimelineIndex, int timelineCount)
    {
        // Example: a base of 120 with 100 nodes becomes 99; a negative base becomes 0.
        return timelineCount <= 0 ? 0 : Math.Clamp(baseTimelineIndex, 0, timelineCount - 1);
    }
}
