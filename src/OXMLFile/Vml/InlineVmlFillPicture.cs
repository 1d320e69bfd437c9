using XMLEditor;

namespace OptiOpenXML.OXMLFile.Vml {
	/// <summary>
	/// Represents a picture inline VML filled picture.
	/// </summary>
	class InlineVmlFillPicture : VmlFillPicture {
		/// <summary>
		/// Initializes an object representing a inline VML filled picture.
		/// </summary>
		/// <param name="file">The file to which the node belongs.</param>
		/// <param name="fill">The node to be represented.</param>
		public InlineVmlFillPicture(XmlRelsFile file, IElement fill) : base(file, fill) { }

		/// <summary>
		/// Gets the rId for reference from XML or rels.
		/// </summary>
		public override string rId {
			get {
				// The id is looked up in the officeDocument relationships namespace; in XML an id
				// attribute with no namespace is a different attribute.
				return node.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
			}
		}
	}
}
