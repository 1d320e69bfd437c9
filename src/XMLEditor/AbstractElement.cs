/*
 * Base for editable XML elements. It holds the element's name, its namespace and its attributes in
 * document order, and writes its start tag. ReadElement copies these from an XmlReader on a start
 * tag and registers each xmlns declaration with the owning DocumentEditor, which later supplies
 * prefixes. Subclasses provide the document, parent, children and removal state. Name and the
 * writer both derive the prefix from the nearest default namespace up the parent chain and the
 * document's prefix table, and an element never holds a value.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace XMLEditor
{
    /// <summary>
    /// 要素の基底クラス
    /// </summary>
    public abstract class AbstractElement : IElement2
    {
        /// <summary>子ノードを持たない要素の子ノード一覧</summary>
        protected static readonly INode[] nullnodes = new INode[0];

        /// <summary>属性 (ローカル名, 名前空間, 値) を文書の順に保持する</summary>
        private readonly List<Tuple<string, string, string>> attributes = new List<Tuple<string, string, string>>();

        public string LocalName { get; set; }

        public string NamespaceURI { get; set; }

        public XmlNodeType NodeType => XmlNodeType.Element;

        /// <summary>
        /// 書き出すときと同じ接頭辞を付けた修飾名
        /// </summary>
        public string Name
        {
            get
            {
                string prefix = GetPrefix();
                // For example, LocalName "p" in a namespace the document prefixes "w" gives "w:p";
                // in the default namespace in force it gives "p".
                return string.IsNullOrEmpty(prefix) ? LocalName : prefix + ":" + LocalName;
            }
        }

        public string Value
        {
            get { return null; }
            set { throw new NotSupportedException(); }
        }

        public abstract DocumentEditor Document { get; }
        public abstract IElement Parent { get; }
        public abstract IEnumerable<INode> Children { get; }
        public abstract int ChildrenCount { get; }
        public abstract bool IsRemove { get; set; }
        public abstract bool IsRemoveNested { get; }

        public abstract void SetChildren(List<INode> children);
        public abstract void InsertBefore(INode newChild, INode refNode);
        public abstract void InsertAfter(INode newChild, INode refNode);
        public abstract void Write(XmlWriter w);

        public string GetAttribute(string localName, string namespaceURI)
        {
            int index = IndexOfAttribute(localName, namespaceURI);
            // Matching is exact on both local name and namespace; a missing attribute gives null,
            // the same value SetAttribute takes as removal.
            return index < 0 ? null : attributes[index].Item3;
        }

        /// <summary>
        /// 属性を置き換えるか末尾に追加する。値が null のときは属性を削除する
        /// </summary>
        public void SetAttribute(string localName, string namespaceURI, string value)
        {
            int index = IndexOfAttribute(localName, namespaceURI);
            // A null value removes the attribute if present and otherwise does nothing; an
            // existing name is replaced in place so its document position is kept, and a new one
            // is appended.
            if (value == null)
            {
                if (index >= 0)
                    attributes.RemoveAt(index);
            }
            else if (index >= 0)
                attributes[index] = Tuple.Create(localName, namespaceURI, value);
            else
                attributes.Add(Tuple.Create(localName, namespaceURI, value));
        }

        public Tuple<string, string, string> GetAttribute(int index)
        {
            // index must lie from 0 to GetAttributesCount() - 1; each tuple is (local name,
            // namespace, value).
            return attributes[index];
        }

        public int GetAttributesCount()
        {
            return attributes.Count;
        }

        private int IndexOfAttribute(string localName, string namespaceURI)
        {
            // Attributes read with no namespace are stored with the empty string XmlReader
            // reports, so looking one up with a null namespace finds nothing.
            return attributes.FindIndex(a => a.Item1 == localName && a.Item2 == namespaceURI);
        }

        /// <summary>
        /// 読み込み元の現在の要素から名前と属性を読み、名前空間の宣言をドキュメントに登録する
        /// </summary>
        public virtual void ReadElement(XmlReader r)
        {
            LocalName = r.LocalName;
            NamespaceURI = r.NamespaceURI;
            if (r.MoveToFirstAttribute())
            {
                do
                {
                    // Declarations stay in the attribute list as well; the writer re-emits only
                    // the default ones from here.
                    attributes.Add(Tuple.Create(r.LocalName, r.NamespaceURI, r.Value));
                    // xmlns="u" has the local name "xmlns", which DocumentEditor takes as a
                    // default namespace; xmlns:w="u" has the local name "w".
                    if (r.NamespaceURI == XMLConst.NS_XMLNS)
                        Document.RegisterNamespace(this, r.LocalName, r.Value);
                }
                while (r.MoveToNextAttribute());
                // Returns the reader to the element node so the caller can continue reading its
                // content.
                r.MoveToElement();
            }
        }

        /// <summary>
        /// false: DocumentEditor reads the children
        /// </summary>
        public virtual bool ReadChildren(XmlReader r)
        {
            return false;
        }

        /// <summary>
        /// An element in the default namespace in force has no prefix; any other namespace takes
        /// the prefix the document assigned to it.
        /// </summary>
        private string GetPrefix()
        {
            // Walks from this element up through its ancestors to the nearest one with a default
            // namespace; only that nearest declaration counts.
            for (IElement elem = this; elem != null; elem = elem.Parent)
            {
                string defaultNamespace = Document.GetDefaultNamespace(elem);
                if (defaultNamespace != null)
                {
                    if (defaultNamespace == NamespaceURI)
                        return "";
                    // A nearer default namespace for another URI hides any further up, so the
                    // search stops and a prefix is used.
                    break;
                }
            }
            // An element with no namespace gets no prefix; any other takes the document's prefix
            // for its URI.
            return string.IsNullOrEmpty(NamespaceURI) ? "" : Document.GetNamespacePrefix(NamespaceURI);
        }

        /// <summary>
        /// 開始タグと属性を書き出す。既定の名前空間の宣言はそれを宣言した要素に、接頭辞付きの宣言はルートに一度だけ書く
        /// </summary>
        protected void WriteStartElementAndAttributes(XmlWriter w)
        {
            w.WriteStartElement(GetPrefix(), LocalName, NamespaceURI);
            // Called straight after the start tag, so the document's declarations come before this
            // element's own attributes.
            if (Parent == null)
                Document.WriteNamespaces(w);
            // Attributes are written in stored order; one with no namespace gets no prefix, and
            // any other takes the document's prefix for its URI, e.g. "r:id".
            foreach (var attribute in attributes)
            {
                // An xmlns-namespace attribute with local name "xmlns" is a default declaration
                // and is rewritten here; any other is a prefixed declaration and is skipped.
                if (attribute.Item2 == XMLConst.NS_XMLNS)
                {
                    if (attribute.Item1 == "xmlns")
                        w.WriteAttributeString("xmlns", XMLConst.NS_XMLNS, attribute.Item3);
                }
                else if (string.IsNullOrEmpty(attribute.Item2))
                    w.WriteAttributeString(attribute.Item1, attribute.Item3);
                else
                    w.WriteAttributeString(Document.GetNamespacePrefix(attribute.Item2), attribute.Item1, attribute.Item2, attribute.Item3);
            }
        }
    }
}
