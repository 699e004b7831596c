/*
 * Save-as-template dialog that passes the caller's duplicate check unchanged, with its own confirm
 * label and a cancel button.
 */
namespace GalvaRia.Product.DiyPage;

internal sealed class DiyPageSaveTemplateDialog : DiyPageNameInputModalDialog
{
    public DiyPageSaveTemplateDialog(string initialName, Func<string, bool> isDuplicateName)
        : base(
            "保存为模板",
            initialName,
            "请输入模板名称",
            isDuplicateName,
            "当前模板名称已存在，请尝试其他名称",
            "保存",
            true)
    {
    }
}
