/*
 * Bordered container that only adds the galvaria-form-section style class, so its grouping look
 * comes entirely from styles.
 */
using System.ComponentModel;
using Avalonia.Controls;

namespace GalvaRia.UI;

[Description("表单分组容器，负责承载连续的表单字段并统一本地校验状态。")]
[DesignDescription("表单分组容器")]
[Achievement(ComponentType = "FormSection", AchievementLevel = 2,
    FunctionList = ["表单分组", "表单字段容器", "分组校验状态"],
    StyleList = ["H-001", "H-002", "H-003", "H-004", "H-005", "H-006", "H-007",
                 "S-List"])]
public class GalvaRiaFormSection : Border
{
    /// <summary>
    /// 初始化表单分组容器。
    /// </summary>
    public GalvaRiaFormSection()
    {
        // Styles select sections by this class.
        Classes.Set("galvaria-form-section", true);
    }
}
