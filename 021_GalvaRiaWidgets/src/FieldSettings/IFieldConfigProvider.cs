using System.Collections.Generic;

namespace GalvaRia.Widgets.FieldSettings
{
    /// <summary>
    /// 可分组的配置项
    /// </summary>
    public interface IGroupedFieldConfigProvider : IFieldConfigProvider
    {
        /// <summary>分组名称（如 "通用"、"自定义" 等）</summary>
        string GroupTitle { get; }
    }

    /// <summary>
    /// 可编辑冻结列数的配置项提供接口
    /// </summary>
    public interface IEditableFrozenColumnCountProvider : IFieldConfigProvider
    {
        /// <summary>默认冻结列数</summary>
        int DefaultFrozenColumnCount { get; }

        /// <summary>保存冻结列数</summary>
        void Save(IReadOnlyList<string> keys, int frozenColumnCount);
    }
}
