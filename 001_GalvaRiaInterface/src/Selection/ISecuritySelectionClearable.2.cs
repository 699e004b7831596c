/*
 * Lets a control clear its currently selected securities in one call.
 */
namespace GalvaRia.Interface.Selection;

/// <summary>
/// 清空当前已选数据。
/// </summary>
public interface ISecuritySelectionClearable
{
    void ClearSecuritySelection();
}
