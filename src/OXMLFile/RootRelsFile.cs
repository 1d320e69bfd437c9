/*
 * Handles the package root .rels part, where only thumbnails are of interest. ParseRelsFile keeps
 * just the internal thumbnail relationships in a supported format and creates a ThumbnailPicture
 * for each. ParseXmlFile has no XML part to read, so it hands those pictures on to Parse. Other
 * root relationships never enter the dictionary and are therefore never touched.
 */
using System.Collections.Generic;
using System.IO;
using XMLEditor;

namespace OptiOpenXML.OXMLFile {
  internal class RootRelsFile : XmlRelsFile {
    private string baseDir;
    private List<OXMLPicture> pictures = new List<OXMLPicture> ();

    public RootRelsFile (OpenXMLFile oXmlFile, string relsFileName) : base (oXmlFile, null, relsFileName) {
      // Goes two folders up: "pkg/_rels/.rels" gives "pkg".
      this.baseDir = Path.GetDirectoryName (Path.GetDirectoryName (relsFileName));
    }

    protected override DocumentEditor ParseRelsFile (string filename, Dictionary<string, Relationship> results) {
      DocumentEditor editor = new DocumentEditor (filename);
      editor.Parse ();
      editor.ForEachElement (delegate (IElement elem) {
        if (elem.ElementEquals ("Relationship", "http://schemas.openxmlformats.org/package/2006/relationships")) {
          Relationship ship = new Relationship (this, elem);
          if (ship.TargetMode == "Internal" && ship.IsThumbnail && FormatType.GetFormat (ship.Target).support != FormatSupport.NoSupport) {
            pictures.Add (new ThumbnailPicture (this, ship.Id));
            results.Add (ship.Id, ship);
          }
        }
      });
      return editor;
    }

    protected override DocumentEditor ParseXmlFile (string filename, List<OXMLPicture> pictures, List<OLEObject> objects) {
      // Pictures were already made while reading the rels, because that runs first in Parse.
      pictures.AddRange (this.pictures);
      return null;
    }

    public override string BaseDirectory {
      get { return baseDir; }
    }
  }
}
