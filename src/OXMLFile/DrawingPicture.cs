/*
 * Represents a picture reached through a blip element whose display size and crop are not known.
 * Size reports long.MaxValue on both axes, which the base class turns into infinity. There is no
 * source rectangle, and trimming is always refused.
 */
namespace OptiOpenXML.OXMLFile {
  internal class DrawingPicture : OXMLPicture {
    private XMLEditor.IElement blip;

    public DrawingPicture (XmlRelsFile file, XMLEditor.IElement blip) : base (file) {
      this.blip = blip;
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
      get { return new OXMLSize (long.MaxValue, long.MaxValue); }
    }
    public override OXMLRect SrcRect {
      get { return null; }
    }

    public override bool CantTrim {
      get { return true; }
    }

    /// <summary>
    /// This type cannot write a crop back. When OXMLRect.Equals reports the old and new rectangles
    /// as different, it throws ArgumentException; otherwise nothing happens.
    /// </summary>
    public override void UpdateSrcSize (System.Drawing.Size orgImgSize, System.Drawing.Size newImgSize, OXMLRect orgSrcRect, OXMLRect newSrcRect, SizeD orgResolution, SizeD newResolution) {
      if (!OXMLRect.Equals (orgSrcRect, newSrcRect)) {
        throw new System.ArgumentException ();
      }
    }
  }
}
