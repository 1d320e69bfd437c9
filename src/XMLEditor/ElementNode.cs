/*
 * Represents an ordinary element of the edited tree, linked to its parent so that the owning
 * document and the removal state are found by walking upward. Children and start-tag writing come
 * from the base class. Writing emits the start tag, every child and then the end tag, while an
 * element flagged as removed emits nothing and so drops its whole subtree.
 */
using System.Xml;

namespace XMLEditor
{
    /// <summary>
    /// ノード
    /// </summary>
    internal class ElementNode : AbstractChildrenElement
    {
        /// <summary>親要素</summary>
        private IElement parent;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="parent">親要素</param>
        public ElementNode(IElement parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="parent">親要素</param>
        /// <param name="localName">要素名</param>
        /// <param name="namespaceURI">要素のNamespace URI</param>
        public ElementNode(IElement parent, string localName, string namespaceURI)
            : this(parent)
        {
            LocalName = localName;
            NamespaceURI = namespaceURI;
        }

        /// <summary>
        /// このノードが保持されたドキュメント
        /// </summary>
        public override DocumentEditor Document
        {
            // Resolved through the parent chain on every call, so an ElementNode built with a null
            // parent throws here.
            get { return Parent.Document; }
        }

        /// <summary>
        /// 親要素
        /// </summary>
        public override IElement Parent
        {
            get { return parent; }
        }

        /// <summary>
        /// ノードを書き込む
        /// </summary>
        /// <param name="w">XML書出し先</param>
        public override void Write(XmlWriter w)
        {
            if (IsRemove)
                return;

            WriteStartElementAndAttributes(w);

            foreach (INode node in children)
                node.Write(w);

            w.WriteEndElement();
        }

        /// <summary>
        /// 削除済みか
        /// </summary>
        public override bool IsRemove { get; set; }

        /// <summary>
        /// 自分自身もしくは祖先が削除済みであるか
        /// </summary>
        public override bool IsRemoveNested
        {
            get
            {
                if (IsRemove)
                    return true;
                // Asks each ancestor in turn, so the result is true as soon as any element on the
                // path upward reports removal.
                return Parent.IsRemoveNested;
            }
        }
    }
}
