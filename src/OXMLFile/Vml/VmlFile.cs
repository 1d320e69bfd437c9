/*
 * Parses a VML drawing part and collects pictures referenced by the o:relid attribute of imagedata
 * and fill elements. When parsing throws, nothing in the part can be inspected. In that case every
 * relationship the part declares is recorded as a RelsOnlyPicture, and null is returned in place
 * of an editor.
 */
#region << プログラム用Usingディレクティブ
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO.Compression;
using XMLEditor;

using Zip = SevenZip;
#endregion

namespace OptiOpenXML.OXMLFile.Vml
{
	/// <summary>
	/// VML描画ファイルを管理するクラスです。
	/// </summary>
	internal class VmlFile : XmlRelsFile
	{
		#region << コンストラクタ >>
		/// <summary>
		/// コンストラクタです。
		/// </summary>
		public VmlFile(OpenXMLFile oXmlFile, string xmlFileName, string relsFileName) :
				base(oXmlFile, xmlFileName, relsFileName) { }
		#endregion

		protected override DocumentEditor ParseXmlFile(string filename, List<OXMLPicture> pictures, List<OLEObject> objects
		)
		{
			DocumentEditor editor = new DocumentEditor(filename);
			try
			{
				editor.Parse();
			}
			catch (Exception)
			{
				// With no XML tree there is no way to tell which relationships are images, so all
				// of them are listed, whatever their type.
				foreach (Relationship relation in Relationships.Values)
				{
					pictures.Add(new RelsOnlyPicture(this, relation.Id));
				}
				//破損などで壊れている
				return null;
			}

			editor.ForEachElement(delegate (IElement elem)
			{
				if (elem.ElementEquals("imagedata", OXMLConst.NS_VML))
				{
					if (elem.GetAttribute("relid", OXMLConst.NS_MS_OFFICE) != null) {
						pictures.Add(new VmlImageDataPicture(this, elem));
					}
				}
				else if (elem.ElementEquals("fill", OXMLConst.NS_VML))
				{
					if (elem.GetAttribute("relid", OXMLConst.NS_MS_OFFICE) != null) {
						pictures.Add(new VmlFillPicture(this, elem));
					}
				}
			});
			return editor;
		}
	}
}
