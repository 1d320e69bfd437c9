/*
 * Parses a theme part and collects the pictures it references through r:embed. A blipFill whose
 * blip carries r:embed yields a ShapeBackgroundPicture built on the blipFill's parent. A buBlip
 * yields a DrawingPicture built on the blip itself, and elements without an embed id are ignored.
 * No OLE objects are added, and the parsed editor is returned to the caller.
 */
#region << プログラム用Usingディレクティブ
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO.Compression;
using XMLEditor;

using Zip = SevenZip;
#endregion

namespace OptiOpenXML.OXMLFile.Theme
{
	/// <summary>
	/// テーマファイルを管理するクラスです。
	/// </summary>
	internal class ThemeFile : XmlRelsFile
	{
		#region << コンストラクタ >>
		/// <summary>
		/// コンストラクタです。
		/// </summary>
		public ThemeFile(OpenXMLFile oXmlFile, string xmlFileName, string relsFileName) :
						base(oXmlFile, xmlFileName, relsFileName) { }
		#endregion

		protected override DocumentEditor ParseXmlFile(string filename, List<OXMLPicture> pictures, List<OLEObject> objects)
		{
			DocumentEditor editor = new DocumentEditor(filename);
			editor.Parse();

			editor.ForEachElement(delegate(IElement elem)
			{
				//図
				if (elem.ElementEquals("blipFill", OXMLConst.NS_DRAWING_MAIN))
				{
					IElement blip = elem.First("blip", OXMLConst.NS_DRAWING_MAIN);
					if (blip?.GetAttribute("embed", OXMLConst.NS_RELATIONSHIPS) != null) {
						pictures.Add(new ShapeBackgroundPicture(this, elem.Parent));
					}
				}
				//箇条書きの画像
				else if (elem.ElementEquals("buBlip", OXMLConst.NS_DRAWING_MAIN))
				{
					IElement blip = elem.First("blip", OXMLConst.NS_DRAWING_MAIN);
					if (blip != null && blip.GetAttribute("embed", OXMLConst.NS_RELATIONSHIPS) != null) {
						pictures.Add(new DrawingPicture(this, blip));
					}
				}
			});
			return editor;
		}
	}
}
