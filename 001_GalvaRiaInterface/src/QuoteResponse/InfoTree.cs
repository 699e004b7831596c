/*
 * Holds info-tree nodes keyed by integer node ID and exposes them read-only through IInfoTree;
 * each node records its own ID and its parent's ID.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.QuoteResponse
{
    public class InfoTree : IInfoTree
    {
        public Dictionary<int, InfoTreeNode> tree_nodes { get; internal set; } = new Dictionary<int, InfoTreeNode>();

        IReadOnlyDictionary<int, InfoTreeNode> IInfoTree.tree_nodes {
            get {
                return tree_nodes;
            }
        }
        /// <summary>
        /// Returns null for an unknown node_id, because TryGetValue leaves the out value at its
        /// default.
        /// </summary>
        public InfoTreeNode GetTreeNode(int node_id)
        {
            InfoTreeNode tree_node;
            tree_nodes.TryGetValue(node_id, out tree_node);
            return tree_node;
        }
    }

    public class InfoTreeNode
    {
        public ushort NodeID;
        public ushort ParentNodeID; 
        public uint InfoType; 
        public string Name; 
        public string Url;
        public string Extension;
        public string Appendix;
    }
}
