/*
 * Defines the common picture contract and the shared size arithmetic. OXMLPicture exposes removal
 * state, relationship ids, displayed size in EMU, the crop rectangle and whether the image may be
 * trimmed. CalcNoTrimSizeEmu gives the size the whole uncropped image would occupy, and
 * UpdateSrcSize writes back a new crop after the image changes. EmbedPicture adds a trim rule
 * based on links and image layers. It also adds helpers that read and write the l/t/r/b crop
 * attributes.
 */
using System;
using XMLEditor;

namespace OptiOpenXML.OXMLFile {
  internal abstract class OXMLPicture {
    public XmlRelsFile File { get; private set; }
    /// <summary>
    /// Pictures tied to this one, such as image layers. It is null when there are none, and
    /// CantTrim and XmlRelsFile.Parse both test for that.
    /// </summary>
    public System.Collections.Generic.List<OXMLPicture> ExtImage { get; protected set; }

    public OXMLPicture (XmlRelsFile file) {
      this.File = file;
    }

    public abstract bool IsRemoved { get ; }
    public abstract string rId { get; }
    public abstract string LinkId { get; }
    public abstract OXMLSize Size { get; }
    public abstract OXMLRect SrcRect { get; }
    public abstract bool CantTrim { get; }
    /// <summary>
    /// Undoes the crop by stretching the visible size back over the whole image. This base version
    /// ignores imgSize and imgResolution; overrides may use them.
    /// </summary>
    public virtual SizeD CalcNoTrimSizeEmu (System.Drawing.Size imgSize, SizeD imgResolution, OXMLRect sr) {
      double width, height;
      OXMLSize size = this.Size;
      if (sr == null) {
        width = ToSizeEmu (size.width);
        height = ToSizeEmu (size.height);
      } else {
        width = CalcSizeEmu (size.width, sr.left, sr.right);
        height = CalcSizeEmu (size.height, sr.top, sr.bottom);
      }
      return new SizeD (width, height);
    }
    public abstract void UpdateSrcSize (System.Drawing.Size orgImgSize, System.Drawing.Size newImgSize, OXMLRect orgSrcRect, OXMLRect newSrcRect, SizeD orgResolution, SizeD newResolution);

    protected double ToSizeEmu (long size) {
      // long.MaxValue marks an unknown size. It becomes positive infinity instead of a huge finite
      // number.
      if (size == long.MaxValue) {
        return double.PositiveInfinity;
      }
      return size;
    }

    protected double CalcSizeEmu (long size, long sidePer1, long sidePer2) {
      if (size == long.MaxValue) {
        return double.PositiveInfinity;
      }
      // Crop sides are given in perBase units. If the two sides take 10% and 15% of perBase, a
      // visible width of 750 gives 750 / 0.75 = 1000.
      return size * (double)OpenXMLFile.perBase / (OpenXMLFile.perBase - sidePer1 - sidePer2);
    }
  }

  internal abstract class EmbedPicture : OXMLPicture {
    public EmbedPicture (XmlRelsFile file) : base (file) { }

    /// <summary>
    /// Trimming is refused when a link id exists, or when any image layer is not yet removed.
    /// Removed layers do not count.
    /// </summary>
    public override bool CantTrim {
      get {
        if (this.LinkId != null) return true;
        if (this.ExtImage != null) {
          foreach (OXMLPicture ep in this.ExtImage) {
            if (!ep.IsRemoved) {
              return true;
            }
          }
        }
        return false;
      }
    }

    /// <summary>
    /// A missing or removed srcRect means no crop and yields null. Any side whose attribute is
    /// absent reads as 0.
    /// </summary>
    protected static OXMLRect GetRectAttributes (XMLEditor.IElement rectNode) {
      if (rectNode == null || rectNode.IsRemove) {
        return null;
      }

      return new OXMLRect {
        left = rectNode.GetAttributeLong ("l", 0),
        top = rectNode.GetAttributeLong ("t", 0),
        right = rectNode.GetAttributeLong ("r", 0),
        bottom = rectNode.GetAttributeLong ("b", 0),
      };
    }
    /// <summary>
    /// A null or all-zero rect removes the node instead of writing zeros. Zero sides are passed as
    /// null, which matches the default of 0 used when reading.
    /// </summary>
    public static void SetRectAttribute (XMLEditor.IElement rectNode, OXMLRect rect) {
      if (rect == null || (rect.left == 0 && rect.top == 0 && rect.right == 0 && rect.bottom == 0)) {
        if (rectNode != null) {
          rectNode.IsRemove = true;
        }
        return;
      }
      // A non-empty crop needs an existing node to write into, because none is created here.
      if (rectNode == null) {
        throw new ArgumentException ();
      }
      // Clears any removal mark left by an earlier empty crop.
      rectNode.IsRemove = false;
      rectNode.SetAttribute ("l", rect.left == 0 ? null : rect.left.ToString ());
      rectNode.SetAttribute ("t", rect.top == 0 ? null : rect.top.ToString ());
      rectNode.SetAttribute ("r", rect.right == 0 ? null : rect.right.ToString ());
      rectNode.SetAttribute ("b", rect.bottom == 0 ? null : rect.bottom.ToString ());
    }
  }
}
