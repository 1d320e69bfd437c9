/*
 * Records the full path of an extracted embedded file, together with mutable lists of its
 * Relationship and OLEObject references that callers fill, plus an IsRemoved flag that callers
 * set.
 */
using System.Collections.Generic;
using System.IO;
using XMLEditor;

namespace OptiOpenXML.OXMLFile
{
    internal class EmbeddingFile
    {
        private string filePath;

        public EmbeddingFile(FileInfo tempFile)
        {
            filePath = tempFile.FullName;
        }

        public List<Relationship> Relationships { get { return relationships; } }
        private List<Relationship> relationships = new List<Relationship>();

        public List<OLEObject> Embeds { get { return embeds; } }
        private List<OLEObject> embeds = new List<OLEObject>();

        public string FilePath { get { return filePath; } }

        public bool IsRemoved { get; set; }
    }
}
