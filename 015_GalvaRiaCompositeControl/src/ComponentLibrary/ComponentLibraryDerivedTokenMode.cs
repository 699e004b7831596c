namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 控制组件库派生 token 的透明度策略。按钮和选择控件反复进入同一主题重建路径，
/// 不能在这里克隆品牌资源；输入编辑边框与中性文字需要分别使用固定透明度，
/// 保持原生控件的状态视觉一致。
/// </summary>
internal enum ComponentLibraryDerivedTokenMode
{
    /// <summary>
    /// BrandOpacity is the default; the two editable modes each use their own fixed opacity.
    /// </summary>
    BrandOpacity,
    EditableOpacity,
    EditableNeutralOpacity
}
