using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse
{
    /// <summary>
    /// Non-nullable strings here have no initializers, so they may still be null after
    /// construction.
    /// </summary>
    public class InfoReplyDataItem
    {
        /// <summary>
        /// 独立页面字段,品种(个股,期货,期权,商品等)
        /// </summary>
        public Security security { get; set; }
        /// <summary>
        /// 资讯网时间	
        /// </summary>
        public DateTime time { get; set; }
        /// <summary>
        /// 独立页面字段,决定页面Order By
        /// </summary>
        public DateTime ctime { get; set; }
        /// <summary>
        /// 最新的发布时间
        /// </summary>
        public  DateTime sctime { get; set; }

        /// <summary>
        /// 标题
        /// </summary>
        public string title { get; set; }

        /// <summary>
        /// 链接
        /// </summary>
        public string url { get; set; }

        /// <summary>
        /// 独立页面,点击节点资讯下的分析,五彩天书的Node用
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// 摘要
        /// </summary>
        public string summary { get; set; }

        /// <summary>
        /// 不同扩展信息属性
        /// </summary>
        public string properties { get; set; }

        /// <summary>
        /// 扩展信息，名称，目前暂为品种名
        /// </summary>
        public string extra_name { get; set; }

        /// <summary>
        /// 是否显示日期
        /// </summary>
        public bool show_date { get; set; }
    }

    /// <summary>
    /// The setter is internal, so the dictionary is filled only inside this assembly; the interface
    /// exposes it read-only.
    /// </summary>
    public class InfoTree : IInfoTree
    {
        /// <summary>
        /// TreeNode列表
        /// </summary>
        public Dictionary<int, InfoTreeNode> tree_nodes { get; internal set; } = new Dictionary<int, InfoTreeNode>();

        /// <summary>
        /// Explicit implementation returns the same dictionary as a read-only view.
        /// </summary>
        IReadOnlyDictionary<int, InfoTreeNode> IInfoTree.tree_nodes => tree_nodes;

        /// <summary>
        /// 根据节点id查找节点
        /// </summary>
        /// <param name="node_id"></param>
        /// <returns></returns>
        public InfoTreeNode GetTreeNode(int node_id)
        {
            // A missing id leaves the out value at its default.
            tree_nodes.TryGetValue(node_id, out InfoTreeNode infoTreeNode);
            // Returns null when the node id is absent.
            return infoTreeNode;
        }
    }

    /// <summary>
    /// Fields are public, with no validation.
    /// </summary>
    public class InfoTreeNode
    {
        /// <summary>
        /// 节点ID
        /// </summary>
        public ushort NodeID;

        /// <summary>
        /// 父节点ID
        /// </summary>
        public ushort ParentNodeID;

        /// <summary>
        /// Raw info type code, passed through without interpretation.
        /// </summary>
        public uint InfoType;

        /// <summary>
        /// 节点显示名
        /// </summary>
        public string Name;

        /// <summary>
        /// 节点网址
        /// </summary>
        public string Url;

        /// <summary>
        /// 扩展字段
        /// </summary>
        public string Extension;

        /// <summary>
        /// 附录
        /// </summary>
        public string Appendix;
    }

    /// <summary>
    /// Every collection defaults to empty, so none of them is ever null unless set that way.
    /// </summary>
    public sealed class QuoteDataTable
    {
        /// <summary>
        /// 业务层给出的累计数据列定义。
        /// </summary>
        public IReadOnlyList<QuoteDataColumn> Columns { get; init; } = Array.Empty<QuoteDataColumn>();

        /// <summary>
        /// 业务层给出的累计数据行。
        /// </summary>
        public IReadOnlyList<QuoteDataRow> Rows { get; init; } = Array.Empty<QuoteDataRow>();

        /// <summary>
        /// 附加在累计数据之后的非列字段。
        /// </summary>
        public IReadOnlyDictionary<QuoteField, FieldValue> ExtraFields { get; init; } =
            new Dictionary<QuoteField, FieldValue>();

    }
}
