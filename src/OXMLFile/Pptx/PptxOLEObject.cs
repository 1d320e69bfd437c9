/*
 * Wraps one PresentationML OLE object element so it can be read and removed. rId and ProgId come
 * straight from its attributes, and removal drops the enclosing graphicFrame after repointing the
 * shape targets that named it.
 */
#region << プログラム用Usingディレクティブ >>
using System.IO;
using System.Windows.Controls;
using Microsoft.Win32;
using System.IO.Compression;
using XMLEditor;


#endregion

namespace OptiOpenXML.OXMLFile.Pptx
{
	internal class PptxOLEObject : OLEObject
	{
		private IElement oleObject;
		public PptxOLEObject(XmlRelsFile file, IElement oleObject) : base(file)
		{
			this.oleObject = oleObject;
		}

		public override string rId
		{
			get { return oleObject.GetAttribute("id", OXMLConst.NS_RELATIONSHIPS); }
		}

		public override string ProgId
		{
			get { return oleObject.GetAttribute("progId"); }
		}

		public override bool IsRemoved => oleObject.IsRemoveNested;

		public override void Remove()
		{
			// Every spTgt in the document whose spid equals the frame's cNvPr id is renamed to
			// inkTgt and given the OLE object's own spid, so those targets stop naming the frame
			// that is being removed.
			IElement graphicFrame = oleObject.FindAnancestor("graphicFrame", OXMLConst.NS_PRESENTATION);
			string oleObjectSpId = graphicFrame
				.First("nvGraphicFramePr", OXMLConst.NS_PRESENTATION)
				?.First("cNvPr", OXMLConst.NS_PRESENTATION)
				?.GetAttribute("id");
			string targetSpId = oleObject.GetAttribute("spid");
			foreach (IElement ele in oleObject.Document.GetElementsByName("spTgt", OXMLConst.NS_PRESENTATION))
			{
				if (ele.GetAttribute("spid") == oleObjectSpId)
				{
					ele.LocalName = "inkTgt";
					ele.SetAttribute("spid", targetSpId);
				}
			}
			graphicFrame.IsRemove = true;
			File.isXmlEdit = true;
		}
	}
}
