/*
 * Stores a large element's content compactly. Each distinct (local name, namespace) pair is
 * interned once as a short index, and the content becomes a flat list of node records plus one
 * shared attribute list that each element slices by start and end positions. A Writer appends
 * records in document order, tracking open elements on a stack so that closing one records where
 * it ends. A Reader then walks the records forward, can jump over a whole element through that end
 * position, and writes nodes back to an XmlWriter one at a time. Both read and change the same
 * lists held by their XmlMemory.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace XMLEditor
{
    /// <summary>
    /// 大きな要素の中身を、ノードの木ではなく名前の番号とノードの列で保持する
    /// </summary>
    public class XmlMemory
    {
        /// <summary>ノード。要素の終わりは、中身がある時だけ EndElement のノードになる</summary>
        private struct Node
        {
            public XmlNodeType type;
            /// <summary>
            /// Index into localNames and namespaceURIs; for a processing instruction it is the
            /// target, and for other non-element nodes it stays 0.
            /// </summary>
            public short name;
            public bool isEmpty;
            /// <summary>
            /// Half-open range into the shared attribute list; e.g. attrStart 2 and attrEnd 4 mean
            /// attributes 2 and 3.
            /// </summary>
            public int attrStart;
            public int attrEnd;
            /// <summary>要素の終わり: 対応する EndElement の位置 (空要素なら自身)</summary>
            public int end;
            public string value;
        }

        /// <summary>属性</summary>
        public struct Attribute
        {
            public short NameIndex { get; internal set; }
            public string Value { get; internal set; }
        }

        private readonly List<string> localNames = new List<string>();
        private readonly List<string> namespaceURIs = new List<string>();
        /// <summary>
        /// Keyed by local name, a space, then namespace URI; an XML name cannot contain a space, so
        /// distinct pairs give distinct keys.
        /// </summary>
        private readonly Dictionary<string, short> nameIndexes = new Dictionary<string, short>();
        private readonly List<Node> nodes = new List<Node>();
        private readonly List<Attribute> attributes = new List<Attribute>();

        /// <summary>
        /// 名前の番号。登録されていない名前には、どのノードも持たない -1 を返す
        /// </summary>
        public int GetNameIndex(string localName, string namespaceURI)
        {
            // E.g. ("p", "urn:x") looks up the key "p urn:x".
            return nameIndexes.TryGetValue(localName + " " + namespaceURI, out short index) ? index : -1;
        }

        public Writer OpenWriter()
        {
            return new Writer(this);
        }

        public Reader OpenReader()
        {
            return new Reader(this);
        }

        /// <summary>
        /// ノードを順に書き込む
        /// </summary>
        public class Writer : IDisposable
        {
            private readonly XmlMemory xml;
            private readonly Stack<int> openElements = new Stack<int>();

            internal Writer(XmlMemory xml)
            {
                this.xml = xml;
            }

            /// <summary>
            /// 名前を登録して番号を返す。同じ名前には同じ番号を返す
            /// </summary>
            public short RegisterName(string localName, string namespaceURI)
            {
                string key = localName + " " + namespaceURI;
                if (!xml.nameIndexes.TryGetValue(key, out short index))
                {
                    // checked makes the 32769th distinct name throw OverflowException instead of
                    // wrapping to a negative index.
                    index = checked((short)xml.localNames.Count);
                    xml.localNames.Add(localName);
                    xml.namespaceURIs.Add(namespaceURI);
                    xml.nameIndexes.Add(key, index);
                }
                return index;
            }

            public void WriteStartElement(short nameIndex)
            {
                // The element's position is pushed so WriteEndElement can find and patch its
                // record; its attribute range starts empty at the current end of the attribute
                // list.
                openElements.Push(xml.nodes.Count);
                xml.nodes.Add(new Node { type = XmlNodeType.Element, name = nameIndex, attrStart = xml.attributes.Count, attrEnd = xml.attributes.Count });
            }

            /// <summary>
            /// 読み込み元の現在の要素の属性を全て写す
            /// </summary>
            public void WriteAttributes(XmlReader r)
            {
                if (r.MoveToFirstAttribute())
                {
                    do
                    {
                        WriteAttribute(RegisterName(r.LocalName, r.NamespaceURI), r.Value);
                    }
                    while (r.MoveToNextAttribute());
                    // Moves back to the element so the caller's reading continues from it.
                    r.MoveToElement();
                }
            }

            public void WriteAttribute(short nameIndex, string value)
            {
                xml.attributes.Add(new Attribute { NameIndex = nameIndex, Value = value });
                // Extends the range of the last node written, so attributes must be written right
                // after WriteStartElement and before any child node.
                int last = xml.nodes.Count - 1;
                // Node is a struct, so a copy is changed and stored back; changing a field through
                // the list indexer directly does not compile.
                Node node = xml.nodes[last];
                node.attrEnd = xml.attributes.Count;
                xml.nodes[last] = node;
            }

            /// <summary>
            /// 中身の無い要素は空要素になり、終わりのノードを持たない
            /// </summary>
            public void WriteEndElement()
            {
                int start = openElements.Pop();
                Node node = xml.nodes[start];
                // No node was added since the start, so the element is empty: with start 5 and 6
                // nodes, end becomes 5; with 9 nodes, the EndElement goes at index 9 and end
                // becomes 9. Attributes add no nodes, so an element with only attributes is empty.
                if (start == xml.nodes.Count - 1)
                {
                    node.isEmpty = true;
                    node.end = start;
                }
                else
                {
                    node.end = xml.nodes.Count;
                    xml.nodes.Add(new Node { type = XmlNodeType.EndElement, name = node.name });
                }
                xml.nodes[start] = node;
            }

            /// <summary>
            /// 要素以外の現在のノード (テキスト、空白、CDATA、コメント、処理命令) を写す
            /// </summary>
            public void WriteNode(XmlReader r)
            {
                var node = new Node { type = r.NodeType, value = r.Value };
                if (r.NodeType == XmlNodeType.ProcessingInstruction)
                    node.name = RegisterName(r.Name, "");
                xml.nodes.Add(node);
            }

            public void Dispose()
            {
                // Frees the node and attribute lists' spare capacity once writing ends; the name
                // lists are left as they are.
                xml.nodes.TrimExcess();
                xml.attributes.TrimExcess();
            }
        }

        /// <summary>
        /// 書き込んだノードを順に読む
        /// </summary>
        public class Reader : IDisposable
        {
            private readonly XmlMemory xml;
            /// <summary>
            /// -1 before the first Read; equal to the node count once reading has passed the end.
            /// </summary>
            private int position = -1;
            private Node current;

            internal Reader(XmlMemory xml)
            {
                this.xml = xml;
            }

            public bool Read()
            {
                // At the end, position is pinned to the count, so further calls keep returning
                // false, and current keeps the last node.
                if (position + 1 >= xml.nodes.Count)
                {
                    position = xml.nodes.Count;
                    return false;
                }
                current = xml.nodes[++position];
                return true;
            }

            public XmlNodeType NodeType => current.type;

            public short NameIndex => current.name;

            /// <summary>
            /// Empty elements have no EndElement record, so this tells callers that no end node
            /// will follow.
            /// </summary>
            public bool IsEmptyElement => current.type == XmlNodeType.Element && current.isEmpty;

            public string Value => current.value;

            /// <summary>
            /// Linear search over the current node's attribute slice; non-element nodes have an
            /// empty slice, and -1 from GetNameIndex matches nothing.
            /// </summary>
            public string GetAttribute(int nameIndex)
            {
                for (int i = current.attrStart; i < current.attrEnd; i++)
                {
                    if (xml.attributes[i].NameIndex == nameIndex)
                        return xml.attributes[i].Value;
                }
                return null;
            }

            /// <summary>
            /// Reads current's range as it enumerates, so enumerate before the next Read.
            /// </summary>
            public IEnumerable<Attribute> Attributes
            {
                get
                {
                    for (int i = current.attrStart; i < current.attrEnd; i++)
                        yield return xml.attributes[i];
                }
            }

            /// <summary>
            /// 要素の終わりへ進む。次の Read は要素の後のノードを返す
            /// </summary>
            public void SkipElement()
            {
                if (current.type == XmlNodeType.Element)
                {
                    // Jumps to the element's EndElement record, or stays on the element itself
                    // when it is empty, so the next Read moves past it; on other node types
                    // nothing happens.
                    position = current.end;
                    current = xml.nodes[position];
                }
            }

            /// <summary>
            /// 現在のノードだけを書き出す。要素は開始タグと属性 (空要素なら閉じる)、EndElement は終了タグ
            /// </summary>
            public void WriteNodeTo(XmlWriter w)
            {
                switch (current.type)
                {
                    case XmlNodeType.Element:
                        WriteStartElementTo(w);
                        foreach (var attribute in Attributes)
                            WriteAttributeTo(w, attribute);
                        // An empty element is closed at once; otherwise its later EndElement
                        // record closes it.
                        if (current.isEmpty)
                            w.WriteEndElement();
                        break;
                    case XmlNodeType.EndElement:
                        w.WriteEndElement();
                        break;
                    case XmlNodeType.Text:
                        w.WriteString(current.value);
                        break;
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        w.WriteWhitespace(current.value);
                        break;
                    case XmlNodeType.CDATA:
                        w.WriteCData(current.value);
                        break;
                    case XmlNodeType.Comment:
                        w.WriteComment(current.value);
                        break;
                    case XmlNodeType.ProcessingInstruction:
                        // The target comes from the name table, where WriteNode registered it.
                        w.WriteProcessingInstruction(xml.localNames[current.name], current.value);
                        break;
                }
            }

            /// <summary>
            /// 属性を付けずに開始タグを書き出す。接頭辞は XmlWriter の有効な宣言から決まる
            /// </summary>
            public void WriteStartElementTo(XmlWriter w)
            {
                w.WriteStartElement(xml.localNames[current.name], xml.namespaceURIs[current.name]);
            }

            public void WriteAttributeTo(XmlWriter w, Attribute attribute)
            {
                // Declarations copied by WriteAttributes are stored under the xmlns namespace and
                // are passed back out through this same call.
                w.WriteAttributeString(xml.localNames[attribute.NameIndex], xml.namespaceURIs[attribute.NameIndex], attribute.Value);
            }

            public void Dispose()
            {
            }
        }
    }
}
