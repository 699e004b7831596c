/*
 * Info tree nodes keyed by integer id, with a lookup by id.
 */
namespace GalvaRia.Interface.QuoteResponse;

public interface IInfoTree
{
    IReadOnlyDictionary<Int32, InfoTreeNode> tree_nodes { get; }
    InfoTreeNode GetTreeNode(Int32 node_id);
}
