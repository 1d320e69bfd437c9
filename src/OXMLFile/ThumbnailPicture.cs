/*
 * Represents the package thumbnail named by a root relationship id. It is never removed and has no
 * link, no crop and unknown size. It permits trimming and rejects crop changes.
 */
using System;

namespace OptiOpenXML.OXMLFile {
  internal class ThumbnailPicture : OXMLPicture {
    private string rid;

    public ThumbnailPicture (XmlRelsFile file, String rid) : base (file) {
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
    /// <summary>
    /// Fits the image into a box of 2438400 EMU on its longer side, keeping the aspect ratio. A
    /// 400×300 px image gives 2438400 by 1828800, using integer division. A square image takes the
    /// else branch and gets 2438400 on both sides.
    /// </summary>
    public override SizeD CalcNoTrimSizeEmu (System.Drawing.Size imgSize, SizeD imgResolution, OXMLRect sr) {
      if (imgSize.Width > imgSize.Height) {
        return new SizeD (2438400, (long)2438400 * imgSize.Height / imgSize.Width);
      } else {
        return new SizeD ((long)2438400 * imgSize.Width / imgSize.Height, 2438400);
      }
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
