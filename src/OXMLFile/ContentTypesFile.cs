/*
 * Loads a package's content-types XML and indexes its Default entries by extension and its
 * Override entries by part name. Callers can then add extensions or mark parts removed. Either
 * change sets isEdit, and SaveIfEdit writes the document back only when that flag is set.
 */
using System;
using System.Collections.Generic;
using XMLEditor;

namespace OptiOpenXML.OXMLFile
{
    internal class ContentTypesFile
    {
        private DocumentEditor doc;
        IElement types;

        private bool isEdit;

        private Dictionary<string, string> extContentTypes = new Dictionary<string, string>();
        private Dictionary<string, IElement> partsNodes = new Dictionary<string, IElement>();

        public ContentTypesFile(string filename)
        {
            doc = new DocumentEditor(filename);
            doc.Parse();

            types = doc.GetFirstElementByName("Types", "http://schemas.openxmlformats.org/package/2006/content-types");

            var defaults = types.GetChildren("Default", "http://schemas.openxmlformats.org/package/2006/content-types");

            // Dictionary.Add throws ArgumentException on a repeated key, so a file with two
            // Default entries for the same Extension (compared case-sensitively) fails here; the
            // same holds for duplicate PartName values below.
            for (int i = 0; i < defaults.Count; ++i)
            {
                string ext = defaults[i].GetAttribute("Extension");
                string type = defaults[i].GetAttribute("ContentType");
                extContentTypes.Add(ext, type);
            }

            var overrides = types.GetChildren("Override", "http://schemas.openxmlformats.org/package/2006/content-types");
            for (int i = 0; i < overrides.Count; ++i)
            {
                string partName = overrides[i].GetAttribute("PartName");
                partsNodes.Add(partName, overrides[i]);
            }
        }


        public void RegisterExtension(string ext, string contentType)
        {
            // Strips one leading dot, so ".png" and "png" map to the same key.
            if (ext.StartsWith("."))
            {
                ext = ext.Substring(1);
            }

            // An existing extension keeps its original content type even if a different one is
            // passed; nothing is appended and isEdit is left as it was.
            if (extContentTypes.ContainsKey(ext))
            {
                return;
            }

            extContentTypes.Add(ext, contentType);

            var def = types.AppendChild("Default", "http://schemas.openxmlformats.org/package/2006/content-types");
            def.SetAttribute("Extension", ext);
            def.SetAttribute("ContentType", contentType);

            isEdit = true;
        }

        public void RemovePart(string partName)
        {
            IElement element;
            // The part name must match the Override's PartName exactly; an unknown name is ignored
            // without error.
            if (partsNodes.TryGetValue(partName, out element))
            {
                element.IsRemove = true;
                isEdit = true;
            }
        }


        public void SaveIfEdit()
        {
            if (!isEdit) return;
            doc.Update(null);
        }
    }
}
