/*
 * Represents a DrawingML picture in a WordprocessingML part, based on its pic:pic element. The
 * constructor caches the spPr, blipFill, blip, ext and srcRect elements and records the enclosing
 * group elements. It also wraps any image-layer extension under the blip as extra pictures. Size
 * scales the picture extent through each group's ext over chExt. UpdateSrcSize writes a new crop
 * rectangle into srcRect and marks the file as edited.
 */
using System.Collections.Generic;
using System.Drawing;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Docx
{
    internal class DocxShapePicture : EmbedPicture
    {
        private const string Ns = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        private const string NsGroup = "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup";

        /// <summary>
        /// Enclosing wgp and grpSp elements, filled once in the constructor, with the nearest
        /// first.
        /// </summary>
        private readonly List<IElement> grpSpList = new List<IElement>();
        private readonly IElement blip;
        private readonly IElement blipFill;
        /// <summary>
        /// The shape's xfrm/ext, which is null when spPr has no xfrm or xfrm has no ext. Size then
        /// reports an unknown size.
        /// </summary>
        private readonly IElement ext;
        private readonly IElement fillRect;

        private readonly IElement spPr;
        /// <summary>
        /// The crop element, which may be null. GetRectAttributes and SetRectAttribute receive it
        /// as it is.
        /// </summary>
        private readonly IElement srcRect;
        private readonly IElement tile;

        public DocxShapePicture(XmlRelsFile file, IElement shape)
            : base(file)
        {
            // Enclosing Word groups (wgp and the grpSp inside it) nearest first; Size scales
            // through each one by ext over chExt.
            for (IElement e = shape.Parent; e != null; e = e.Parent)
                if (e.ElementEquals("wgp", NsGroup) || e.ElementEquals("grpSp", NsGroup))
                    grpSpList.Add(e);

            // The parser passes the picture element, so spPr and blipFill are its direct children
            // in the picture namespace. The blip is then looked up in the DrawingML main
            // namespace.
            spPr     = shape.First("spPr", Ns);
            blipFill = shape.First("blipFill", Ns);

            ext = spPr.First("xfrm", "http://schemas.openxmlformats.org/drawingml/2006/main")?
                .First("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");

            blip      = blipFill.First("blip", "http://schemas.openxmlformats.org/drawingml/2006/main");
            srcRect   = blipFill.First("srcRect", "http://schemas.openxmlformats.org/drawingml/2006/main");
            fillRect  = blipFill.First("stretch", "http://schemas.openxmlformats.org/drawingml/2006/main")?
                .First("fillRect", "http://schemas.openxmlformats.org/drawingml/2006/main");
            tile      = blipFill.First("tile", "http://schemas.openxmlformats.org/drawingml/2006/main");

            // exts is null when the blip has no extLst. In that case ExtImage is never created and
            // stays null.
            List<IElement> exts = blip.First("extLst", "http://schemas.openxmlformats.org/drawingml/2006/main")?
                .GetChildren("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");
            if (exts is null)
                return;

            // Only ext entries that hold imgProps/imgLayer are wrapped, and other extension
            // entries are skipped. ExtImage is created on the first match, so a blip with
            // extensions but no image layer leaves it null.
            for (int i = 0; i < exts.Count; i++)
            {
                var imgLayer = exts[i].First("imgProps", "http://schemas.microsoft.com/office/drawing/2010/main")?
                    .First("imgLayer", "http://schemas.microsoft.com/office/drawing/2010/main");
                if (imgLayer is null) continue;
                if (ExtImage is null) ExtImage = new List<OXMLPicture>();
                ExtImage.Add(new ExtImgLayerPicture(file, this, exts[i], imgLayer));
            }
        }

        public override bool IsRemoved => blip.IsRemoveNested;
        public override string rId => blip.GetAttribute("embed",
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
        public override string LinkId => blip.GetAttribute("link",
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

        public override OXMLSize Size
        {
            get
            {
                // long.MaxValue in both axes is used when the size can't be determined, either
                // here or when a group lacks ext or chExt.
                if (ext is null)
                    return new OXMLSize(long.MaxValue, long.MaxValue);
                long cx = long.Parse(ext.GetAttribute("cx"));
                long cy = long.Parse(ext.GetAttribute("cy"));
                // Each group scales by ext/chExt. For example, cx = 1,000,000 inside a group with
                // ext cx = 2,000,000 and chExt cx = 4,000,000 gives 1,000,000 × 2,000,000 /
                // 4,000,000 = 500,000. Multiplying before dividing keeps precision, and the
                // integer division truncates. A zero chExt leaves that axis unscaled. If any value
                // can't be parsed as an integer, long.Parse throws.
                foreach (var grpSp in grpSpList)
                {
                    IElement xfrm      = grpSp.First("grpSpPr", NsGroup)?
                        .First("xfrm", "http://schemas.openxmlformats.org/drawingml/2006/main");
                    IElement grpExt    = xfrm?.First("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");
                    IElement grpChExt  = xfrm?.First("chExt", "http://schemas.openxmlformats.org/drawingml/2006/main");
                    if (grpExt is null || grpChExt is null)
                        return new OXMLSize(long.MaxValue, long.MaxValue);

                    long extCx = long.Parse(grpExt.GetAttribute("cx"));
                    long extCy = long.Parse(grpExt.GetAttribute("cy"));
                    long chExtCx = long.Parse(grpChExt.GetAttribute("cx"));
                    long chExtCy = long.Parse(grpChExt.GetAttribute("cy"));
                    if (chExtCx != 0) cx = cx * extCx / chExtCx;
                    if (chExtCy != 0) cy = cy * extCy / chExtCy;
                }
                return new OXMLSize(cx, cy);
            }
        }

        public override OXMLRect SrcRect => GetRectAttributes(srcRect);

        public override void UpdateSrcSize(Size orgImgSize, Size newImgSize, OXMLRect orgSrcRect,
            OXMLRect newSrcRect, SizeD orgResolution, SizeD newResolution)
        {
            // The image sizes and resolutions are not used. Only the crop changes, and an
            // unchanged rectangle leaves both the XML and the edit flag as they are.
            if (OXMLRect.Equals(orgSrcRect, newSrcRect))
                return;
            SetRectAttribute(srcRect, newSrcRect);
            File.isXmlEdit = true;
        }
    }
}
