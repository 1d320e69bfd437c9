/*
 * Handles a presentation package whose parts sit under the "ppt" folder. LoadXmlRelsFiles
 * registers every part with its relationships file in a dictionary keyed by file path. It starts
 * with the root rels, then slide masters, layouts and slides, followed by themes, VML drawings,
 * charts and diagrams. OptimizeInner runs its steps in a fixed order, and SaveAs writes to a
 * temporary location before producing the output file.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace OptiOpenXML.OXMLFile.Pptx
{
    internal class PptXFile : OpenXMLFile
    {
        public PptXFile(string filename) : base(filename, "ppt")
        {
        }

        protected override void LoadXmlRelsFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            LoadRootRels(xmlRelsDic);
            LoadSlideMasterFiles(xmlRelsDic);
            LoadSlideLayoutFiles(xmlRelsDic);
            LoadSlideFiles(xmlRelsDic);
            LoadThemeFiles(xmlRelsDic);
            LoadVmlDrawingFiles(xmlRelsDic);
            LoadChartFiles(xmlRelsDic);
            LoadDiagramFiles(xmlRelsDic);
        }

        /// <summary>
        /// Masters, layouts and slides all use SlideFile, because they share the same picture and
        /// OLE markup. Each part's rels file is expected at folder/_rels/&lt;name&gt;.rels. For
        /// example, slides/slide1.xml pairs with slides/_rels/slide1.xml.rels.
        /// </summary>
        private void LoadSlideMasterFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            string folder = Path.Combine(docBasePath, "slideMasters");
            if (!Directory.Exists(folder)) return;
            // GetFiles is not recursive, so the _rels subfolder is not listed and only the part
            // files are registered. Dictionary.Add throws if the same path was already added by
            // another loader.
            string[] files = Directory.GetFiles(folder);
            foreach (string filename in files)
            {
                string relsFilename = Path.Combine(folder, "_rels", Path.GetFileName(filename) + ".rels");
                var oxmlFile = new SlideFile(this, filename, relsFilename);
                xmlRelsDic.Add(filename, oxmlFile);
            }
        }

        private void LoadSlideLayoutFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            string folder = Path.Combine(docBasePath, "slideLayouts");
            if (!Directory.Exists(folder)) return;
            string[] files = Directory.GetFiles(folder);
            foreach (string filename in files)
            {
                string relsFilename = Path.Combine(folder, "_rels", Path.GetFileName(filename) + ".rels");
                var oxmlFile = new SlideFile(this, filename, relsFilename);
                xmlRelsDic.Add(filename, oxmlFile);
            }
        }

        private void LoadSlideFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            string folder = Path.Combine(docBasePath, "slides");
            if (!Directory.Exists(folder)) return;
            string[] files = Directory.GetFiles(folder);
            foreach (string filename in files)
            {
                string relsFilename = Path.Combine(folder, "_rels", Path.GetFileName(filename) + ".rels");
                var oxmlFile = new SlideFile(this, filename, relsFilename);
                xmlRelsDic.Add(filename, oxmlFile);
            }
        }

        /// <summary>
        /// There is no preparation step for presentations before OptimizeInner.
        /// </summary>
        protected override void OptimizeSetup(OptiOptions options, ParallelOptions op, L2ProgressCallback callback) { }

        /// <summary>
        /// The steps run one after another, each on the state the previous one left.
        /// Unreferenced-file removal comes after edit-source removal and OLE-to-image conversion,
        /// and media files are processed last.
        /// </summary>
        protected override void OptimizeInner(OptiOptions options, ParallelOptions op, L2ProgressCallback callback)
        {
            OptimizeRemoveEditSrc(options, op, callback);
            OptimizeOLEToImage(options, op, callback);
            OptimizeRemoveNoReferredFile(options, op, callback);
            OptimizeMediaFiles(options, op, callback);
        }

        public override void SaveAs(string filename, OutputFileParam param, ProgressCallback callback, ParallelOptions op)
        {
            // The temporary save has to come first, because SaveTo builds the final file from that
            // state.
            SaveToTemp(op);
            SaveTo(filename, param, callback);
        }
    }
}
