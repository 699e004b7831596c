/*
 * Info tree exposing nodes in a read-only dictionary keyed by int node id.
 */
namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义资讯树对象对外暴露的只读节点树访问能力。
/// </summary>
public interface IInfoTree
{
    IReadOnlyDictionary<int, InfoTreeNode> tree_nodes { get; }
    InfoTreeNode GetTreeNode(int node_id);
}
