/*
 * Holds a non-element node read from an XmlReader as its type, name and value. It writes the node
 * back as the same kind of node unless it is marked removed. Only Value and IsRemove can change
 * after construction.
 */
using System.Xml;

namespace XMLEditor
{
    /// <summary>
    /// 要素以外のノード (テキスト、空白、CDATA、コメント、処理命令、XML宣言)
    /// </summary>
    internal class OtherNode : INode
    {
        public OtherNode(XmlReader r)
        {
            NodeType = r.NodeType;
            Name = r.Name;
            Value = r.Value;
        }

        public XmlNodeType NodeType { get; private set; }

        public string Name { get; private set; }

        public string Value { get; set; }

        public bool IsRemove { get; set; }

        /// <summary>
        /// 同じ種類のノードとして書き出す。XML宣言は DocumentEditor.Update が書くので何も書かない
        /// </summary>
        public void Write(XmlWriter w)
        {
            // A removed node writes nothing but stays in its parent's list.
            if (IsRemove)
                return;
            // Node types outside these cases, including the XML declaration and a document type,
            // produce no output.
            switch (NodeType)
            {
                case XmlNodeType.Text:
                    w.WriteString(Value);
                    break;
                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    w.WriteWhitespace(Value);
                    break;
                case XmlNodeType.CDATA:
                    w.WriteCData(Value);
                    break;
                case XmlNodeType.Comment:
                    w.WriteComment(Value);
                    break;
                case XmlNodeType.ProcessingInstruction:
                    // Name holds the instruction's target and Value the rest of it.
                    w.WriteProcessingInstruction(Name, Value);
                    break;
            }
        }
    }
}
