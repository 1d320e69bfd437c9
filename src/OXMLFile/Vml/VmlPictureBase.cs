/*
 * Base for pictures held in VML markup. The constructor records the element carrying o:relid and
 * every enclosing v:group, nearest first. Size later reads width and height from CSS-like style
 * strings on the element's parent and on each group, converts them to EMU and scales them down the
 * group chain. Int64.MaxValue stands for an unknown dimension throughout.
 */
#region << プログラム用Usingディレクティブ
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO.Compression;
using XMLEditor;

using Zip = SevenZip;
#endregion

namespace OptiOpenXML.OXMLFile.Vml
{
	internal abstract class VmlPictureBase : OXMLPicture
	{
		protected IElement node;
		//Groupタグ
		private List<IElement> groupList = new List<IElement>();

		/// <summary>
		/// Walks every ancestor up to the root, so groups nested several levels deep are all
		/// collected, innermost first.
		/// </summary>
		public VmlPictureBase(XmlRelsFile file, IElement node) : base(file)
		{
			this.node = node;
			for (IElement ele = node.Parent; ele != null; ele = ele.Parent)
			{
				if (ele.ElementEquals("group", OXMLConst.NS_VML))
				{
					groupList.Add(ele);
				}
			}
		}
		public override bool IsRemoved
		{
			get { return node.IsRemoveNested; }
		}

		public override string rId
		{
			get { return node.GetAttribute("relid", OXMLConst.NS_MS_OFFICE); }
		}
		public override string LinkId => null;

		/// <summary>
		/// Finds the first declaration in the style attribute that the pattern matches and converts
		/// its number, parsed with invariant culture, to EMU by unit. For example "width:2in" gives
		/// 2 × emuPerInch. A missing or blank style, no matching declaration, or a unit outside the
		/// switch gives Int64.MaxValue.
		/// </summary>
		private static long GetSize(Regex re, IElement target)
		{
			string style = target.GetAttribute("style");
			if (string.IsNullOrWhiteSpace(style))
			{
				return Int64.MaxValue;
			}
			foreach (string w in style.Split(';'))
			{
				Match m = re.Match(w);
				if (m != null && m.Length > 0)
				{
					double wNum = double.Parse(m.Groups["num"].Value, CultureInfo.InvariantCulture);
					switch (m.Groups["unit"].Value.ToLower())
					{
						case "in":
							return (long)(wNum * OpenXMLFile.emuPerInch);
						case "cm":
							return (long)(wNum * OpenXMLFile.emuPerCm);
						case "mm":
							return (long)(wNum * OpenXMLFile.emuPerCm / 10);
						case "pt":
							return (long)(wNum * OpenXMLFile.emuPerPt);
						case "pc":
							return (long)(wNum * OpenXMLFile.emuPerPc);
						// A unitless number is multiplied by 100, the same factor Size applies to
						// each coordsize value, so the two stay on one scale.
						case "":
							return (long)(wNum * 100) /* px */;
					}
					return Int64.MaxValue;
				}
			}
			return Int64.MaxValue;
		}


		/// <summary>
		/// Each pattern must match a whole declaration such as "width: 12.5pt", so a property like
		/// "min-width" is not taken. The unit part may be empty and is matched case-insensitively.
		/// </summary>
		private Regex widthPattern = new Regex(@"^\s*width\s*:\s*(?<num>[0-9\.]+?)(?<unit>[a-z]*?)\s*$", RegexOptions.IgnoreCase);
		private Regex heightPattern = new Regex(@"^\s*height\s*:\s*(?<num>[0-9\.]+?)(?<unit>[a-z]*?)\s*$", RegexOptions.IgnoreCase);
		/// <summary>
		/// Size comes from the parent element's style, then is scaled by each group's size over its
		/// coordsize. For example width 1000 EMU in a group 20000 wide with coordsize 100 (×100 =
		/// 10000) gives 2000. Any group that lacks a size or a two-part coordsize makes the whole
		/// result unknown, and an axis the element itself leaves unknown stays unknown.
		/// </summary>
		public override OXMLSize Size
		{
			get
			{
				long width = GetSize(widthPattern, node.Parent);
				long height = GetSize(heightPattern, node.Parent);

				foreach (IElement ele in groupList)
				{
					long gWidth = GetSize(widthPattern, ele);
					long gHeight = GetSize(heightPattern, ele);
					string coordsize = ele.GetAttribute("coordsize");
					if (gWidth == Int64.MaxValue ||
						gHeight == Int64.MaxValue ||
						coordsize == null) {
						return new OXMLSize(Int64.MaxValue, Int64.MaxValue);
					}
					string[] array = coordsize.Split(',');
					if (array.Length != 2) {
						return new OXMLSize(Int64.MaxValue, Int64.MaxValue);
					}
					long coordWidth = Int64.Parse(array[0]) * 100;
					long coordHeight = Int64.Parse(array[1]) * 100;
					// A zero coordsize component leaves that axis unscaled rather than dividing by
					// zero.
					if (coordWidth != 0 && width != Int64.MaxValue)
					{
						// The multiplication happens before the division to keep precision.
						width = width * gWidth / coordWidth;
					}
					if (coordHeight != 0 && height != Int64.MaxValue)
					{
						height = height * gHeight / coordHeight;
					}
				}
				return new OXMLSize(width, height);
			}
		}

	}
}
