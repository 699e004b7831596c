namespace GalvaRia.Business.GridColumns
{
    using System.Collections.Generic;

    /// <summary>
    /// 单个栏位的持久化状态记录。
    /// </summary>
    public sealed class GridColumnState
    {
        /// <summary>
        /// 栏位标题，仅用于配置可读性与日志输出。
        /// </summary>
        public string Header { get; set; } = "";

        /// <summary>
        /// 栏位显示顺序索引。
        /// </summary>
        public int DisplayIndex { get; set; }

        /// <summary>
        /// 栏位宽度。
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 当前排序方向。
        /// </summary>
        public string? SortDirection { get; set; }
    }

    /// <summary>
    /// 栏位状态配置文件的根对象。
    /// </summary>
    public sealed class GridColumnStateConfig
    {
        /// <summary>
        /// 栏位状态数组。
        /// </summary>
        public List<GridColumnState> Columns { get; set; } = [];
    }
}
