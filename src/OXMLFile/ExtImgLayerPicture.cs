/*
 * Treats an image layer nested in a blip extension (ext/imgProps/imgLayer) as a picture of its
 * own, so that its embed or link id can be matched to a relationship. Its size and crop come from
 * the owning EmbedPicture. It refuses trimming and crop changes. Remove marks its ext element as
 * removed and flags the XML part for saving.
 */
using System.Linq;

namespace OptiOpenXML.OXMLFile {
  internal class ExtImgLayerPicture : EmbedPicture {
    /// <summary>
    /// The picture whose blip holds this layer; Size and SrcRect are read through it.
    /// </summary>
    public EmbedPicture parentPicture;
    private XMLEditor.IElement ext;
    private XMLEditor.IElement imgLayer;

    public ExtImgLayerPicture (XmlRelsFile file, EmbedPicture parentPicture, XMLEditor.IElement ext, XMLEditor.IElement imgLayer) : base (file) {
      this.parentPicture = parentPicture;
      this.ext = ext;
      this.imgLayer = imgLayer;
    }

    public override bool IsRemoved {
      get { return imgLayer.IsRemoveNested; }
    }
    public override string rId {
      get { return this.imgLayer.GetAttribute ("embed", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"); }
    }
    public override string LinkId {
      get { return this.imgLayer.GetAttribute ("link", "http://schemas.openxmlformats.org/officeDocument/2006/relationships"); }
    }
    public override OXMLSize Size {
      get { return new OXMLSize (parentPicture.Size); }
    }
    public override OXMLRect SrcRect {
      get { return this.parentPicture.SrcRect; }
    }

    public override bool CantTrim {
      get { return true; }
    }

    public override void UpdateSrcSize (System.Drawing.Size orgImgSize, System.Drawing.Size newImgSize, OXMLRect orgSrcRect, OXMLRect newSrcRect, SizeD orgResolution, SizeD newResolution) {
      if (!OXMLRect.Equals (orgSrcRect, newSrcRect)) {
        throw new System.ArgumentException ();
      }
    }

    /// <summary>
    /// Only the ext wrapper is marked, and imgLayer is inside it, so IsRemoved (which checks nested
    /// removal) becomes true.
    /// </summary>
    public void Remove () {
      ext.IsRemove = true;
      // When every sibling, this one included, is marked removed, the parent extension list is
      // marked too, so no empty list is left behind.
      if (!ext.Parent.Children.Any (item => !item.IsRemove)) {
        ext.Parent.IsRemove = true;
      }
      // Without this flag, SaveIfEdit would not write the change out.
      File.isXmlEdit = true;
    }
  }
}
