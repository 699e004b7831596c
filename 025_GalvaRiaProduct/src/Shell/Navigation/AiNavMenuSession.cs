/*
 * Tracks one open secondary nav menu: its kind, the rail button it hangs from, and whether the
 * pointer is over the button or over the menu. Callers feed in enter and exit events and pointer
 * positions, then ask ShouldClose whether to dismiss the menu. After a user closes the menu,
 * NoteHoverClosed blocks CanHoverOpen for that anchor until the pointer has moved at least
 * MoveEpsilon. If the rail is rebuilt while the menu is open, ShouldReuse accepts the rebuilt
 * button and Reanchor moves the session onto its new ID.
 */
using System;

namespace GalvaRia.Product.Shell.Navigation;

// 二级导航菜单（“更多”/市场区域）的状态机。
//
//   菜单在按钮旁浮出；按钮与菜单是同一个命中热区。
public sealed class AiNavMenuSession
{
    // 唯一的“解除”条件：悬停下移动超过该半径（DIP）。
    private const double MoveEpsilon = 2.0;

    /// <summary>
    /// Set by OnRailRebuilt only while the menu is open. It lets ShouldReuse accept a different
    /// anchor ID until Reanchor, Open or Close clears it.
    /// </summary>
    private bool _anchorRebuilt;                 // 导航轨是否在菜单打开后被重建过
    private bool _anchorHover;
    private bool _menuHover;

    // 指针追踪。NaN = 尚无任何样本。
    private double _lastX = double.NaN;
    private double _lastY = double.NaN;

    // 解除记录：某个导航项的菜单关闭后，要求指针先移动一段距离，
    // 悬停意图才允许再次打开。
    private string? _blockedAnchorId;
    private double _blockedX = double.NaN;
    private double _blockedY = double.NaN;

    // -------------------------------------------------------- 状态 -----
    public bool IsOpen { get; private set; }
    public AiNavMenuKind? Kind { get; private set; }
    public string? AnchorId { get; private set; }

    public void Open(AiNavMenuKind kind, string anchorId)
    {
        IsOpen = true;
        Kind = kind;
        AnchorId = anchorId;
        _anchorRebuilt = false;
        // Opening happens from hovering the button, so anchor hover starts true. Without this,
        // ShouldClose would return true right after Open.
        _anchorHover = true;
        _menuHover = false;
    }

    public void Close()
    {
        IsOpen = false;
        Kind = null;
        AnchorId = null;
        _anchorRebuilt = false;
        _anchorHover = false;
        _menuHover = false;
    }

    // 用户主动关闭菜单时登记目标。下一次 Entered 必须等到指针实际移动过。
    public void NoteHoverClosed(string anchorId)
    {
        _blockedAnchorId = anchorId;
        // Snapshot of the last tracked position. If TrackPointer was never called these stay NaN,
        // and CanHoverOpen keeps returning false for this anchor until a later NoteHoverClosed
        // replaces the record.
        _blockedX = _lastX;
        _blockedY = _lastY;
    }

    // 一次悬停打开判定事件。Close 会清除 IsOpen 但不碰解除记录。
    public bool CanHoverOpen(string anchorId)
    {
        if (_blockedAnchorId != anchorId)
            return true;

        // Movement of 2 DIP or more on either axis counts. Example: blocked at (100, 50), a
        // pointer at (101, 51) gives false; a pointer at (102, 50) gives true and clears the
        // block.
        bool moved = !(double.IsNaN(_blockedX) || double.IsNaN(_lastX)) &&
                     (Math.Abs(_lastX - _blockedX) >= MoveEpsilon ||
                      Math.Abs(_lastY - _blockedY) >= MoveEpsilon);
        if (moved)
            _blockedAnchorId = null;
        return moved;
    }

    // ------------------------------------------- 悬停状态 ----------

    public void OnAnchorEntered() => _anchorHover = true;
    public void OnAnchorExited(bool pointerInsideAnchor)
    {
        // 若指针仍在触发按钮内部，就不是真正的离开；忽略该事件。
        if (!pointerInsideAnchor)
            _anchorHover = false;
    }

    public void OnMenuEntered() => _menuHover = true;
    public void OnMenuExited() => _menuHover = false;
    /// <summary>
    /// The menu closes only when neither the button nor the menu reports hover, because the two
    /// form one hit area.
    /// </summary>
    public bool ShouldClose() => IsOpen && !_anchorHover && !_menuHover;

    // ------------------------------------------------- 指针追踪 -----
    public void TrackPointer(double x, double y)
    {
        _lastX = x;
        _lastY = y;
    }

    // --------------------------------------------- 导航轨重建 -----

    public void OnRailRebuilt()
    {
        if (IsOpen)
            _anchorRebuilt = true;
    }

    // 调整窗口大小会重建导航区；菜单必须复用同一分组而不是另开一个。
    public bool ShouldReuse(AiNavMenuKind kind, string anchorId) =>
        IsOpen && Kind == kind && (_anchorRebuilt || AnchorId == anchorId);

    /// <summary>
    /// Call this after ShouldReuse has accepted a rebuilt button. The session takes the new ID and
    /// clears the rebuilt flag, so later reuse again needs the exact ID. Example: opened on "a",
    /// rail rebuilt, ShouldReuse(kind, "b") is true; after Reanchor("b"), ShouldReuse(kind, "a") is
    /// false.
    /// </summary>
    public void Reanchor(string anchorId)
    {
        if (!IsOpen) return;
        AnchorId = anchorId;
        _anchorRebuilt = false;
    }
}
