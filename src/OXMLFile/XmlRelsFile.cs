/*
 * Pairs an XML part with its .rels part and links the two. Parse reads the relationships into a
 * dictionary keyed by id. It then lets the subclass extract pictures and OLE objects from the XML,
 * and attaches each picture, image layer and object to the relationship its id names. Edits set
 * isXmlEdit or isRelsEdit, and SaveIfEdit writes back only the parts that were both parsed and
 * flagged. RelsOnlyFile is a variant that reads no XML and turns every relationship into a
 * RelsOnlyPicture.
 */
using System.Collections.Generic;
using System.IO;
using XMLEditor;

namespace OptiOpenXML.OXMLFile {
  internal abstract class RelsOnlyFile : XmlRelsFile {
    public RelsOnlyFile (OpenXMLFile oXmlFile, string xmlFileName, string relsFileName) : base (oXmlFile, xmlFileName, relsFileName) {
    }

    protected override DocumentEditor ParseXmlFile (string filename, List<OXMLPicture> pictures, List<OLEObject> objects) {
      // Depends on Parse filling Relationships before ParseXmlFile is called.
      foreach (var ship in this.Relationships.Values) {
        pictures.Add (new RelsOnlyPicture (this, ship.Id));
      }
      return null;
    }
  }

  internal abstract class XmlRelsFile {
    protected OpenXMLFile oXmlFile;
    protected string xmlFileName;
    protected string relsFileName;
    /// <summary>
    /// Stays null when a part was not read, and SaveIfEdit then skips that part.
    /// </summary>
    protected DocumentEditor xmlEditor = null;
    protected DocumentEditor relsEditor = null;
    public bool isXmlEdit;
    public bool isRelsEdit;
    private Dictionary<string, Relationship> relationships = new Dictionary<string, Relationship> ();
    private List<OXMLPicture> pictures = new List<OXMLPicture> ();
    private List<OLEObject> objects = new List<OLEObject> ();

    protected XmlRelsFile (OpenXMLFile oXmlFile, string xmlFileName, string relsFileName) {
      this.oXmlFile = oXmlFile;
      this.xmlFileName = xmlFileName;
      this.relsFileName = relsFileName;
    }
    /// <summary>
    /// The .rels must be read first, because references are matched to relationships by id. Ids
    /// with no matching relationship, and image layers that name none, are ignored.
    /// </summary>
    public void Parse () {
      this.relsEditor = ParseRelsFile (this.relsFileName, this.relationships);
      this.xmlEditor = ParseXmlFile (this.xmlFileName, pictures, objects);
      foreach (var pic in pictures) {
        if (pic.rId != null && relationships.TryGetValue (pic.rId, out Relationship ship)) {
          ship.pictures.Add (pic);
        }
        if (pic.ExtImage != null) {
          foreach (var extPic in pic.ExtImage) {
            if (extPic.rId != null && relationships.TryGetValue (extPic.rId, out ship)) {
              ship.pictures.Add (extPic);
            }
          }
        }
      }
      // The lookup has no null check, so each OLE object needs a non-null rId.
      foreach (var oleObject in objects) {
        if (relationships.TryGetValue (oleObject.rId, out Relationship ship)) {
          ship.objects.Add (oleObject);
        }
      }
    }

    protected virtual DocumentEditor ParseRelsFile (string filename, Dictionary<string, Relationship> results) {
      // A missing .rels part leaves the dictionary empty, so no picture or object gets attached.
      if (!File.Exists (filename)) {
        return null;
      }
      DocumentEditor editor = new DocumentEditor (filename);
      editor.Parse ();
      editor.ForEachElement (delegate (IElement elem) {
        if (elem.ElementEquals ("Relationship", "http://schemas.openxmlformats.org/package/2006/relationships")) {
          Relationship ship = new Relationship (this, elem);
          // Dictionary.Add throws if an Id appears twice.
          results.Add (ship.Id, ship);
        }
        });
      return editor;
    }
    protected abstract DocumentEditor ParseXmlFile (string filename, List<OXMLPicture> pictures, List<OLEObject> objects);
    /// <summary>
    /// The XML part's folder by default; RootRelsFile overrides it.
    /// </summary>
    public virtual string BaseDirectory { get { return Path.GetDirectoryName (this.xmlFileName); } }

    public IDictionary<string, Relationship> Relationships { get { return this.relationships; } }

    public void SaveIfEdit () {
      // Each editor is written only if its part was parsed and an edit flagged it.
      if (this.xmlEditor != null && this.isXmlEdit) this.xmlEditor.Update ();
      if (this.relsEditor != null && this.isRelsEdit) this.relsEditor.Update ();
    }
  }
}
