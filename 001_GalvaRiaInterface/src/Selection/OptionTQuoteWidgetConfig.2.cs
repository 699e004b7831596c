namespace GalvaRia.Interface.Selection;

/// <summary>
/// OptionTQuote 将普通模块、IV 套件和标准行情套件收敛到同一个入口时，用配置区分三种视觉与交互契约。
/// </summary>
public sealed class OptionTQuoteWidgetConfig
{
    /// <summary>
    /// Defaults to both sending and receiving selections.
    /// </summary>
    public SecuritySelectionRole SelectionRole { get; set; } = SecuritySelectionRole.SenderReceiver;

    /// <summary>
    /// On by default, so a selection is made when the widget loads.
    /// </summary>
    public bool AutoSelectOnLoad { get; set; } = true;

    /// <summary>
    /// null 表示保留普通模块默认双击语义。
    /// </summary>
    public GridRowActivateBehavior? RowDoubleClickBehavior { get; set; }

    /// <summary>
    /// 关联合约没有期权时显示的文本。
    /// </summary>
    public string? LinkedSecurityNoOptionText { get; set; }
}
