/*
 * Represents a picture on a presentation slide, layout or master, based on the shape that holds a
 * p:blipFill. The constructor caches the shape's spPr and blipFill, the blip, the xfrm/ext and the
 * crop rectangle. It also collects every enclosing p:grpSp and wraps image-layer extensions of the
 * blip. Size converts the shape extent through each group's ext/chExt ratio, and UpdateSrcSize
 * rewrites only srcRect.
 */
using System.Collections.Generic;
using System.Drawing;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Pptx
{
    internal class PptxShapePicture : EmbedPicture
    {
        private const string Ns = "http://schemas.openxmlformats.org/presentationml/2006/main";

        /// <summary>
        /// Enclosing p:grpSp elements, gathered from the shape upward, so the innermost group comes
        /// first.
        /// </summary>
        private readonly List<IElement> grpSpList = new List<IElement>();
        private readonly IElement blip;
        private readonly IElement blipFill;
        private readonly IElement ext;
        private readonly IElement fillRect;

        private readonly IElement spPr;
        private readonly IElement srcRect;
        private readonly IElement tile;

        public PptxShapePicture(XmlRelsFile file, IElement shape)
            : base(file)
        {
            // Only grpSp in the PresentationML namespace counts as a group here. The same walk in
            // the Word picture class also accepts wgp.
            for (IElement e = shape.Parent; e != null; e = e.Parent)
                if (e.ElementEquals("grpSp", Ns))
                    grpSpList.Add(e);

            // spPr and blipFill are direct children of the shape in the PresentationML namespace.
            // The parser creates this object only when blipFill's blip carries r:embed.
            spPr     = shape.First("spPr", Ns);
            blipFill = shape.First("blipFill", Ns);

            ext = spPr.First("xfrm", "http://schemas.openxmlformats.org/drawingml/2006/main")?
                .First("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");

            blip      = blipFill.First("blip", "http://schemas.openxmlformats.org/drawingml/2006/main");
            srcRect   = blipFill.First("srcRect", "http://schemas.openxmlformats.org/drawingml/2006/main");
            fillRect  = blipFill.First("stretch", "http://schemas.openxmlformats.org/drawingml/2006/main")?
                .First("fillRect", "http://schemas.openxmlformats.org/drawingml/2006/main");
            tile      = blipFill.First("tile", "http://schemas.openxmlformats.org/drawingml/2006/main");

            // When the blip has no extLst, exts is null, the constructor stops here and ExtImage
            // stays null.
            List<IElement> exts = blip.First("extLst", "http://schemas.openxmlformats.org/drawingml/2006/main")?
                .GetChildren("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");
            if (exts is null)
                return;

            // Each ext with imgProps/imgLayer becomes an extra picture tied to this one. The list
            // is created lazily on the first hit.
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
                // Without xfrm or ext the size is unknown, as for an incomplete group below.
                if (ext is null)
                    return new OXMLSize(long.MaxValue, long.MaxValue);
                long cx = long.Parse(ext.GetAttribute("cx"));
                long cy = long.Parse(ext.GetAttribute("cy"));
                // Scales through each group in turn. For example, cy = 600,000 in a group with ext
                // cy = 300,000 and chExt cy = 600,000 becomes 600,000 × 300,000 / 600,000 =
                // 300,000. An axis with chExt 0 is not scaled, and the division truncates toward
                // zero.
                foreach (var grpSp in grpSpList)
                {
                    IElement xfrm      = grpSp.First("grpSpPr", Ns)?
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
            // Sizes and resolutions are ignored. If the crop is unchanged, nothing is written and
            // isXmlEdit is not set.
            if (OXMLRect.Equals(orgSrcRect, newSrcRect))
                return;
            SetRectAttribute(srcRect, newSrcRect);
            File.isXmlEdit = true;
        }
    }
}
