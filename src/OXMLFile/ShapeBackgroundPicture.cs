/*
 * Handles a picture used as a shape's blip fill, located from the shape's spPr element. The
 * constructor records the enclosing group shapes from the spreadsheet, Word and presentation
 * schemas. It also finds the shape extent, the blip, the crop rectangle and the tile element, and
 * wraps each image layer in the blip's extension list as an ExtImgLayerPicture. Size scales the
 * shape extent through each group's ratio of outer extent to child extent to get the displayed
 * size. Tiled fills are sized from image pixels and resolution rather than from the shape. For
 * that reason CalcNoTrimSizeEmu and UpdateSrcSize handle them separately.
 */
using System;
using System.Collections.Generic;
using XMLEditor;

namespace OptiOpenXML.OXMLFile {
  internal class ShapeBackgroundPicture : EmbedPicture {
    private XMLEditor.IElement spPr;
    private XMLEditor.IElement blipFill;
    private XMLEditor.IElement blip;
    private XMLEditor.IElement ext;
    private XMLEditor.IElement srcRect;
    private XMLEditor.IElement fillRect;
    private XMLEditor.IElement tile;
    /// <summary>
    /// Enclosing groups, nearest first; each one can rescale the shape.
    /// </summary>
    List<XMLEditor.IElement> grpSpList = new List<XMLEditor.IElement> ();

    public ShapeBackgroundPicture (XmlRelsFile file, XMLEditor.IElement spPr) : base (file) {
      IElement parent;
      // Walks up to the root, so every level of nested groups is collected.
      for (parent = spPr.Parent; parent != null; parent = parent.Parent) {
        if (parent.ElementEquals ("grpSp", "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing")) {
          grpSpList.Add (parent);
        } else if (parent.ElementEquals ("wgp", "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup") || parent.ElementEquals ("grpSp", "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup")) {
          grpSpList.Add (parent);
        } else if (parent.ElementEquals ("grpSp", "http://schemas.openxmlformats.org/presentationml/2006/main")) {
          grpSpList.Add (parent);
        }
      }
      this.spPr = spPr;
      // ext is null when spPr has no xfrm; Size then reports unknown.
      this.ext = spPr.First ("xfrm", "http://schemas.openxmlformats.org/drawingml/2006/main")?.First ("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");
      this.blipFill = spPr.First ("blipFill", "http://schemas.openxmlformats.org/drawingml/2006/main");
      // spPr must contain a blipFill with a blip, because both are used without null checks.
      this.blip = this.blipFill.First ("blip", "http://schemas.openxmlformats.org/drawingml/2006/main");
      this.srcRect = this.blipFill.First ("srcRect", "http://schemas.openxmlformats.org/drawingml/2006/main");
      this.fillRect = this.blipFill.First ("stretch", "http://schemas.openxmlformats.org/drawingml/2006/main")?.First ("fillRect", "http://schemas.openxmlformats.org/drawingml/2006/main");
      this.tile = this.blipFill.First ("tile", "http://schemas.openxmlformats.org/drawingml/2006/main");
      List<IElement> extList = this.blip.First ("extLst", "http://schemas.openxmlformats.org/drawingml/2006/main")?.GetChildren ("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");
      if (extList != null) {
        for (int i = 0; i < extList.Count; i++) {
          IElement imgLayer = extList[i].First ("imgProps", "http://schemas.microsoft.com/office/drawing/2010/main")?.First ("imgLayer", "http://schemas.microsoft.com/office/drawing/2010/main");
          if (imgLayer != null) {
            // Created on first need, so ExtImage stays null when the blip has no image layer.
            if (ExtImage == null) ExtImage = new System.Collections.Generic.List<OXMLPicture> ();
            ExtImage.Add (new ExtImgLayerPicture (file, this, extList[i], imgLayer));
          }
        }
      }
    }

    public override bool IsRemoved {
      get { return this.blip.IsRemoveNested; }
    }
    public override string rId {
      get { return this.blip.GetAttribute ("embed", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"); }
    }
    public override string LinkId {
      get { return this.blip.GetAttribute ("link", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"); }
    }
    public override OXMLSize Size {
      get {
        if (ext == null) {
          return new OXMLSize (long.MaxValue, long.MaxValue);
        }
        // cx and cy must be present and numeric, or long.Parse throws.
        long x = long.Parse (ext.GetAttribute ("cx")), y = long.Parse (ext.GetAttribute ("cy"));
        // Each group maps child coordinates (chExt) onto its own extent (ext). A cx of 1000 inside
        // a group with chExt 2000 and ext 1000 is displayed as 500.
        foreach (IElement grpSp in grpSpList) {
          IElement grpSpPr = grpSp.First ("grpSpPr", grpSp.NamespaceURI);
          IElement xfrm = grpSpPr?.First ("xfrm", "http://schemas.openxmlformats.org/drawingml/2006/main");
          IElement ext = xfrm?.First ("ext", "http://schemas.openxmlformats.org/drawingml/2006/main");
          IElement chExt = xfrm?.First ("chExt", "http://schemas.openxmlformats.org/drawingml/2006/main");
          // A group missing either extent makes the whole size unknown rather than partly scaled.
          if (ext == null || chExt == null) {
            return new OXMLSize (long.MaxValue, long.MaxValue);
          }
          long extx = long.Parse (ext.GetAttribute ("cx")), exty = long.Parse (ext.GetAttribute ("cy"));
          long chExtx = long.Parse (chExt.GetAttribute ("cx")), chExty = long.Parse (chExt.GetAttribute ("cy"));
          // A zero child extent leaves that axis unscaled instead of dividing by zero. Multiplying
          // before dividing keeps the integer result from truncating early.
          if (chExtx != 0) x = x * extx / chExtx;
          if (chExty != 0) y = y * exty / chExty;
        }
        return new OXMLSize (x, y);
      }
    }
    public override OXMLRect SrcRect {
      get { return GetRectAttributes (this.srcRect); }
    }
    /// <summary>
    /// For a tile, the crop is undone on the pixel count, pixels are converted to EMU through dots
    /// per inch, and the result is scaled by sx/sy. For example, 960 px at 96 dpi is 10 inches, and
    /// sx at half of perBase makes it 5 inches in EMU.
    /// </summary>
    public override SizeD CalcNoTrimSizeEmu (System.Drawing.Size imgSize, SizeD imgResolution, OXMLRect sr) {
      if (tile != null) {
        double width, height;
        if (sr == null) {
          width = imgSize.Width;
          height = imgSize.Height;
        } else {
          width = CalcSizeEmu (imgSize.Width, sr.left, sr.right);
          height = CalcSizeEmu (imgSize.Height, sr.top, sr.bottom);
        }
        width = width / imgResolution.width * OpenXMLFile.emuPerInch;
        height = height / imgResolution.height * OpenXMLFile.emuPerInch;
        string sxStr = tile.GetAttribute ("sx"), syStr = tile.GetAttribute ("sy");
        // A missing sx or sy means a scale of 1.
        if (sxStr != null) {
          width = width * long.Parse(sxStr) / OpenXMLFile.perBase;
        }
        if (syStr != null) {
          height = height * long.Parse(syStr) / OpenXMLFile.perBase;
        }
        return new SizeD (width, height);
      }
      // Fills that are not tiled use the shape-based size from the base class.
      return base.CalcNoTrimSizeEmu (imgSize, imgResolution, sr);
    }
    public override void UpdateSrcSize (System.Drawing.Size orgImgSize, System.Drawing.Size newImgSize, OXMLRect orgSrcRect, OXMLRect newSrcRect, SizeD orgResolution, SizeD newResolution) {
      if (!OXMLRect.Equals (orgSrcRect, newSrcRect)) {
        // srcRect must exist when the new crop is non-empty, or SetRectAttribute throws.
        SetRectAttribute (this.srcRect, newSrcRect);
        File.isXmlEdit = true;
      }
      if (tile != null) {
        // Both sizes use the current sx/sy, so the factor cancels and only the old-to-new image
        // ratio remains.
        SizeD orgSizeEmu = CalcNoTrimSizeEmu (orgImgSize, orgResolution, orgSrcRect);
        SizeD newSizeEmu = CalcNoTrimSizeEmu (newImgSize, newResolution, newSrcRect);
        string sxStr = tile.GetAttribute ("sx"), syStr = tile.GetAttribute ("sy");
        long tileSxPer = OpenXMLFile.perBase, tileSyPer = OpenXMLFile.perBase;
        if (sxStr != null) tileSxPer = long.Parse (sxStr);
        if (syStr != null) tileSyPer = long.Parse (syStr);
        // If the new image works out twice as wide as the old one, sx is halved, so each tile
        // keeps its previous size on the page.
        tileSxPer = (long)Math.Round (tileSxPer / newSizeEmu.width * orgSizeEmu.width);
        tileSyPer = (long)Math.Round (tileSyPer / newSizeEmu.height * orgSizeEmu.height);
        // Both scales are written even when they were absent before.
        tile.SetAttribute ("sx", tileSxPer.ToString ());
        tile.SetAttribute ("sy", tileSyPer.ToString ());
        File.isXmlEdit = true;
      }
    }
  }
}
