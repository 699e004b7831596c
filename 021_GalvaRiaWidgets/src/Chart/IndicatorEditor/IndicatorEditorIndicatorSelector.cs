using Avalonia.Controls;
using GalvaRia.Model.Indicator;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标编辑器指标选择器
/// </summary>
internal sealed class IndicatorEditorIndicatorSelector : IndicatorSelectorDrawer
{
    /// <summary>
    /// 初始化指标编辑器指标选择器
    /// </summary>
    public IndicatorEditorIndicatorSelector()
        : base(null, IndicatorSelectorPresentationMode.EditorPicker)
    {
    }

    /// <summary>
    /// 设置编辑器共享快照
    /// </summary>
    /// <param name="snapshot">共享快照</param>
    /// <param name="selectedIndicatorId">当前选中指标编号</param>
    public void SetSnapshot(IndicatorCatalogSnapshot snapshot, string? selectedIndicatorId)
    {
        // The selector is built with no owner, so the catalog and current selection arrive only
        // through this call.
        SetEditorSnapshot(snapshot, selectedIndicatorId);
    }

    /// <summary>
    /// 聚焦搜索框
    /// </summary>
    public void FocusSearch()
    {
        // Callers use this to put keyboard focus in search, typically right after the picker
        // opens.
        FocusSearchBox();
    }
}
