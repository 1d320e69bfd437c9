/*
 * Stands for a relationship known only from a .rels part, with no XML element behind it. It is
 * never removed, has no link, unknown size and no crop, and refuses trimming and crop changes. The
 * file argument is dropped, so File is null.
 */
using XMLEditor;

namespace OptiOpenXML.OXMLFile {
  internal class RelsOnlyPicture : OXMLPicture {
    private string rid;

    public RelsOnlyPicture (XmlRelsFile file, string rid) : base (null) {
      this.rid = rid;
    }

    public override bool IsRemoved {
      get { return false; }
    }

    public override string rId {
      get { return rid; }
    }

    public override string LinkId => null;

    public override OXMLSize Size {
      get { return new OXMLSize (long.MaxValue, long.MaxValue); }
    }

    public override OXMLRect SrcRect {
      get { return null; }
    }

    public override bool CantTrim => true;

    public override void UpdateSrcSize (System.Drawing.Size orgImgSize, System.Drawing.Size newImgSize, OXMLRect orgSrcRect, OXMLRect newSrcRect, SizeD orgResolution, SizeD newResolution) {
      if (!OXMLRect.Equals (orgSrcRect, newSrcRect)) {
        throw new System.ArgumentException ();
      }
    }
  }
}
