/*
 * Builds a tree of containers keyed by distinguished name, where every node registers itself with
 * one shared ContainerTree. Lookups by dn go through that tree's registry, not through the
 * children lists. AddChild returns an already registered node if there is one and only creates a
 * node otherwise. RemoveChild detaches a child and unregisters it. ToString prints one line per
 * node, giving its chain from the node up to the root.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ValdaTec.Models.EntitySearch
{
    public class ContainerTreeNode
    {
        public ContainerTreeNode(ContainerTreeNode parent, string dn) : this(parent.Tree, parent, dn)
        {
        }

        internal ContainerTreeNode(ContainerTree tree, ContainerTreeNode parent, string dn)
        {
            Tree = tree;
            Parent = parent;
            Dn = dn;
            Children = new List<ContainerTreeNode>();

            // Registering here covers both constructors, so any node is findable by dn as soon as
            // it exists.
            Tree.RegisterNode(this);
        }

        public ContainerTree Tree { get; }
        public string Dn { get; }
        public ContainerTreeNode Parent { get; }
        public List<ContainerTreeNode> Children { get; }

        public ContainerTreeNode AddChild(string dn)
        {
            // A dn already registered anywhere in the tree is returned as is and is not added to
            // this node's Children.
            var cn = Tree.FindNode(dn);

            if (cn == null)
            {
                cn = new ContainerTreeNode(this, dn);
                Children.Add(cn);
            }

            return cn;
        }

        public void RemoveChild(string dn)
        {
            var cn = Tree.FindNode(dn);

            if (cn != null)
            {
                Children.Remove(cn);
                Tree.UnRegisterNode(cn);
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            BuildMap(sb, this);
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Children are written first, then this node's own chain, skipping blank dns. For root ""
        /// → A → B the output is "B &lt;-- A &lt;-- ", "A &lt;-- ", then an empty line for the
        /// root.
        /// </summary>
        public static void BuildMap(StringBuilder sb, ContainerTreeNode node)
        {
            foreach (var child in node.Children)
            {
                BuildMap(sb, child);
            }

            var cn = node;

            while (cn != null)
            {
                if (!string.IsNullOrWhiteSpace(cn.Dn))
                {
                    sb.Append(cn.Dn + " <-- ");
                }

                cn = cn.Parent; ;
            }

            sb.AppendLine();
        }
    }
}
