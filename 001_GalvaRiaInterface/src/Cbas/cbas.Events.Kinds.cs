/*
 * Enums for chart event kinds, left-mouse actions and wheel direction. Only the wheel direction
 * sets explicit values, with None at zero so a default value means no scroll.
 */
using System.Diagnostics.CodeAnalysis;


namespace GalvaRia.Interface.Cbas
{
    /// <summary>
    /// 事件种类
    /// </summary>
    public enum CbasEventKind
    {
        Action,
        Status,
        Show,
        Display,
    }

    /// <summary>
    /// 鼠标左键响应动作（左键）
    /// 
    /// </summary>
    public enum CbasMouseLeftAction
    {
        None,
        Click,
        DoubleClick,
        ContinuousRoll,
        Hover,
    }

    /// <summary>
    /// 鼠标滚轮方向
    /// </summary>
    public enum CbasMouseWheelDirection
    {
        None = 0,
        Down = 1,
        Up = 2,
    }
}
