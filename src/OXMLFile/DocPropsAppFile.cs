/*
 * Loads an extended-properties XML document, finds its DocSecurity element and can OR extra bits
 * into its integer value, saving only when a change was made.
 */
using System.Linq;
using System.Xml;
using XMLEditor;

namespace OptiOpenXML.OXMLFile
{
    internal class DocPropsAppFile
    {
        private DocumentEditor doc;
        IElement docSecurity;

        private bool isEdit;

        public DocPropsAppFile(string filename)
        {
            doc = new DocumentEditor(filename);
            doc.Parse();

            docSecurity = doc.GetFirstElementByName("DocSecurity", "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties");
        }


        public void SetDocSecurity(int securityLevel)
        {
            if (docSecurity == null) return;

            var node = docSecurity.First(XmlNodeType.Text);
            int level = int.Parse(node.Value);

            // If any requested bit is already set, nothing changes; for example, level 4 with
            // securityLevel 2 becomes 6, while level 2 with 2 stays 2.
            if ((level & securityLevel) != 0) return;
            level |= securityLevel;

            node.Value = level.ToString();
            isEdit = true;
        }



        public void SaveIfEdit()
        {
            if (!isEdit) return;
            doc.Update(null);
        }

    }
}
