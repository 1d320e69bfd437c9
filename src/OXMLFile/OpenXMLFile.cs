/*
 * Manages one Office Open XML package from opening to rewriting it: the file is held open for
 * reading, extracted into a fresh temporary directory, loaded into memory, optimized and zipped
 * back. Open picks a subclass by file extension, and the subclass decides which XML parts carry
 * relationships (LoadXmlRelsFiles) and supplies the optimization and save steps. LoadToMemory
 * links each parsed relationship to the media or embedding file it targets, and the optimize steps
 * edit those shared lists before SaveToTemp and SaveTo write the results out. Calls must run in
 * order: Initialize, then Open, ExtractToTemp, LoadToMemory and Optimize; the state field makes
 * extract and load run at most once. Optimize writes to a temporary output, can move the original
 * aside as a backup, then moves the output into place; Dispose releases the lock and deletes the
 * temporary directory.
 */
using log4net;
using OptiOpenXML.OXMLFile.Chart;
using OptiOpenXML.OXMLFile.Diagram;
using OptiOpenXML.OXMLFile.Docx;
using OptiOpenXML.OXMLFile.Pptx;
using OptiOpenXML.OXMLFile.Theme;
using OptiOpenXML.OXMLFile.Vml;
using OptiOpenXML.OXMLFile.Xlsx;
using SevenZip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace OptiOpenXML.OXMLFile
{
    /// <summary>
    /// Base for the package types in openXmlMap. It owns the lock stream, the temporary extraction
    /// tree and the media, embedding and relationship lists that the subclass steps work on.
    /// </summary>
    abstract class OpenXMLFile : IDisposable
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Conversion factors into English Metric Units, which are based on 914400 per inch:
        /// dividing by 2.54 gives 360000 per cm, by 72 gives 12700 per point, and by 96 gives 9525
        /// per pixel at 96 DPI.
        /// </summary>
        internal const long emuPerCm = 360000L;
        internal const long emuPerInch = 914400L;
        internal const long emuPerPt = 12700L;
        internal const long emuPerPc = 152400L;
        internal const long emuPerPixel = 9525L;
        internal const long perBase = 100000L;
        private static readonly string CONTENT_TYPE_FILE = "[Content_Types].xml";
        private static readonly string DOC_PROPS_APP_FILE = "docProps/app.xml";
        /// <summary>
        /// Shared by every instance and set once through Initialize. It must be set before
        /// ExtractToTemp, because Path.Combine throws ArgumentNullException on a null part.
        /// </summary>
        static private string tempBase;
        /// <summary>
        /// Progress gate: ExtractToTemp and LoadToMemory compare against it with &gt;=,
        /// ReLoadToMemory needs it to be exactly Load, and any failure sets it to Error.
        /// </summary>
        protected OXFState state;
        protected string orgFilePath;
        /// <summary>
        /// Path whose stream is held open. It starts equal to orgFilePath, Backup moves it to the
        /// backup location, and ReLoadToMemory re-extracts from it.
        /// </summary>
        protected string lockFilePath;
        protected string docBaseDir;
        
        /// <summary>
        /// Opened with FileShare.Read, so while it is open other processes can read the file but
        /// cannot write or delete it.
        /// </summary>
        private Stream fileStream;
        /// <summary>
        /// Length at open time, reported as the original size in OptimizeResult.
        /// </summary>
        public readonly long fileSize;
        private string tempDir;
        /// <summary>
        /// Root of the extracted package (tempDir/OpenXML); every relative part path is computed by
        /// stripping this prefix.
        /// </summary>
        protected string oXmlRoot;
        /// <summary>
        /// Sibling of oXmlRoot (tempDir/Thumb) that MediaFile.Analyze is given during loading.
        /// </summary>
        protected string thumbDir;
        /// <summary>
        /// oXmlRoot combined with the subclass's docBaseDir; the media, embeddings, theme,
        /// drawings, charts and diagrams folders are looked up under it.
        /// </summary>
        protected string docBasePath;
        protected ContentTypesFile contentTypes;
        protected DocPropsAppFile docPropsApp;
        protected List<MediaFile> mediaFiles;
        protected List<EmbeddingFile> embeddingFiles;
        protected List<XmlRelsFile> xmlRelsFiles;
        /// <summary>
        /// Compressed size of each archive entry, keyed in the same "/dir/name" form that
        /// GetOXMLRelativePath produces, so LoadMediaFiles can look up a file by its extracted
        /// path.
        /// </summary>
        protected SortedList<string, long> packedSizeList;

        /// <summary>
        /// Maps a lower-cased extension to the package subclass for spreadsheets, presentations or
        /// word-processing documents. Macro-enabled, template and add-in variants share the
        /// subclass of their family.
        /// </summary>
        static readonly Dictionary<string, Func<string, OpenXMLFile>> openXmlMap = new Dictionary<string, Func<string, OpenXMLFile>>
        {
            { ".xlsx", filename => new XlsxFile(filename) },
            { ".xlsm", filename => new XlsxFile(filename) },
            { ".xltx", filename => new XlsxFile(filename) },
            { ".xltm", filename => new XlsxFile(filename) },
            { ".xlam", filename => new XlsxFile(filename) },
            { ".pptx", filename => new PptXFile(filename) },
            { ".pptm", filename => new PptXFile(filename) },
            { ".potx", filename => new PptXFile(filename) },
            { ".potm", filename => new PptXFile(filename) },
            { ".ppam", filename => new PptXFile(filename) },
            { ".ppsx", filename => new PptXFile(filename) },
            { ".ppsm", filename => new PptXFile(filename) },
            { ".docx", filename => new DocXFile(filename) },
            { ".docm", filename => new DocXFile(filename) },
            { ".dotx", filename => new DocXFile(filename) },
            { ".dotm", filename => new DocXFile(filename) }
        };

        /// <summary>
        /// Fills xmlRelsDic with every part that has relationships. Keys must be unique, because
        /// the shared loaders below use Add and a repeated key throws.
        /// </summary>
        protected abstract void LoadXmlRelsFiles(Dictionary<string, XmlRelsFile> xmlRelsDic);

        protected abstract void OptimizeSetup(OptiOptions options, ParallelOptions op, L2ProgressCallback callback);

        protected abstract void OptimizeInner(OptiOptions options, ParallelOptions op, L2ProgressCallback callback);

        public abstract void SaveAs(string filename, OutputFileParam param, ProgressCallback callback, ParallelOptions op);

        /// <summary>
        /// Matching ignores case, because the extension is lower-cased before lookup.
        /// </summary>
        public static bool IsOpenXMLFile(string filePath)
        {
            string ext = Path.GetExtension(filePath).ToLower();
            return openXmlMap.ContainsKey(ext);
        }

        /// <summary>
        /// An extension missing from openXmlMap makes the indexer throw KeyNotFoundException, so
        /// callers check IsOpenXMLFile first.
        /// </summary>
        public static OpenXMLFile Open(string filename)
        {
            string ext = Path.GetExtension(filename).ToLower();
            return openXmlMap[ext](filename);
        }

        /// <summary>
        /// Takes the read lock at once; fileSize is captured here and the temporary tree is only
        /// created later by ExtractToTemp.
        /// </summary>
        protected OpenXMLFile(string filePath, string docBaseDir)
        {
            try
            {
                state = OXFState.Lock;
                // The OptiFileNotFoundException thrown here is caught by the handler below, so
                // callers receive it wrapped in OptiNoSupportOfficeFileExcption.
                if (!File.Exists(filePath))
                {
                    state = OXFState.Error;
                    throw new OptiFileNotFoundException();
                }
                this.orgFilePath = filePath;
                this.lockFilePath = filePath;
                this.docBaseDir = docBaseDir;
                // Held open until Dispose or Backup; this handle is the lock on the document.
                fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                fileSize = fileStream.Length;
            }
            catch (Exception e)
            {
                // Releases a partly opened stream so a failed constructor leaves no handle behind.
                if (fileStream != null)
                {
                    fileStream.Close();
                    fileStream = null;
                }
                state = OXFState.Error;
                throw new OptiNoSupportOfficeFileExcption(e);
            }
        }

        /// <summary>
        /// Finalizer path: it only deletes the temporary directory, because the stream is another
        /// managed object that may already be finalized.
        /// </summary>
        ~OpenXMLFile()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            // Suppresses the finalizer first, so the cleanup below runs once even if it throws.
            System.GC.SuppressFinalize(this);
            Dispose(true);
        }

        private bool disposed = false;

        /// <summary>
        /// The disposed flag makes repeated calls no-ops, whether they come from Dispose or the
        /// finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (disposing)
            {
                // Dispose managed resources.
                if (fileStream != null)
                {
                    try
                    {
                        fileStream.Close();
                    }
                    catch (Exception)
                    {
                    }
                    fileStream = null;
                }
            }

            // Delete the temporary directory.
            try
            {
                // tempDir is null until ExtractToTemp runs. A delete failure, such as a file still
                // in use, is only logged, so Dispose never throws for it.
                if (tempDir != null)
                {
                    Directory.Delete(tempDir, true);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }
         }

        /// <summary>
        /// Sets the parent folder for every later extraction; it has to be called before any
        /// instance runs ExtractToTemp.
        /// </summary>
        public static void Initialize(string tempBase)
        {
            OpenXMLFile.tempBase = tempBase;
        }

        public string OrgFilePath
        {
            get {
                return orgFilePath;
            }
        }
        
        public string FileName
        {
            get
            {
                return Path.GetFileName(orgFilePath);
            }
        }

        /// <summary>
        /// Extracts the archive behind lockFilePath, records each entry's packed size, and rejects
        /// entries that would land outside oXmlRoot. Any failure sets the Error state and is
        /// rethrown wrapped in OptiNoSupportOfficeFileExcption.
        /// </summary>
        public void ExtractToTemp(ProgressCallback callback)
        {
            if (state >= OXFState.Extract)
            {
                return;
            }
            DebugUtils.Measuring();
            state = OXFState.Extract;
            try
            {
                using (SevenZipExtractor archiveFile = new SevenZipExtractor(lockFilePath))
                {
                    // Picks random names until one does not exist yet, so concurrent instances
                    // sharing tempBase never get the same directory.
                    do
                    {
                        tempDir = Path.Combine(tempBase, Path.GetRandomFileName() + ".tmp");
                    } while (Directory.Exists(tempDir));
                    oXmlRoot = Path.Combine(tempDir, "OpenXML");
                    docBasePath = Path.Combine(oXmlRoot, docBaseDir);
                    thumbDir = Path.Combine(tempDir, "Thumb");
                    Directory.CreateDirectory(oXmlRoot);
                    Directory.CreateDirectory(thumbDir);
                    packedSizeList = new SortedList<string, long>();
                    // Runs before each entry is written, so a bad name is rejected before anything
                    // is placed on disk for it.
                    archiveFile.FileExtractionStarted += delegate(object sender, FileInfoEventArgs arg)
                    {
                        // A rooted entry name would make Path.Combine discard oXmlRoot and write
                        // to an absolute location.
                        if (Path.IsPathRooted(arg.FileInfo.FileName))
                        {
                            throw new OptiException(Path.GetFileName(orgFilePath) + "に絶対パスのファイルが含まれています。" + arg.FileInfo.FileName);
                        }
                        // Catches names with ".." segments that resolve above the extraction root.
                        if (!IsUnderOXmlRoot(Path.Combine(oXmlRoot, arg.FileInfo.FileName)))
                        {
                            throw new OptiException(Path.GetFileName(orgFilePath) + "に展開先の外を指すファイルが含まれています。" + arg.FileInfo.FileName);
                        }
                        callback.NotifyProgress(null, 100, arg.PercentDone);
                        // A packed size of 0 is replaced by the entry's uncompressed size, so
                        // every recorded value comes from the entry's own metadata.
                        ulong packedSize = arg.FileInfo.PackedSize;
                        if (packedSize == 0)
                        {
                            packedSize = arg.FileInfo.Size;
                        }
                        // For example, entry "ppt\media\image1.png" is stored under
                        // "/ppt/media/image1.png". A duplicate entry name makes Add throw, which
                        // fails the extraction.
                        string fullPath = "/" + arg.FileInfo.FileName.Replace('\\', '/');
                        packedSizeList.Add(fullPath, (long)packedSize);
                    };
                    archiveFile.ExtractArchive(oXmlRoot);
                    callback.CompleteProgress(null);
                }
            }
            catch (Exception e)
            {
                this.state = OXFState.Error;
                throw new OptiNoSupportOfficeFileExcption(e);
            }
            // A package without [Content_Types].xml at its root is rejected. This exception is
            // thrown after the try block and is not wrapped.
            if (!File.Exists(Path.Combine(oXmlRoot, CONTENT_TYPE_FILE)))
            {
                this.state = OXFState.Error;
                throw new FileNotFoundException(CONTENT_TYPE_FILE);
            }
        }

        /// <summary>
        /// The trailing separator stops sibling folders from matching: with root
        /// "C:\t\x.tmp\OpenXML\", the path "C:\t\x.tmp\OpenXML2\a" fails, while
        /// "C:\t\x.tmp\OpenXML\a" passes. The comparison ignores case, as Windows paths do.
        /// </summary>
        private bool IsUnderOXmlRoot(string path)
        {
            string root = Path.GetFullPath(oXmlRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires ExtractToTemp first. It reads content types and app properties, collects media
        /// and embeddings, parses the relationship parts in parallel, links them, and then analyzes
        /// every media file. Progress runs through 10, 20 and 30, then on to 100 as the media files
        /// finish.
        /// </summary>
        public void LoadToMemory(int maxThreads, ProgressCallback callback)
        {
            if (state >= OXFState.Load)
                return;

            DebugUtils.Measuring();
            state = OXFState.Load;
            callback.NotifyProgress(null, 100, 0);
            try
            {
                ParallelOptions op = new ParallelOptions();
                // maxThreads bounds both the parallel parse and the parallel media analysis.
                op.MaxDegreeOfParallelism = maxThreads;
                string contentTypesPath = Path.Combine(oXmlRoot, CONTENT_TYPE_FILE);
                this.contentTypes = new ContentTypesFile(contentTypesPath);
                string docPropsAppFilePath = Path.Combine(oXmlRoot, DOC_PROPS_APP_FILE);
                this.docPropsApp = new DocPropsAppFile(docPropsAppFilePath);
                var mediaDic = new Dictionary<string, MediaFile>();
                var embeddingDic = new Dictionary<string, EmbeddingFile>();
                LoadMediaFiles(mediaDic);
                LoadEmbeddingFiles(embeddingDic);
                // Media are sorted by FileNameText so the list order does not depend on directory
                // enumeration; embeddings keep dictionary order.
                mediaFiles = mediaDic.Values.OrderBy(m => m.FileNameText).ToList();
                embeddingFiles = embeddingDic.Values.ToList();
                callback.NotifyProgress(null, 100, 10);
                DebugUtils.Measuring();
                Dictionary<string, XmlRelsFile> xmlRelsDic = new Dictionary<string, XmlRelsFile>();
                LoadXmlRelsFiles(xmlRelsDic);
                // Every part is parsed before ResolvRelationship runs, because linking reads each
                // part's Relationships collection.
                ParallelUtils.ForEachEx(xmlRelsDic.Values, op, xmlRels => {
                    xmlRels.Parse();
                });
                callback.NotifyProgress(null, 100, 20);
                DebugUtils.Measuring();
                ResolvRelationship(mediaDic, embeddingDic, xmlRelsDic);
                xmlRelsFiles = new List<XmlRelsFile>(xmlRelsDic.Values);
                callback.NotifyProgress(null, 100, 30);
                DebugUtils.Measuring();
                int processedCount = 0;
                // Analysis writes into thumbDir and runs on up to maxThreads media at once.
                ParallelUtils.ForEachEx(mediaFiles, op, delegate(MediaFile mediaFile)
                {
                    mediaFile.Analyze(true, thumbDir);
                    lock (callback)
                    {
                        // The lock keeps the shared counter and the callback consistent.
                        // Multiplying before dividing keeps the integer result accurate: with 3
                        // files, the first done gives 30 + 70*1/3 = 30 + 23 = 53, and the last
                        // gives 100.
                        callback.NotifyProgress(
                            null, 100, 30 + 70 * ++processedCount / mediaFiles.Count);
                    }
                });
                callback.CompleteProgress(null);
            }
            catch (Exception)
            {
                // Any failure leaves the object in Error, which stops further ExtractToTemp and
                // LoadToMemory calls from doing work.
                state = OXFState.Error;
                throw;
            }
        }

        /// <summary>
        /// Runs only after a successful LoadToMemory. It discards edits in the temporary tree by
        /// extracting the locked file again, then rebuilds relationships for the existing MediaFile
        /// and EmbeddingFile objects without analyzing media again.
        /// </summary>
        public void ReLoadToMemory(ParallelOptions op, ProgressCallback callback)
        {
            if (state != OXFState.Load) {
                return;
            }
            DebugUtils.Measuring();
            state = OXFState.Load;
            callback.NotifyProgress(null, 30, 0);
            try
            {
                using (SevenZipExtractor archiveFile = new SevenZipExtractor(lockFilePath))
                {
                    // The old tree is deleted first so that files removed by a previous
                    // optimization run do not survive next to the fresh copy.
                    Directory.Delete(oXmlRoot, true);
                    Directory.CreateDirectory(oXmlRoot);
                    archiveFile.ExtractArchive(oXmlRoot);
                }
                string contentTypesPath = Path.Combine(oXmlRoot, CONTENT_TYPE_FILE);
                this.contentTypes = new ContentTypesFile(contentTypesPath);
                string docPropsAppFilePath = Path.Combine(oXmlRoot, DOC_PROPS_APP_FILE);
                this.docPropsApp = new DocPropsAppFile(docPropsAppFilePath);
                var mediaDic = new Dictionary<string, MediaFile>();
                var embeddingDic = new Dictionary<string, EmbeddingFile>();
                // The existing objects are reused, keeping their analysis results. Their
                // relationship and embed lists are cleared so ResolvRelationship does not add a
                // second copy of each link.
                foreach (var mediaFile in mediaFiles)
                {
                    mediaFile.Relationships.Clear();
                    mediaFile.Embeds.Clear();
                    // Keys are rebuilt from FilePath in the same relative form used during the
                    // first load, so the new relationship targets match them.
                    mediaDic.Add(GetOXMLRelativePath(mediaFile.FilePath), mediaFile);
                }
                foreach (var embeddingFile in embeddingFiles)
                {
                    embeddingFile.Relationships.Clear();
                    embeddingFile.Embeds.Clear();
                    embeddingDic.Add(GetOXMLRelativePath(embeddingFile.FilePath), embeddingFile);
                }
                callback.NotifyProgress(null, 30, 10);
                DebugUtils.Measuring();
                Dictionary<string, XmlRelsFile> xmlRelsDic = new Dictionary<string, XmlRelsFile>();
                LoadXmlRelsFiles(xmlRelsDic);
                ParallelUtils.ForEachEx(xmlRelsDic.Values, op, xmlRels => {
                    xmlRels.Parse();
                });
                callback.NotifyProgress(null, 30, 20);
                DebugUtils.Measuring();
                ResolvRelationship(mediaDic, embeddingDic, xmlRelsDic);
                xmlRelsFiles = new List<XmlRelsFile>(xmlRelsDic.Values);
                callback.CompleteProgress(null);
            }
            catch (Exception)
            {
                state = OXFState.Error;
                throw;
            }
        }

        /// <summary>
        /// Collects docProps/thumbnail.* and everything in the media folder, keyed by relative
        /// path. Formats that FormatType reports as NoSupport are skipped and never linked or
        /// optimized.
        /// </summary>
        protected void LoadMediaFiles(Dictionary<string, MediaFile> mediaDic)
        {
            string docProps = Path.Combine(oXmlRoot, "docProps");
            if (Directory.Exists(docProps))
            {
                foreach (var filePath in Directory.GetFiles(docProps, "thumbnail.*"))
                {
                    FormatType format = FormatType.GetFormat(filePath);
                    if (format.support != FormatSupport.NoSupport)
                    {
                        FileInfo fileInfo = new FileInfo(filePath);
                        string relFilePath = GetOXMLRelativePath(fileInfo.FullName);
                        // The final argument is true for the docProps thumbnail and false for
                        // files in the media folder below.
                        MediaFile mediaFile = new MediaFile(fileInfo, format,
                            packedSizeList[relFilePath], true);
                        lock (mediaDic)
                        {
                            mediaDic.Add(relFilePath, mediaFile);
                        }
                    }
                }
            }
            string media = Path.Combine(docBasePath, "media");
            if (Directory.Exists(media))
            {
                foreach (var filePath in Directory.GetFiles(media))
                {
                    FormatType format = FormatType.GetFormat(filePath);
                    if (format.support != FormatSupport.NoSupport) {
                        FileInfo fileInfo = new FileInfo(filePath);
                        string relFilePath = GetOXMLRelativePath(fileInfo.FullName);
                        MediaFile mediaFile = new MediaFile(fileInfo, format,
                            packedSizeList[relFilePath], false);
                        lock (mediaDic)
                        {
                            mediaDic.Add(relFilePath, mediaFile);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every file in the embeddings folder is registered, whatever its format; only OLE
        /// relationships are later linked to them.
        /// </summary>
        protected void LoadEmbeddingFiles(Dictionary<string, EmbeddingFile> embeddingDic)
        {
            string embeddings = Path.Combine(docBasePath, "embeddings");
            if (!Directory.Exists(embeddings))
            {
                return;
            }
            foreach(var filePath in Directory.GetFiles(embeddings))
            {
                FileInfo fileInfo = new FileInfo(filePath);
                EmbeddingFile embeddingFile = new EmbeddingFile(fileInfo);
                embeddingDic.Add(GetOXMLRelativePath(fileInfo.FullName), embeddingFile);
            }
        }

        /// <summary>
        /// Only the package-level _rels/.rels is loaded, under the empty key, so it cannot collide
        /// with the full-path keys the other loaders use.
        /// </summary>
        protected void LoadRootRels(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            string relsFilePath = Path.Combine(oXmlRoot, "_rels\\.rels");
            if (File.Exists(relsFilePath))
            {
                RootRelsFile xmlRels = new RootRelsFile(this, relsFilePath);
                xmlRelsDic.Add("", xmlRels);
            }
        }
        
        /// <summary>
        /// Only files named theme*.xml are taken. Each is paired with theme/_rels/&lt;name&gt;.rels
        /// and keyed by its full path.
        /// </summary>
        protected void LoadThemeFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            string theme = Path.Combine(docBasePath, "theme");
            if (!Directory.Exists(theme))
            {
                return;
            }
            foreach (var filePath in Directory.GetFiles(theme))
            {
                string fileName = Path.GetFileName(filePath);
                if (fileName.StartsWith("theme") && fileName.EndsWith(".xml"))
                {
                    string relsFilePath = Path.Combine(theme, "_rels", fileName + ".rels");
                    ThemeFile themeFile = new ThemeFile(this, filePath, relsFilePath);
                    xmlRelsDic.Add(filePath, themeFile);
                }
            }
        }

        /// <summary>
        /// Only vmlDrawing*.vml files in the drawings folder are taken; any other file there is
        /// left to the subclass.
        /// </summary>
        protected void LoadVmlDrawingFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            string drawings = Path.Combine(docBasePath, "drawings");
            if (!Directory.Exists(drawings))
            {
                return;
            }
            foreach (var filePath in Directory.GetFiles(drawings))
            {
                string fileName = Path.GetFileName(filePath);
                if (fileName.StartsWith("vmlDrawing") && fileName.EndsWith(".vml"))
                {
                    string relsFilePath = Path.Combine(drawings, "_rels", fileName + ".rels");
                    VmlFile vmlFile = new VmlFile(this, filePath, relsFilePath);
                    xmlRelsDic.Add(filePath, vmlFile);
                }
            }
        }

        /// <summary>
        /// Only chart*.xml files are taken, each paired with charts/_rels/&lt;name&gt;.rels.
        /// </summary>
        protected void LoadChartFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            string charts = Path.Combine(docBasePath, "charts");
            if (!Directory.Exists(charts))
            {
                return;
            }
            foreach (var filePath in Directory.GetFiles(charts))
            {
                string fileName = Path.GetFileName(filePath);
                if (fileName.StartsWith("chart") && fileName.EndsWith(".xml"))
                {
                    string relsFilePath = Path.Combine(charts, "_rels", fileName + ".rels");
                    ChartFile chartFile = new ChartFile(this, filePath, relsFilePath);
                    xmlRelsDic.Add(filePath, chartFile);
                }
            }
        }

        /// <summary>
        /// drawing*.xml and data*.xml become different types; any other file in diagrams is
        /// ignored.
        /// </summary>
        protected void LoadDiagramFiles(Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            string diagrams = Path.Combine(docBasePath, "diagrams");
            if (!Directory.Exists(diagrams))
            {
                return;
            }
            foreach (var filePath in Directory.GetFiles(diagrams))
            {
                string fileName = Path.GetFileName(filePath);
                if (fileName.StartsWith("drawing") && fileName.EndsWith(".xml"))
                {
                    string relsFilePath = Path.Combine(diagrams, "_rels", fileName + ".rels");
                    DiagramDrawingFile diagramFile = new DiagramDrawingFile(this, filePath, relsFilePath);
                    xmlRelsDic.Add(filePath, diagramFile);
                }
                else if (fileName.StartsWith("data") && fileName.EndsWith(".xml"))
                {
                    string relsFilePath = Path.Combine(diagrams, "_rels", fileName + ".rels");
                    DiagramDataFile diagramFile = new DiagramDataFile(this, filePath, relsFilePath);
                    xmlRelsDic.Add(filePath, diagramFile);
                }
            }
        }

        /// <summary>
        /// Links each internal relationship to the media or embedding file it targets, so later
        /// steps can find every reference to a file from that file. External targets and targets
        /// missing from both dictionaries are skipped.
        /// </summary>
        protected void ResolvRelationship(Dictionary<string, MediaFile> mediaDic,
            Dictionary<string, EmbeddingFile> embeddingDic, Dictionary<string, XmlRelsFile> xmlRelsDic)
        {
            foreach (var xmlRels in xmlRelsDic.Values)
            {
                foreach (var relationship in xmlRels.Relationships.Values)
                {
                    if (relationship.TargetMode == "Internal")
                    {
                        // Resolves the target against the part's folder, then strips the root:
                        // base "...\OpenXML\ppt\slides" with target "../media/image1.png" becomes
                        // "/ppt/media/image1.png", the same key LoadMediaFiles used.
                        string relativePath = GetOXMLRelativePath(
                            xmlRels.BaseDirectory, relationship.Target);
                        if (relationship.IsImage || relationship.IsThumbnail)
                        {
                            MediaFile media;
                            if (mediaDic.TryGetValue(relativePath, out media))
                            {
                                media.Relationships.Add(relationship);
                                foreach(var picture in relationship.pictures)
                                {
                                    media.Embeds.Add(picture);
                                }
                            }
                        }
                        else
                        {
                            EmbeddingFile embed;
                            // A non-image relationship is only linked when it is marked as an OLE
                            // object, even if its target sits among the embeddings.
                            if (relationship.IsOLEObject &&
                                embeddingDic.TryGetValue(relativePath, out embed))
                            {
                                embed.Relationships.Add(relationship);
                                foreach(var obj in relationship.objects)
                                {
                                    embed.Embeds.Add(obj);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects a path that starts with oXmlRoot. It strips that prefix and uses forward
        /// slashes, so "...\OpenXML\ppt\media\a.png" becomes "/ppt/media/a.png".
        /// </summary>
        public string GetOXMLRelativePath(string fullPath)
        {
            return fullPath.Substring(oXmlRoot.Length).Replace('\\', '/');
        }

        private string GetOXMLRelativePath(string baseDir, string relativePath)
        {
            // GetFullPath collapses ".." segments, so the result is the part's real location
            // inside the tree.
            return GetOXMLRelativePath(Path.GetFullPath(Path.Combine(baseDir, relativePath)));
        }

        /// <summary>
        /// Runs one full optimization and writes the output. It returns false with a null result
        /// after cancellation, after any reported error, or when the user declines a retry; the
        /// temporary output file is deleted on every path.
        /// </summary>
        public bool Optimize(bool reExec, OptiOptions options, L2ProgressCallback callback,
            ParallelOptions op, out OptimizeResult result)
        {
            // Sub-progress weights: Load 1000 (only when reloading), EditSrc 100, OLE 100, Image
            // 100 for each media file, and Write 2500. With 4 media and no reload, the total is
            // 100+100+400+2500 = 3100 if both optional steps are on.
            callback.L2.Reset();
            if (reExec)
            {
                callback.L2.RegisterSubProgress("Load", 1000);
            }
            if (options.ImageCommon.removeEditSrc)
            {
                callback.L2.RegisterSubProgress("EditSrc", 100);
            }
            if (options.Ole.olePictureToImage || options.ole.oleOtherToImage)
            {
                callback.L2.RegisterSubProgress("OLE", 100);
            }
            callback.L2.RegisterSubProgress("Image", MediaFiles.Count * 100);
            callback.L2.RegisterSubProgress("Write", 2500);


            // OptimizeSetup runs outside the try block, so its exceptions reach the caller instead
            // of becoming an error notice and a false return.
            OptimizeSetup(options, op, callback);
            
            string fileName  = FileName;
            // An empty or null result means no backup is taken.
            string backupPath = OpenXMLOptimizer.ProcessFileName(
                OrgFilePath, options.InputFile.isMove, options.InputFile.prefix,
                options.InputFile.suffix, options.InputFile.moveFolder);
            // An empty result makes the output overwrite the original path.
            string outputPath = OpenXMLOptimizer.ProcessFileName(
                OrgFilePath, true, options.OutputFile.prefix,
                options.OutputFile.suffix, options.OutputFile.outFolder);

            string tempPath = null;
            try
            {
                // On a repeat run the tree is restored from the locked file first, so each run
                // starts from unedited content.
                if (reExec)
                {
                    var pro = new ProgressCallback();
                    callback.L2.AttachSubProgress("Load", pro);
                    pro.NotifyProgress("読み込み中...", 1, 0);
                    ReLoadToMemory(op, pro);
                }
                OptimizeInner(options, op, callback);
                op.CancellationToken.ThrowIfCancellationRequested();
                var outFile = new ProgressCallback();
                callback.L2.AttachSubProgress("Write", outFile);
                outFile.NotifyProgress("ファイルを更新中...", 1, 0);

                string outputFilePath;
                if (!string.IsNullOrEmpty(outputPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                    outputFilePath = outputPath;
                }
                else
                {
                    outputFilePath = OrgFilePath;
                }
                // The package is first written next to its target, so a failed save never damages
                // the existing file.
                tempPath = outputFilePath + ".opti-tmp";
                SaveAs(tempPath, options.OutputFile, outFile, op);
                
                if (!string.IsNullOrEmpty(backupPath))
                {
                    // Once a backup exists, lockFilePath already points at it, so later runs do
                    // not move the file again.
                    if(!IsBackup)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                        // Retries until the move succeeds; if the user declines, the method stops
                        // before touching the output.
                        for (;;)
                        {
                            try
                            {
                                Backup(backupPath);
                                break;
                            }
                            catch(IOException e)
                            {
                                if(!callback.ConfirmRetry(fileName + " ファイルの退避でエラーが発生しました。\n\n" + e.Message))
                                {
                                    callback.NotifyError(fileName + " ファイルの退避でエラーが発生しました。");
                                    result = null;
                                    return false;
                                }
                            }
                        }
                    }
                }
                // Each IOException asks the user whether to retry; a refusal reports the error and
                // returns false.
                for (;;)
                {
                    try
                    {
                        // File.Move on .NET Framework throws when the destination exists, so any
                        // existing output is deleted first. When that is the locked file itself,
                        // this object's own handle would block the delete; the lock is taken again
                        // on the new file.
                        if (outputFilePath == lockFilePath)
                        {
                            fileStream.Close();
                        }
                        if(File.Exists(outputFilePath))
                        {
                            File.Delete(outputFilePath);
                        }
                        File.Move(tempPath, outputFilePath);
                        if (outputFilePath == lockFilePath)
                        {
                            fileStream = new FileStream(lockFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        }
                        break;
                    }
                    catch (IOException e)
                    {
                        if (!callback.ConfirmRetry(fileName + " ファイルの出力でエラーが発生しました。\n\n" + e.Message))
                        {
                            callback.NotifyError(fileName + " ファイルの出力でエラーが発生しました。");
                            result = null;
                            return false;
                        }
                    }
                }
                // The saved size is read from the moved file, and the original size from the value
                // captured at open.
                result = new OptimizeResult(outputFilePath, fileSize,
                    new FileInfo(outputFilePath).Length);
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is silent: no log entry and no error message.
                result = null;
                return false;
            }
            catch (OptiFileNotFoundException e)
            {
                log.Error(e);
                callback.NotifyError(fileName + " ファイルが存在しません。");
                result = null;
                return false;
            }
            catch (OptiNoSupportOfficeFileExcption e)
            {
                log.Error(e);
                callback.NotifyError(fileName + " は対応していないファイル形式です。");
                result = null;
                return false;
            }
            catch (AggregateException e)
            {
                log.Error(e);
                // An out-of-memory failure inside any parallel task gets its own message.
                if (e.InnerExceptions.Where((Exception inner) => inner is OutOfMemoryException).Any())
                {
                    callback.NotifyError("メモリ不足の為、" + fileName + " の読み込みに失敗しました。");
                }
                else
                {
                    callback.NotifyError(fileName + " の読み込みに失敗しました。");
                }
                result = null;
                return false;
            }
            catch (Exception e)
            {
                log.Error(e);
                callback.NotifyError(fileName + " の最適化中にエラーが発生しました。");
                result = null;
                return false;
            }
            finally
            {
                // Removes the temporary output after any failure; after a successful move the file
                // no longer exists at that path.
                if (tempPath != null)
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
            }
        }

        /// <summary>
        /// For every relationship of every media file, removes its ExtImgLayerPicture entries.
        /// Progress advances once per media file.
        /// </summary>
        protected void OptimizeRemoveEditSrc(OptiOptions options, ParallelOptions op,
            L2ProgressCallback callback)
        {
            op.CancellationToken.ThrowIfCancellationRequested();

            if (options.ImageCommon.removeEditSrc)
            {
                callback.L2.NotifyProgress("EditSrc", "編集用の元画像を最適化中...", MediaFiles.Count, 0);
                int count = 0;
                foreach (var mediaFile in MediaFiles)
                {
                    // 編集用の元画像を最適化する
                    foreach (var rel in mediaFile.Relationships)
                    {
                        foreach (var pict in rel.pictures)
                        {
                            if (pict is ExtImgLayerPicture)
                            {
                                ((ExtImgLayerPicture)pict).Remove();
                            }
                        }
                    }
                    callback.L2.NotifyProgress("EditSrc", "編集用の元画像を最適化中...", MediaFiles.Count, ++count);
                }
                callback.L2.CompleteProgress("EditSrc", null);
            }
        }

        /// <summary>
        /// Sorts each OLE object by ProgId into two groups, and each group is governed by its own
        /// option.
        /// </summary>
        protected void OptimizeOLEToImage(OptiOptions options, ParallelOptions op,
            L2ProgressCallback callback)
        {
            op.CancellationToken.ThrowIfCancellationRequested();

            if (options.Ole.olePictureToImage || options.ole.oleOtherToImage)
            {
                callback.L2.NotifyProgress("OLE", "OLEオブジェクトを最適化中...", EmbeddingFiles.Count, 0);
                int count = 0;
                foreach (var embeddingFile in EmbeddingFiles)
                {
                    foreach (var rel in embeddingFile.Relationships)
                    {
                        foreach (var obj in rel.objects)
                        {
                            // These two ProgIds form the picture group; every other ProgId falls
                            // into the other group.
                            if (obj.ProgId == "PBrush" || obj.ProgId == "Paint.Picture")
                            {
                                if (options.Ole.olePictureToImage)
                                {
                                    obj.Remove();
                                }
                            }
                            else
                            {
                                if (options.ole.oleOtherToImage)
                                {
                                    obj.Remove();
                                }
                            }
                        }
                    }
                    callback.L2.NotifyProgress("OLE", "OLEオブジェクトを最適化中...", EmbeddingFiles.Count, ++count);
                }
                callback.L2.CompleteProgress("OLE", null);
            }
        }

        /// <summary>
        /// Removes relationships nobody refers to, and deletes a media or embedding file from the
        /// tree once all of its relationships are gone.
        /// </summary>
        protected void OptimizeRemoveNoReferredFile(OptiOptions options, ParallelOptions op,
            L2ProgressCallback callback)
        {
            CancellationToken ct = op.CancellationToken;
            ct.ThrowIfCancellationRequested();

            // 未参照のファイルの削除は ThumbnailとMediaの整合性が取れていないと、
            // 間違って消してしまうので危険。
            foreach (var mediaFile in MediaFiles)
            {
                bool remove = true;    // 削除出来るか 
                foreach (var rel in mediaFile.Relationships)
                {
                    if (rel.IsReferred)
                    {
                        remove = false;
                    }
                    else
                    {
                        // 未参照の参照を削除
                        rel.Remove();
                    }
                }
                // A file with no relationships at all is kept: remove stays true but the count
                // check fails, so files that no parsed part links to are never deleted here.
                if (remove && mediaFile.Relationships.Count > 0)
                {
                    // Also drops the file's entry from the content types, and IsRemoved makes
                    // OptimizeMediaFiles skip it.
                    RemoveInternalFile(mediaFile.FilePath);
                    mediaFile.IsRemoved = true;
                }
            }
            foreach (var embeddingFile in EmbeddingFiles)
            {
                bool remove = true;    // 削除出来るか
                foreach (var rel in embeddingFile.Relationships)
                {
                    if (rel.IsReferred)
                    {
                        remove = false;
                    }
                    else
                    {
                        // 未参照の参照を削除
                        rel.Remove();
                    }
                }
                if (remove && embeddingFile.Relationships.Count > 0)
                {
                    RemoveInternalFile(embeddingFile.FilePath);
                    embeddingFile.IsRemoved = true;
                }
            }
        }

        /// <summary>
        /// Optimizes the media in parallel. It returns false if any file failed, after logging the
        /// error and reporting it through the callback.
        /// </summary>
        protected bool OptimizeMediaFiles(OptiOptions options, ParallelOptions op,
            L2ProgressCallback callback)
        {
            op.CancellationToken.ThrowIfCancellationRequested();

            int processedCount = 0;
            var imageProg = new ProgressCallback();
            callback.L2.AttachSubProgress("Image", imageProg);
            imageProg.NotifyProgress(
                string.Format("({1}/{0}) 画像を最適化中...", mediaFiles.Count, processedCount),
                mediaFiles.Count, processedCount + 1);
            var res = ParallelUtils.ForEachEx(mediaFiles, op, delegate(MediaFile mediaFile, ParallelLoopState loopState)
            {
                try
                {
                    if (!mediaFile.IsRemoved)
                    {
                        // The docProps thumbnail is only optimized when convThumbEnable is set;
                        // every other media file always is.
                        if (mediaFile.isThumbnail)
                        {
                            if (options.ImageCommon.convThumbEnable)
                            {
                                OpenXMLOptimizer.OptimizeMediaFile(options, mediaFile);
                            }
                        }
                        else
                        {
                            OpenXMLOptimizer.OptimizeMediaFile(options, mediaFile);
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error(e);
                    callback.NotifyError(e.Message);
                    // Break stops scheduling further files, so the loop result's IsCompleted turns
                    // false and the method returns false.
                    loopState.Break();
                    return;
                }
                // The lock serializes the shared counter and the progress callback across the
                // parallel tasks.
                lock (callback)
                {
                    imageProg.NotifyProgress(
                        string.Format("({1}/{0}) 画像を最適化中...", mediaFiles.Count, ++processedCount),
                        mediaFiles.Count, processedCount);
                }
            });
            if (!res.IsCompleted)
            {
                // 途中で処理を中断した場合(エラーが発生した)
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Passes the level through to the app properties; it takes effect when SaveTo writes
        /// edited files.
        /// </summary>
        protected void SetDocSecurity(int securityLevel)
        {
            this.docPropsApp.SetDocSecurity(securityLevel);
        }

        /// <summary>
        /// Writes pending edits to content types and app properties, then zips every file under
        /// oXmlRoot into filename. Relationship parts are written separately, by SaveToTemp.
        /// </summary>
        public void SaveTo(string filename, OutputFileParam param, ProgressCallback callback)
        {
            DebugUtils.Measuring();
            // XML書き込みが必要なファイルに書き込みを行う
            contentTypes.SaveIfEdit();
            docPropsApp.SaveIfEdit();
            // Zip format is required because the output must stay a valid Open XML package.
            SevenZipCompressor compressor = new SevenZipCompressor();
            compressor.ArchiveFormat = OutArchiveFormat.Zip;
            compressor.CompressionMethod = CompressionMethod.Default;
            compressor.CompressionMode = CompressionMode.Create;
            compressor.CompressionLevel = ToCompressionLevel(param.compressionLevel);
            compressor.FileCompressionStarted += delegate (object sender, FileNameEventArgs arg)
            {
                callback.NotifyProgress(null, 110, arg.PercentDone);
            };
            compressor.CompressionFinished += delegate(object sender, EventArgs arg)
            {
                callback.CompleteProgress(null);
            };
            // Recursion includes every subfolder, and the archive paths are relative to oXmlRoot,
            // which restores the package layout.
            compressor.CompressDirectory(oXmlRoot, filename, "", "*", true);
        }

        /// <summary>
        /// Folds a 0–9 style level onto the library's six levels: 0 gives None, 1–2 Fast, 3–4 Low,
        /// 5–6 Normal and 7–8 High. Anything else, including negative values or 9, gives Ultra.
        /// </summary>
        private CompressionLevel ToCompressionLevel(int compressionLevel)
        {
            switch (compressionLevel)
            {
                case 0:
                    return SevenZip.CompressionLevel.None;
                case 1:
                case 2:
                    return SevenZip.CompressionLevel.Fast;
                case 3:
                case 4:
                    return SevenZip.CompressionLevel.Low;
                case 5:
                case 6:
                    return SevenZip.CompressionLevel.Normal;
                case 7:
                case 8:
                    return SevenZip.CompressionLevel.High;
                default:
                    return SevenZip.CompressionLevel.Ultra;
            }
        }

        public List<MediaFile> MediaFiles {
            get {
                return mediaFiles;
            }
        }

        public List<EmbeddingFile> EmbeddingFiles {
            get {
                return embeddingFiles;
            }
        }

        /// <summary>
        /// Deleting the file alone would leave its content-type entry, so the part is also removed
        /// from content types by its relative path.
        /// </summary>
        public void RemoveInternalFile(string fullPath)
        {
            File.Delete(fullPath);
            log.Debug("Remove:" + fullPath);
            contentTypes.RemovePart(GetOXMLRelativePath(fullPath));
        }

        /// <summary>
        /// Points the relationships at optimized files and saves edited relationship parts in
        /// parallel; it is meant to run before SaveTo zips the tree.
        /// </summary>
        public void SaveToTemp(ParallelOptions op)
        {
            // Relationshipの参照先を更新する
            foreach (var mediaFile in mediaFiles)
            {
                // A workPath that differs from FilePath means optimization wrote a new file,
                // possibly with a new extension. Each relationship is retargeted and the extension
                // is registered before the XML is saved, so the saved parts contain the new
                // target.
                if (mediaFile.workPath != null && 
                    mediaFile.FilePath != mediaFile.workPath)
                {
                    foreach(var rel in mediaFile.Relationships)
                    {
                        rel.UpdateTarget(mediaFile.workPath);
                    }
                    contentTypes.RegisterExtension(Path.GetExtension(mediaFile.workPath), mediaFile.WorkFormat.contentType);
                }
            }
            // 編集したXMLファイルだけ保存しておく
            ParallelUtils.ForEachEx(xmlRelsFiles, op, xmlRels =>
            {
                xmlRels.SaveIfEdit();
            });
        }

        /// <summary>
        /// True once Backup has moved the locked file away from the original path.
        /// </summary>
        public bool IsBackup
        {
            get
            {
                return lockFilePath != orgFilePath;
            }
        }

        /// <summary>
        /// Moves the locked file to path and keeps holding the lock on it there. Afterwards
        /// ReLoadToMemory reads the unmodified content from the backup.
        /// </summary>
        public void Backup(string path)
        {
            // The open handle does not share delete access, so the move would fail while it stays
            // open.
            fileStream.Close();
            // Any existing file at the backup path is replaced.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(lockFilePath, path);
            lockFilePath = path;
            // The lock is taken again on the backup, so the file stays protected while the object
            // lives.
            fileStream = new FileStream(lockFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}
