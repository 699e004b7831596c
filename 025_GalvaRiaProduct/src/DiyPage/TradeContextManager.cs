/*
 * Keeps an ordered list of trade context groups, each with a name and a colour taken from a
 * theme-based palette. Listeners are notified through GroupsChanged whenever a group is added or
 * actually removed.
 */
using GalvaRia.Business.TradeLink;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Product.DiyPage;

// 交易上下文分组管理器：同色分组表示同一合约上下文
public class TradeContextManager {
    private readonly List<TradeContext> _groups = new();

    /// <summary>
    /// A new array is built from theme brushes on every access; each brush must be a solid colour
    /// brush or the cast throws.
    /// </summary>
    public static Color[] Palette => [
        ((ISolidColorBrush)Themes.Brushes["Brush.TextActive"]).Color,
        ((ISolidColorBrush)Themes.Brushes["Brush.StatusWarning100"]).Color,
        ((ISolidColorBrush)Themes.Brushes["Brush.DataFall"]).Color,
        ((ISolidColorBrush)Themes.Brushes["Brush.DataRise"]).Color,
        ((ISolidColorBrush)Themes.Brushes["Brush.NewTrend1"]).Color,
    ];

    /// <summary>
    /// The wrapper is read-only but reflects later additions and removals.
    /// </summary>
    public IReadOnlyList<TradeContext> Groups => _groups.AsReadOnly();
    public event Action? GroupsChanged;

    public TradeContext CreateGroup(string? name = null) {
        // Colour and default name come from the current count. The sixth group (count 5) wraps
        // back to palette index 0 and is named 分组6. After a removal, a new group can repeat an
        // existing name or colour.
        var color = Palette[_groups.Count % Palette.Length];
        name ??= $"分组{_groups.Count + 1}";
        var group = new TradeContext(name, color);
        _groups.Add(group);
        GroupsChanged?.Invoke();
        return group;
    }

    public void RemoveGroup(TradeContext ctx) {
        // The event fires only if the group was actually in the list.
        if (_groups.Remove(ctx)) GroupsChanged?.Invoke();
    }
}
