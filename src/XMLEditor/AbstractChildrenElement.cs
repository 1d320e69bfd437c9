/*
 * Keeps an element's child nodes in one ordered list and implements positional insertion against
 * it. A reference node that is not in the list is rejected with ArgumentException rather than
 * being treated as the end.
 */
using System;
using System.Collections.Generic;

namespace XMLEditor
{
    /// <summary>
    /// 子ノードを一覧で保持する要素
    /// </summary>
    public abstract class AbstractChildrenElement : AbstractElement
    {
        /// <summary>子ノード</summary>
        protected List<INode> children = new List<INode>();

        public override IEnumerable<INode> Children => children;

        public override int ChildrenCount => children.Count;

        public override void SetChildren(List<INode> children)
        {
            // Replaces the list object itself, so later inserts change the caller's list.
            this.children = children;
        }

        /// <summary>
        /// refNode の前に挿入する。refNode が null なら末尾に追加する
        /// </summary>
        public override void InsertBefore(INode newChild, INode refNode)
        {
            if (refNode == null)
                children.Add(newChild);
            else
                children.Insert(IndexOf(refNode), newChild);
        }

        /// <summary>
        /// refNode の後に挿入する。refNode が null なら先頭に挿入する
        /// </summary>
        public override void InsertAfter(INode newChild, INode refNode)
        {
            // Example: with children [a, b], InsertAfter(x, a) inserts at index 1, giving [a, x,
            // b]; InsertAfter(x, null) gives [x, a, b].
            children.Insert(refNode == null ? 0 : IndexOf(refNode) + 1, newChild);
        }

        private int IndexOf(INode refNode)
        {
            int index = children.IndexOf(refNode);
            if (index < 0)
                throw new ArgumentException("refNode is not a child of this element.");
            return index;
        }
    }
}
