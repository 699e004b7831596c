/*
 * Rename dialog that starts from the current name, ignores a case-insensitive match with it as a
 * duplicate, and shows a cancel button.
 */
namespace GalvaRia.Product.DiyPage;

internal sealed class DiyPageRenameDialog : DiyPageNameInputModalDialog
{
    public DiyPageRenameDialog(string currentName, Func<string, bool> isDuplicateName)
        : base(
            "重命名",
            currentName,
            "请输入名称",
            candidate => !string.Equals(candidate, currentName, StringComparison.OrdinalIgnoreCase) && isDuplicateName(candidate),
            "当前名称已存在，请尝试其他名称",
            includeCancelButton: true)
    {
    }
}
