using XMLEditor;

namespace OptiOpenXML.OXMLFile.Vml {
	/// <summary>
	/// Represents a picture for inline VML using vml imagedata format.
	/// </summary>
	class InlineVmlImageDataPicture : VmlImageDataPicture {
		/// <summary>
		/// Initializes an object representing a picture for inline VML using vml imagedata format.
		/// </summary>
		/// <param name="file">The file to which the node belongs.</param>
		/// <param name="imagedata">The node to be represented.</param>
		public InlineVmlImageDataPicture(XmlRelsFile file, IElement imagedata) : base(file, imagedata) { }

		/// <summary>
		/// Gets the rId for reference from XML or rels.
		/// </summary>
		public override string rId {
			get {
				// The relationship id is read from the relationships namespace, as for inline fill
				// pictures; a plain id attribute would not match.
				return node.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
			}
		}
	}
}
