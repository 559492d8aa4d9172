using System;
using System.Collections.Generic;

namespace ValdaTec.Models.EntitySearch
{
    /// <summary>
    /// A tree of groups, containers and OUs reached while expanding monitored entities, indexed by distinguished name.
    /// </summary>
    public class ContainerTree
    {
        private readonly Dictionary<string, ContainerTreeNode> nodesByDn = new Dictionary<string, ContainerTreeNode>(StringComparer.OrdinalIgnoreCase);

        public ContainerTree(string rootDn)
        {
            RootNode = new ContainerTreeNode(this, null, rootDn);
        }

        public ContainerTreeNode RootNode { get; }

        public ContainerTreeNode FindNode(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn))
            {
                return null;
            }

            lock (nodesByDn)
            {
                return nodesByDn.TryGetValue(dn, out ContainerTreeNode node) ? node : null;
            }
        }

        internal void RegisterNode(ContainerTreeNode node)
        {
            if (string.IsNullOrWhiteSpace(node?.Dn))
            {
                return;
            }

            lock (nodesByDn)
            {
                nodesByDn[node.Dn] = node;
            }
        }

        internal void UnRegisterNode(ContainerTreeNode node)
        {
            if (node == null)
            {
                return;
            }

            foreach (var child in node.Children)
            {
                UnRegisterNode(child);
            }

            if (string.IsNullOrWhiteSpace(node.Dn))
            {
                return;
            }

            lock (nodesByDn)
            {
                if (nodesByDn.TryGetValue(node.Dn, out ContainerTreeNode registered) && ReferenceEquals(registered, node))
                {
                    nodesByDn.Remove(node.Dn);
                }
            }
        }

        public override string ToString()
        {
            return RootNode.ToString();
        }
    }
}
