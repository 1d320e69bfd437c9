using System;
using System.Collections.Generic;
using System.Xml;

namespace XMLEditor
{

    /// <summary>
    /// Interface that represents an element. Elements are edited through their child and parent nodes.
    /// </summary>
    public interface IElement : INode
    {
        /// <summary>
        /// Local name of this element.
        /// </summary>
        string LocalName { get; set; }

        /// <summary>
        /// Namespace URI of this element.
        /// </summary>
        string NamespaceURI { get; set; }

        /// <summary>
        /// Document this element belongs to.
        /// </summary>
        DocumentEditor Document { get; }

        /// <summary>
        /// Parent element of this element. If this element is root, this value is null.
        /// </summary>
        IElement Parent { get; }

        /// <summary>
        /// Child nodes of this element. The element may have both element nodes and text nodes.
        /// </summary>
        IEnumerable<INode> Children { get; }

        /// <summary>
        /// Count of child nodes, text nodes included.
        /// </summary>
        int ChildrenCount { get; }

        /// <summary>
        /// Reports whether this element is to be removed as a nested part of removal.
        /// </summary>
        bool IsRemoveNested { get; }

        /// <summary>
        /// Inserts specified node into children before refNode.
        /// </summary>
        /// <param name="newChild">Node to insert.</param>
        /// <param name="refNode">Base node to insert before.</param>
        void InsertBefore(INode newChild, INode refNode);

        /// <summary>
        /// Inserts specified node into children after refNode.
        /// </summary>
        /// <param name="newChild">Node to insert.</param>
        /// <param name="refNode">Base node to insert after.</param>
        void InsertAfter(INode newChild, INode refNode);

        /// <summary>
        /// Attributes are keyed by local name plus namespace URI, not by prefix.
        /// </summary>
        void SetAttribute(string localName, string namespaceURI, string value);

        string GetAttribute(string localName, string namespaceURI);
        /// <summary>
        /// Reads the attribute at a position; the three strings form one attribute entry.
        /// </summary>
        Tuple<string, string, string> GetAttribute(int index);
        int GetAttributesCount();
    }

    /// <summary>
    /// Adds the operations used while building the tree from an XmlReader.
    /// </summary>
    public interface IElement2 : IElement
    {
        void SetChildren(List<INode> children);

        /// <summary>
        /// Reads this element's own name and attributes from the current reader position.
        /// </summary>
        void ReadElement(XmlReader r);

        /// <summary>
        /// The returned bool reports how child reading ended.
        /// </summary>
        bool ReadChildren(XmlReader r);
    }
}
