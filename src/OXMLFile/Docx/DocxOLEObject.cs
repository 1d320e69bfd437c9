/*
 * Wraps one Office OLEObject element in a WordprocessingML part. rId and ProgId are read from the
 * element on each access rather than cached. Remove only marks the element and sets the owning
 * file's isXmlEdit flag. IsRemoved reads IsRemoveNested, not the IsRemove flag that Remove sets.
 */
using System.IO;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Docx
{
    internal class DocxOLEObject : OLEObject
    {
        private readonly IElement oleObject;

        public DocxOLEObject(XmlRelsFile file, IElement oleObject) : base(file)
        {
            this.oleObject = oleObject;
        }

        public override string rId => oleObject.GetAttribute("id",
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
        public override string ProgId => oleObject.GetAttribute("ProgID");
        public override bool IsRemoved => oleObject.IsRemoveNested;

        public override void Remove()
        {
            oleObject.IsRemove = true;
            File.isXmlEdit = true;
        }
    }
}
