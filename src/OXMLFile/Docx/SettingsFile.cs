/*
 * Opens a WordprocessingML settings part so the document can be marked "read-only recommended".
 * The constructor parses the file and finds the settings root and any existing writeProtection
 * element. SetReadOnlyRecommended creates that element if needed and sets recommended="1".
 * SaveIfEdit writes the document back only when that method has been called.
 */
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Docx
{
    internal class SettingsFile
    {
        private readonly DocumentEditor doc;
        private readonly IElement settings;
        private IElement writeProtection;
        /// <summary>
        /// Set only by SetReadOnlyRecommended, which is the condition that lets SaveIfEdit write
        /// anything.
        /// </summary>
        private bool isEdit;

        public SettingsFile(string filename)
        {
            doc = new DocumentEditor(filename);
            doc.Parse();
            settings        = doc.GetFirstElementByName("settings", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
            writeProtection = settings.First("writeProtection",
                "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
        }

        public void SetReadOnlyRecommended()
        {
            // The new element is stored in writeProtection, so a second call reuses it instead of
            // inserting a duplicate.
            if (writeProtection is null)
                writeProtection = settings.InsertAfter("writeProtection",
                    "http://schemas.openxmlformats.org/wordprocessingml/2006/main", null);
            writeProtection.SetAttribute("recommended",
                "http://schemas.openxmlformats.org/wordprocessingml/2006/main", "1");
            isEdit = true;
        }

        public void SaveIfEdit()
        {
            if (!isEdit) return;
            doc.Update(null);
        }
    }
}
