/*
 * Wraps one extracted media file. The constructor records its name, path, size and packed size,
 * Analyze fills imageInfo and embededInfo, and ReadyWork copies the originals into the public work
 * fields that later steps change. Analyze must run before ReadyWork, which reads imageInfo's
 * width, height and resolution. WorkFormat is recomputed from workPath on each read, so it follows
 * any replacement of the working file.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Media;
using XMLEditor;

namespace OptiOpenXML.OXMLFile
{
    internal class MediaFile 
    {
        public MediaFile(FileInfo tempFile, FormatType format, long packedSize, bool isThumbnail)
        {
            // FileInfo.Length needs the file to exist on disk at construction; fileSize is taken
            // once here and not updated afterwards.
            this.fileNameText = new FileNameText(tempFile.Name);
            this.filePath = tempFile.FullName;
            this.fileSize = tempFile.Length;
            this.format = format;
            this.packedSize = packedSize;
            this.isThumbnail = isThumbnail;
        }

        public void Analyze(bool makeThmb, string thumbDir)
        {
            DebugUtils.Measuring();
            // imageInfo is assigned first, so it is already set when AnalyzeEmbededInfo is handed
            // this object.
            imageInfo = OpenXMLOptimizer.GetImageInfo(format, filePath, makeThmb, thumbDir);
            embededInfo = OpenXMLOptimizer.AnalyzeEmbededInfo(this);
        }

        public void ReadyWork()
        {
            workPath = filePath;
            workFileSize = fileSize;
            workImgSize = new System.Drawing.Size(imageInfo.Width, imageInfo.Height);
            workResolution = new SizeD(imageInfo.Resolution);
            // Resetting to null clears any trim from an earlier run, so calling ReadyWork again
            // restarts the work data from the original file.
            workTrimRect = null;
        }

        #region fields

        private string filePath;
        FileNameText fileNameText;
        long fileSize;
        long packedSize;    // Workbook内でのサイズ

        FormatType format;
        ImageInfo imageInfo;
        EmbededInfo embededInfo;

        #endregion

        #region 編集前のメタ情報
        public string FilePath { get { return filePath; } }
        public string FileName {  get { return fileNameText.Text; }}

        public FileNameText FileNameText { get { return fileNameText; } }
        public long FileSize { get { return fileSize; } }
        public long PackedSize { get { return packedSize; } }

        public FormatType Format { get { return format; } }

        public ImageInfo ImageInfo { get { return imageInfo; } set { imageInfo = value; } }

        public EmbededInfo EmbededInfo { get { return embededInfo; } set { embededInfo = value; } }

        public bool isThumbnail;        // EMF thumbnail of workbook


        #endregion

        public List<Relationship> Relationships { get { return relationships; } }
        private List<Relationship> relationships = new List<Relationship>();

        public List<OXMLPicture> Embeds { get { return embeds; } }
        private List<OXMLPicture> embeds = new List<OXMLPicture>();

        #region 作業データ
        public string workPath;        

        public long workFileSize;
        public System.Drawing.Size workImgSize;
        public SizeD workResolution;
        public System.Drawing.Rectangle? workTrimRect;
        #endregion

        public FormatType WorkFormat { get { return FormatType.GetFormat(workPath); } }

        public bool IsRemoved { get; set; }
    }
}
