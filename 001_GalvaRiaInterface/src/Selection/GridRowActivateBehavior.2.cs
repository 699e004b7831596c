namespace GalvaRia.Interface.Selection;

/// <summary>
/// 表格双击行为策略。
/// </summary>
public enum GridRowActivateBehavior
{
    /// <summary>
    /// GoToQuotationPage is zero, so an unset value opens the quotation page on double-click.
    /// </summary>
    GoToQuotationPage = 0,
    None = 1,
}
