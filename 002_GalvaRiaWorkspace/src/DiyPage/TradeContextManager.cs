/*
 * Keeps an ordered list of trade groups, giving each a name and a colour from the theme palette
 * when created, and raises GroupsChanged after every add and after each removal that found its
 * group.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using GalvaRia.Business.TradeLink;
using GalvaRia.UI;

namespace GalvaRia.Workspace.DiyPage;

/// <summary>
/// 交易分组管理器 - 管理应用内的交易分组列表
/// </summary>
public class TradeContextManager
{
    private readonly List<TradeContext> _groups = [];

    /// <summary>
    /// 预定义的分组颜色
    /// </summary>
    public static Color[] Palette =>
    [
        ((ISolidColorBrush)Themes.Brushes["Brush.TextActive"]).Color,
        ((ISolidColorBrush)Themes.Brushes["Brush.StatusWarning100"]).Color,
        ((ISolidColorBrush)Themes.Brushes["Brush.DataFall"]).Color,
        ((ISolidColorBrush)Themes.Brushes["Brush.DataRise"]).Color,
        ((ISolidColorBrush)Themes.Brushes["Brush.NewTrend1"]).Color
    ];

    /// <summary>
    /// 分组列表变化事件
    /// </summary>
    public event Action? GroupsChanged;

    /// <summary>
    /// 所有分组(只读视图)
    /// </summary>
    public IReadOnlyList<TradeContext> Groups => _groups.AsReadOnly();

    /// <summary>
    /// 创建新分组
    /// </summary>
    public TradeContext CreateGroup(string? name = null)
    {
        // Palette builds a new array from current theme brushes on each read. Colours cycle by the
        // current count: with five entries the sixth group reuses the first colour, and after a
        // removal a new group may repeat a colour still in use. Default names append count + 1, so
        // two existing groups give suffix 3.
        var color = Palette[_groups.Count % Palette.Length];
        var groupName = name ?? $"分组{_groups.Count + 1}";
        var group = new TradeContext(groupName, color);
        _groups.Add(group);
        GroupsChanged?.Invoke();
        return group;
    }

    /// <summary>
    /// 删除分组
    /// </summary>
    public void RemoveGroup(TradeContext ctx)
    {
        // Raised only when the group was actually in the list.
        if (_groups.Remove(ctx))
            GroupsChanged?.Invoke();
    }
}
