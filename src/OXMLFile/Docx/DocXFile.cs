/*
 * Loads a Word package: it reads settings.xml into a field, then registers document.xml,
 * numbering.xml and header and footer parts in a dictionary keyed by part path. Each part is
 * paired with its rels path under _rels, and the remaining part kinds are loaded by shared
 * loaders. Optimization runs four passes in a fixed order. SaveAs can mark the file read-only
 * recommended, flushes settings, then writes a temp copy followed by the target. The settings
 * field is assigned only in LoadXmlRelsFiles, so that method must run before SaveAs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;

namespace OptiOpenXML.OXMLFile.Docx
{
    class DocXFile : OpenXMLFile
    {
        SettingsFile settings;

        public DocXFile(string filename) : base(filename, "word") { }

        #region bind xmls

        protected override void LoadXmlRelsFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            // settings
            string settingsFilename = Path.Combine(oXmlRoot, "word/settings.xml");
            // Settings are created before any part is registered, and SaveAs depends on this
            // field.
            settings = new SettingsFile(settingsFilename);

            // _rels/.rels
            LoadRootRels(xmlRelsDic);

            // document.xml
            LoadDocumentFile(xmlRelsDic);

            // numbering.xml
            LoadNumberingFile(xmlRelsDic);

            // header, footer
            LoadHeaderFooterFiles(xmlRelsDic);

            // theme*.xml
            LoadThemeFiles(xmlRelsDic);

            // vmlDrawing*.vml
            LoadVmlDrawingFiles(xmlRelsDic);

            // chart*.xml
            LoadChartFiles(xmlRelsDic);

            // diagram
            LoadDiagramFiles(xmlRelsDic);
        }

        // document.xml
        void LoadDocumentFile(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            string filename = Path.Combine(docBasePath, "document.xml");
            // If document.xml is missing, the method adds no entry and raises no error.
            if (!File.Exists(filename)) { return; }

            string part = Path.GetFileName(filename);
            // For example, document.xml maps to docBasePath/_rels/document.xml.rels.
            string relsFilename = Path.Combine(docBasePath, "_rels", part + ".rels");
            var file = new DocumentFile(this, filename, relsFilename);
            // Dictionary.Add throws on a duplicate key, so each part path must be registered only
            // once across all loaders.
            xmlRelsDic.Add(filename, file);
        }

        // numbering.xml
        void LoadNumberingFile(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            string filename = Path.Combine(docBasePath, "numbering.xml");
            if (!File.Exists(filename)) { return; }

            string part = Path.GetFileName(filename);
            string relsFilename = Path.Combine(docBasePath, "_rels", part + ".rels");
            // numbering.xml is wrapped in the same DocumentFile type as document.xml.
            var file = new DocumentFile(this, filename, relsFilename);
            xmlRelsDic.Add(filename, file);
        }

        // header, footer
        void LoadHeaderFooterFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            if (!Directory.Exists(docBasePath)) { return; }
            // Only the top level of docBasePath is scanned, not its subfolders.
            foreach (string filename in Directory.GetFiles(docBasePath))
            {
                string part = Path.GetFileName(filename);
                // Matching is case-sensitive: header1.xml and footer2.xml match, but Header1.xml
                // does not.
                if ((part.StartsWith("header") && part.EndsWith(".xml")) ||
                    (part.StartsWith("footer") && part.EndsWith(".xml")))
                {
                    string relsFilename = Path.Combine(docBasePath, "_rels", part + ".rels");
                    var file = new DocHeaderFile(this, filename, relsFilename);
                    xmlRelsDic.Add(filename, file);
                }
            }
        }
        #endregion

        #region optimize

        /// <summary>
        /// Word files need no setup step, so this override does nothing.
        /// </summary>
        protected override void OptimizeSetup(OptiOptions options, ParallelOptions op,
                                               L2ProgressCallback callback) { }


        protected override void OptimizeInner(OptiOptions options, ParallelOptions op,
                                              L2ProgressCallback callback)
        {
            // The four passes run in this order on every call, and each receives the same options,
            // op and callback.
            OptimizeRemoveEditSrc(options, op, callback);
            OptimizeOLEToImage(options, op, callback);
            OptimizeRemoveNoReferredFile(options, op, callback);
            OptimizeMediaFiles(options, op, callback);
        }

        #endregion

        #region save as

        public override void SaveAs(string filename, OutputFileParam param, 
                                    ProgressCallback callback, ParallelOptions op)
        {
            // readOnly
            if (param.readOnlyRecommended)
            {
                // Both the security value and the settings flag change only when
                // readOnlyRecommended is true; otherwise neither is touched.
                SetDocSecurity(2);          // 読み取り専用を推奨
                SetReadOnlyRecommended();
            }

            // Settings are flushed before SaveToTemp and SaveTo, so the read-only edit above is
            // written out before the package is saved.
            settings.SaveIfEdit();

            // op is used only for the temp save and callback only for the final write.
            SaveToTemp(op);
            SaveTo(filename, param, callback);
        }

        void SetReadOnlyRecommended()
        {
            settings.SetReadOnlyRecommended();
        }

        #endregion
    }
}
