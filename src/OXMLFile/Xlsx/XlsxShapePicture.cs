/*
 * Wraps a picture that fills a shape inside a spreadsheet drawing. The constructor finds the
 * shape's spPr and blipFill, then the blip, its crop (srcRect), its stretch fillRect and its tile.
 * It also records every enclosing group. The relationship ids and removal state come from the
 * blip. Size is the shape's extent scaled through each group's transform. Extension image layers
 * found in the blip's extLst are added to ExtImage. UpdateSrcSize writes only the crop back.
 */
using XMLEditor;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;

namespace OptiOpenXML.OXMLFile.Xlsx
{
    /**
     * image part of shape or sp
     */
    internal class XlsxShapePicture : EmbedPicture
    {
        private IElement spPr;
        private IElement blipFill;
        private IElement blip;
        private IElement ext;
        private IElement srcRect;
        private IElement fillRect;
        private IElement tile;

        private List<IElement> grpSpList = new List<IElement>();

        public XlsxShapePicture(XmlRelsFile file, IElement shape)
            : base(file)
        {
            // get grpSp 
            for (IElement parent = shape.Parent; parent != null; parent = parent.Parent)
            {
                if (parent.ElementEquals("grpSp", "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing"))
                {
                    grpSpList.Add(parent);
                }
            }

            spPr = shape.First("spPr", "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing");
            blipFill = shape.First("blipFill", "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing");

            // A shape without xfrm leaves ext null, and then Size is unknown.
            ext = spPr.First("xfrm", "http://schemas.openxmlformats.org/drawingml/2006/main")?.First("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");
            blip = blipFill.First("blip", "http://schemas.openxmlformats.org/drawingml/2006/main");
            srcRect = blipFill.First("srcRect", "http://schemas.openxmlformats.org/drawingml/2006/main");
            // stretch->fillRect or fillRectはholeのときのみ
            fillRect = blipFill.First("stretch", "http://schemas.openxmlformats.org/drawingml/2006/main")?.First("fillRect", "http://schemas.openxmlformats.org/drawingml/2006/main");
            tile = blipFill.First("tile", "http://schemas.openxmlformats.org/drawingml/2006/main");

            // get ExtImage 
            List<IElement> extList = blip.First("extLst", "http://schemas.openxmlformats.org/drawingml/2006/main")?.GetChildren("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");
            // extList is null when the blip has no extLst. ExtImage is created only when at least
            // one imgLayer is found; otherwise it stays null.
            if (extList != null)
            {
                for (int i = 0; i < extList.Count; i++)
                {
                    var imgLayer = extList[i].First("imgProps", "http://schemas.microsoft.com/office/drawing/2010/main")?.First("imgLayer", "http://schemas.microsoft.com/office/drawing/2010/main");
                    if (imgLayer != null)
                    {
                        // Each ext holding an imgProps/imgLayer becomes its own picture tied to
                        // this one.
                        if (ExtImage == null)
                        {
                            ExtImage = new List<OXMLPicture>();
                        }
                        ExtImage.Add(new ExtImgLayerPicture(file, this, extList[i], imgLayer));
                    }
                }
            }
        }

        public override Boolean IsRemoved
        {
            get { return blip.IsRemoveNested; }
        }

        public override String rId
        {
            get { return blip.GetAttribute("embed", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"); }
        }

        public override String LinkId
        {
            get
            {
                return blip.GetAttribute("link", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            }
        }

        /**
         * 画像のサイズを返す
         */
        public override OXMLSize Size
        {
            get
            {
                // このPictureのサイズ
                if (ext == null)
                {
                    // Both dimensions set to long.MaxValue signal that the size is unknown.
                    return new OXMLSize(long.MaxValue, long.MaxValue);
                }
                long cx = long.Parse(ext.GetAttribute("cx"));
                long cy = long.Parse(ext.GetAttribute("cy"));

                // 手前のグループのサイズ補正
                foreach (IElement grpSp in grpSpList)
                {
                    IElement xfrm = grpSp.First("grpSpPr", "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing")?.First("xfrm", "http://schemas.openxmlformats.org/drawingml/2006/main");
                    IElement ext = xfrm?.First("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");
                    IElement chExt = xfrm?.First("chExt", "http://schemas.openxmlformats.org/drawingml/2006/main");
                    // A group lacking either extent makes the whole size unknown.
                    if (ext == null || chExt == null)
                    {
                        return new OXMLSize(long.MaxValue, long.MaxValue);
                    }

                    long extCx = long.Parse(ext.GetAttribute("cx"));
                    long extCy = long.Parse(ext.GetAttribute("cy"));
                    long chExtCx = long.Parse(chExt.GetAttribute("cx"));
                    long chExtCy = long.Parse(chExt.GetAttribute("cy"));

                    // A zero child extent skips scaling on that axis instead of dividing by zero,
                    // so the value passes through unchanged.
                    if (chExtCx != 0)
                    {
                        cx = (cx * extCx) / chExtCx;
                    }
                    if (chExtCy != 0)
                    {
                        cy = (cy * extCy) / chExtCy;
                    }
                }

                return new OXMLSize(cx, cy);
            }
        }

        public override OXMLRect SrcRect
        {
            get
            {
                return GetRectAttributes(srcRect);
            }
        }

        public override void UpdateSrcSize(Size orgImgSize, Size newImgSize, OXMLRect orgSrcRect, OXMLRect newSrcRect,
            SizeD orgResolution, SizeD newResolution)
        {
            // srcRect
            if (!OXMLRect.Equals(orgSrcRect, newSrcRect))
            {
                SetRectAttribute(srcRect, newSrcRect);
                File.isXmlEdit = true;
            }
        }
    }
}
