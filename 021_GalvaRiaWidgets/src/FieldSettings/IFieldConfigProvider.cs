using System.Collections.Generic;

namespace GalvaRia.Widgets.FieldSettings
{
    /// <summary>
    /// One tab of the field settings window: the field catalog to pick from, the fields shown now
    /// and by default, the fixed leading and trailing fields, and how a new selection is saved.
    /// </summary>
    public interface IFieldConfigProvider
    {
        string Title { get; }

        IReadOnlyList<(string key, string displayName)> Catalog { get; }

        IReadOnlyList<string> CurrentKeys { get; }

        IReadOnlyList<string> DefaultKeys { get; }

        IReadOnlyList<(string key, string displayName)> FixedTop { get; }

        IReadOnlyList<(string key, string displayName)> FixedBottom { get; }

        int FrozenColumnCount { get; }

        event Action<IReadOnlyList<string>>? CurrentKeysChanged;

        void Save(IReadOnlyList<string> keys);
    }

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
