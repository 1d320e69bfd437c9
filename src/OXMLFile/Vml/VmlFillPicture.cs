using System.Drawing;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Vml {
	/// <summary>
	/// Represents a VML filled picture.
	/// </summary>
	class VmlFillPicture : VmlPictureBase {
		/// <summary>
		/// Initializes an object representing a VML filled picture.
		/// </summary>
		/// <param name="file">The file to which the node belongs.</param>
		/// <param name="fill">The node to be represented.</param>
		public VmlFillPicture(XmlRelsFile file, IElement fill) : base(file, fill) { }

		/// <summary>
		/// Gets OXMLRect representing the source picture range.
		/// </summary>
		public override OXMLRect SrcRect { get => null; }

		/// <summary>
		/// Gets whether trimming.
		/// </summary>
		public override bool CantTrim { get => false; }

		/// <summary>
		/// Calculates the size of the picture after trimming.
		/// </summary>
		/// <param name="imgSize">The original size of the picture.</param>
		/// <param name="imgResolution">The resolution of the picture.</param>
		/// <param name="sr">The trimming area of the picture.</param>
		/// <returns>Returns the size of the picture after trimming.</returns>
		public override SizeD CalcNoTrimSizeEmu(Size imgSize, SizeD imgResolution, OXMLRect sr) {
			double w, h;
			// A tile fill repeats the image at its own size, so the size comes from the image's
			// pixels and resolution, not from the shape.
			if (node.GetAttribute("type") == "tile") {
				w = imgSize.Width;
				h = imgSize.Height;
				// 914400 is EMUs per inch, so resolution is taken as pixels per inch: 300 px at
				// 150 gives 2 in, 1828800 EMU.
				w = w / imgResolution.width * OpenXMLFile.emuPerInch;
				h = h / imgResolution.height * OpenXMLFile.emuPerInch;
				return new SizeD(w, h);
			} else {
				// Any other fill type takes the size from this element's Size.
				OXMLSize s = Size;
				w = ToSizeEmu(s.width);
				h = ToSizeEmu(s.height);
				return new SizeD(w, h);
			}
		}

		/// <summary>
		/// Update the image size (including trimming) in the XML.
		/// </summary>
		/// <param name="orgImgSize">The original image size.</param>
		/// <param name="newImgSize">The new image size.</param>
		/// <param name="orgSrcRect">Source image range before convert. (Trimming area)</param>
		/// <param name="newSrcRect">The source range of the image after conversion. (Trimming area)</param>
		/// <param name="orgResolution">The resolution of the original image.</param>
		/// <param name="newResolution">The resolution of the new image.</param>
		public override void UpdateSrcSize(Size orgImgSize, Size newImgSize, OXMLRect orgSrcRect, OXMLRect newSrcRect, SizeD orgResolution, SizeD newResolution) {
			// A fill has no crop (SrcRect is always null), so a changed source rect cannot be
			// written back and is rejected.
			if (!OXMLRect.Equals(orgSrcRect, newSrcRect)) throw new System.ArgumentException();
			// An existing size is kept. Otherwise the tile is set to the original image's size in
			// inches, e.g. 300 px at 150 gives "2in".
			if (node.GetAttribute("type") == "tile" && node.GetAttribute("size") == null) {
				node.SetAttribute("size", string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}in,{1}in", orgImgSize.Width / orgResolution.width, orgImgSize.Height / orgResolution.height));
				// Mark the file as edited only when the attribute was actually written.
				File.isXmlEdit = true;
			}
		}
	}
}
