/*
 * Wraps one Relationship element of a .rels part and collects the pictures and OLE objects that
 * point at it. Id, Type, Target and TargetMode are read straight from the element, and the type is
 * classified as thumbnail, image or OLE object. UpdateTarget renames the target and Remove marks
 * the element as removed; both flag the rels part for saving. IsReferred decides from the
 * collected references whether the target is still in use.
 */
using log4net;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using XMLEditor;

namespace OptiOpenXML.OXMLFile {
  internal class Relationship {
    public XmlRelsFile File { get; private set; }
    public IElement relationship;
    /// <summary>
    /// XmlRelsFile.Parse fills this with every picture whose rId equals this Id; objects is filled
    /// the same way.
    /// </summary>
    public List<OXMLPicture> pictures = new List<OXMLPicture> ();
    public List<OLEObject> objects = new List<OLEObject> ();

    public Relationship (XmlRelsFile file, IElement relationship) {
      this.File = file;
      this.relationship = relationship;
    }

    public string Id { get { return relationship.GetAttribute ("Id"); } }
    public string Type { get { return relationship.GetAttribute ("Type"); } }
    public string Target {
      get { return relationship.GetAttribute ("Target"); }
      private set { relationship.SetAttribute ("Target", value); }
    }
    public string TargetMode {
      get {
        string str = relationship.GetAttribute ("TargetMode");
        if (str == null) {
          // An absent TargetMode means Internal, the Open Packaging default.
          return "Internal";
        }
        return str;
      }
    }
    public bool IsThumbnail {
      get { return this.Type == "http://schemas.openxmlformats.org/package/2006/relationships/metadata/thumbnail"; }
    }
    public bool IsImage {
      get {
        switch (Type) {
          case "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image":
          case "http://schemas.microsoft.com/office/2007/relationships/hdphoto":
            return true;
          default:
            return false;
        }
      }
    }
    public bool IsOLEObject {
      get {
        switch (Type) {
          case "http://schemas.openxmlformats.org/officeDocument/2006/relationships/package":
          case "http://schemas.openxmlformats.org/officeDocument/2006/relationships/oleObject":
            return true;
          default:
            return false;
        }
      }
    }
    public void UpdateTarget (string filename) {
      // Keeps the target's folder and replaces only the file name. Target "media/image1.emf" with
      // "C:\tmp\image1.png" becomes "media/image1.png". Backslashes from Path.Combine are turned
      // into the forward slashes that part names use.
      this.Target = Path.Combine (Path.GetDirectoryName (this.Target), Path.GetFileName (filename)).Replace ('\\', '/');
      File.isRelsEdit = true;
    }
    private static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

    public bool IsReferred {
      get {
        // A relationship with no collected reference counts as referred and is kept; the case is
        // only logged.
        if (this.pictures.Count == 0 && this.objects.Count == 0) {
          log.Info ("参照無し：" + Target);
          return true;
        } else {
          foreach (OXMLPicture oxmlPicture in this.pictures) {
            if (!oxmlPicture.IsRemoved) {
              return true;
            }
          }
          foreach (OLEObject oleObject in this.objects) {
            if (!oleObject.IsRemoved) {
              return true;
            }
          }
          // Reached only when every collected picture and object is marked removed.
          return false;
        }
      }
    }

    public void Remove () {
      relationship.IsRemove = true;
      File.isRelsEdit = true;
    }
  }
}
