using System.Xml;

namespace XMLEditor
{
    /// <summary>
    /// Interface that represents a node in the document.
    /// </summary>
    public interface INode
    {
        /// <summary>
        /// Type of the node.
        /// </summary>
        XmlNodeType NodeType { get; }

        /// <summary>
        /// Qulified name of the node.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Value of the node.
        /// </summary>
        string Value { get; set; }

        /// <summary>
        /// Marks the node for removal; it is not taken out of the tree at once.
        /// </summary>
        bool IsRemove { get; set; }

        /// <summary>
        /// Writes this node to the writer.
        /// </summary>
        void Write(XmlWriter w);
    }
}
