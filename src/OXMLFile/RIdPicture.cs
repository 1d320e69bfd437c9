/*
 * Wraps an element whose r:id attribute names a relationship, and reports unknown size, no crop
 * and no link. Unlike most pictures here it permits trimming. It rejects any change of crop.
 */
namespace OptiOpenXML.OXMLFile {
  internal class RIdPicture : OXMLPicture {
    private XMLEditor.IElement elem;

    /// <summary>
    /// The file argument is dropped and null is passed on, so File stays null for this picture.
    /// </summary>
    public RIdPicture (XmlRelsFile file, XMLEditor.IElement elem) : base (null) {
      this.elem = elem;
    }

    public override bool IsRemoved {
      get { return this.elem.IsRemoveNested; }
    }
    public override string rId {
      get { return this.elem.GetAttribute ("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"); }
    }
    public override string LinkId => null;
    public override OXMLSize Size {
      get { return new OXMLSize (long.MaxValue, long.MaxValue); }
    }
    public override OXMLRect SrcRect {
      get { return null; }
    }

    public override bool CantTrim {
      get { return false; }
    }

    public override void UpdateSrcSize (System.Drawing.Size orgImgSize, System.Drawing.Size newImgSize, OXMLRect orgSrcRect, OXMLRect newSrcRect, SizeD orgResolution, SizeD newResolution) {
      if (!OXMLRect.Equals (orgSrcRect, newSrcRect)) {
        throw new System.ArgumentException ();
      }
    }
  }
}
