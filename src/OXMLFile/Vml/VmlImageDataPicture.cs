using System;
using System.Globalization;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Vml {
	/// <summary>
	/// Represents a vml imagedata-formatted picture.
	/// </summary>
	class VmlImageDataPicture : VmlPictureBase {
		/// <summary>
		/// Initializes an object representing a vml imagedata-formatted picture.
		/// </summary>
		/// <param name="file">The file to which the node belongs.</param>
		/// <param name="imagedata">The node to be represented.</param>
		public VmlImageDataPicture(XmlRelsFile file, IElement imagedata) : base(file, imagedata) { }

		/// <summary>
		/// Gets OXMLRect representing the source image range.
		/// </summary>
		public override OXMLRect SrcRect {
			get {
				OXMLRect rect = new OXMLRect();
				// A missing crop attribute counts as a zero edge.
				rect.left = FromVML(node.GetAttribute("cropleft"), 0);
				rect.top = FromVML(node.GetAttribute("croptop"), 0);
				rect.right = FromVML(node.GetAttribute("cropright"), 0);
				rect.bottom = FromVML(node.GetAttribute("cropbottom"), 0);
				// All four edges zero means no cropping and is reported as null, the same as a
				// fill picture.
				if (rect.left == 0 && rect.top == 0 && rect.right == 0 && rect.bottom == 0) return null;
				return rect;
			}
		}

		/// <summary>
		/// Gets whether trimming.
		/// </summary>
		public override bool CantTrim { get => false; }

		/// <summary>
		/// Update the image size (including trimming) in the XML.
		/// </summary>
		/// <param name="orgImgSize">The original image size.</param>
		/// <param name="newImgSize">The new image size.</param>
		/// <param name="orgSrcRect">Source image range before convert. (Trimming area)</param>
		/// <param name="newSrcRect">The source range of the image after conversion. (Trimming area)</param>
		/// <param name="orgResolution">The resolution of the original image.</param>
		/// <param name="newResolution">The resolution of the new image.</param>
		public override void UpdateSrcSize(System.Drawing.Size orgImgSize, System.Drawing.Size newImgSize, OXMLRect orgSrcRect, OXMLRect newSrcRect, SizeD orgResolution, SizeD newResolution) {
			// The crop attributes are rewritten only when the crop changed, and then the new
			// rect's values are used.
			if (!OXMLRect.Equals(orgSrcRect, newSrcRect)) {
				// A zero edge is set to null rather than written as "0f".
				node.SetAttribute("cropleft", newSrcRect.left == 0 ? null : ToVML(newSrcRect.left));
				node.SetAttribute("croptop", newSrcRect.top == 0 ? null : ToVML(newSrcRect.top));
				node.SetAttribute("cropright", newSrcRect.right == 0 ? null : ToVML(newSrcRect.right));
				node.SetAttribute("cropbottom", newSrcRect.bottom == 0 ? null : ToVML(newSrcRect.bottom));
				File.isXmlEdit = true;
			}
		}

		/// <summary>
		/// Converts a string formatted in vml to a long in 1/100000 units.
		/// </summary>
		/// <param name="fvalue">The string you want to convert.</param>
		/// <param name="ifNull">If the string is empty, this value is returned.</param>
		private static long FromVML(string fvalue, long ifNull) {
			if (fvalue == null) return ifNull;
			// An f-suffixed value is in 1/65536 units and is converted to 1/100000 with
			// truncation, so "32768f" gives 50000; a plain fraction such as "0.5" gives 50000 too.
			if (!fvalue.EndsWith("f")) return (long)(double.Parse(fvalue, CultureInfo.InvariantCulture) * OpenXMLFile.perBase);
			return (long)(double.Parse(fvalue.TrimEnd('f'), CultureInfo.InvariantCulture) * OpenXMLFile.perBase / 65536.0);
		}

		/// <summary>
		/// Converts a long in 1/100000 units to a string formatted in vml.
		/// </summary>
		/// <param name="crop">The long number you want to convert.</param>
		private static string ToVML(long crop) {
			// This is the inverse of FromVML. Integer division truncates, so a round trip can drop
			// one unit: 33333 gives "21845f", which reads back as 33332.
			return (crop * 65536 / OpenXMLFile.perBase).ToString() + "f";
		}
	}
}
