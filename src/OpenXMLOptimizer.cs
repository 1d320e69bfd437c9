/*
 * Shrinks the images stored inside an Office Open XML package by running external command-line
 * tools that sit in a tools folder next to the entry assembly: ImageMagick convert and identify,
 * jpegtran, optipng, advpng and the JPEG XR decoder and encoder. OptimizeMediaFile picks a
 * strategy from the image format and options. Each strategy writes candidate files next to
 * mediaFile.FilePath and passes each one to ReplaceIfSmall, which adopts it into the MediaFile
 * work state (workPath, workFileSize, workImgSize, workResolution, workTrimRect) only when it is
 * smaller or forced. UpdateOpenXmlSrc then pushes the final pixel size and crop into every picture
 * that references the media. The GetImageInfo helpers supply the ImageInfo and thumbnails the
 * strategies rely on, and tool failures surface as OptiProcessException.
 */
using log4net;
using OptiOpenXML.OXMLFile;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using OptiOpenXML.Tools;

namespace OptiOpenXML
{
    /// <summary>
    /// Stateless static helper; every method works on the MediaFile and option objects passed in,
    /// so per-image state lives in MediaFile and nothing is cached here between images.
    /// </summary>
    class OpenXMLOptimizer
    {
        /// <summary>
        /// Used only by OptimizePng, to record an advpng failure without throwing.
        /// </summary>
        private static readonly log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Tool paths are resolved once, when the type initializes, from the directory of the entry
        /// assembly, so the tools folder must sit beside the executable that started the process.
        /// </summary>
        private static readonly string jpegtran = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "tools\\jpegtran.exe");
        private static readonly string optipng = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "tools\\optipng.exe");
        private static readonly string advpng = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "tools\\advpng.exe");
        private static readonly string identify = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "tools\\identify.exe");
        private static readonly string convert = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "tools\\convert.exe");
        private static readonly string JXRDecApp = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "tools\\JXRDecApp.exe");
        private static readonly string JXREncApp = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "tools\\JXREncApp.exe");

        /// <summary>
        /// For ImageMagick PNG output the quality value picks compression rather than loss: the
        /// tens digit is the zlib level and the ones digit the filter, so 92 means level 9 with
        /// filter 2. Passes that run optipng afterwards use 10 instead, a fast first encode that
        /// optipng redoes.
        /// </summary>
        internal const int PNG_QUALITY = 92;


        /// <summary>
        /// Routes one media file to a format-specific strategy; each strategy ends by calling
        /// UpdateOpenXmlSrc, or in the EMF case hands over to one that does.
        /// </summary>
        internal static void OptimizeMediaFile(OptiOptions options, MediaFile mediaFile)
        {
            // Runs before any strategy; the strategies read and overwrite the work fields of
            // mediaFile. OptimizeMediaEmf calls ReadyWork again when it throws away its converted
            // PNG.
            mediaFile.ReadyWork();
            if (mediaFile.Format == FormatType.JPEG)
            {
                OptimizeMediaJpeg(options, mediaFile);
            }
            else if (mediaFile.Format == FormatType.JPEGXR)
            {
                OptimizeMediaJpegXr(options, mediaFile);
            }
            else if (mediaFile.Format == FormatType.PNG)
            {
                OptimizeMediaPng(options, mediaFile);
            }
            else if (mediaFile.Format == FormatType.TIFF)
            {
                // A multi-page TIFF is kept as a TIFF unless only the first frame is wanted,
                // because the JPEG and PNG paths read only frame 0.
                if (mediaFile.ImageInfo.Pages > 1 && !options.ImageCommon.firstFrameOnly)
                {
                    OptimizeMediaOther(options, mediaFile);
                }
                else if (options.ImageCommon.toJpegEnable && mediaFile.ImageInfo.CompressionType == "JPEG")
                {
                    OptimizeMediaJpeg(options, mediaFile);
                }
                else if (options.ImageCommon.toPngEnable && mediaFile.ImageInfo.CompressionType != "JPEG")
                {
                    OptimizeMediaPng(options, mediaFile);
                }
                else
                {
                    OptimizeMediaOther(options, mediaFile);
                }
            }
            else if (mediaFile.Format == FormatType.EMF || mediaFile.Format == FormatType.WMF)
            {
                OptimizeMediaEmf(options, mediaFile);
            }
            else if (mediaFile.ImageInfo.Pages > 1 && !options.ImageCommon.firstFrameOnly)
            {
                OptimizeMediaOther(options, mediaFile);
            }
            else if (IsTrue(mediaFile.Format.lossLess) && options.ImageCommon.toPngEnable)
            {
                OptimizeMediaPng(options, mediaFile);
            }
            else
            {
                OptimizeMediaOther(options, mediaFile);
            }
        }

        /// <summary>
        /// Treats null as false.
        /// </summary>
        private static Boolean IsTrue(Boolean? b)
        {
            return b.HasValue && b.Value;
        }

        /// <summary>
        /// Builds the output package path from a prefix, a suffix and an output folder. It returns
        /// null when isBuild is false, or when the prefix is only whitespace and both the suffix
        /// and the folder are empty. A relative outFolder is resolved against the source file's
        /// folder. Example: "C:\docs\a.docx" with prefix "opt_", no suffix and outFolder "out"
        /// gives "C:\docs\out\opt_a.docx".
        /// </summary>
        internal static String ProcessFileName(String orgFilename, Boolean isBuild, String prefix, String suffix, String outFolder)
        {
            if (isBuild && !(String.IsNullOrWhiteSpace(prefix) && String.IsNullOrEmpty(suffix) && String.IsNullOrEmpty(outFolder)))
            {
                String folder;
                if (String.IsNullOrEmpty(outFolder))
                {
                    folder = Path.GetDirectoryName(orgFilename);
                }
                else if (Path.IsPathRooted(outFolder))
                {
                    folder = outFolder;
                }
                else
                {
                    folder = Path.Combine(Path.GetDirectoryName(orgFilename), outFolder);
                }

                // Leading whitespace of the prefix is trimmed, so "  x_" becomes "x_". The suffix
                // goes before the extension.
                String filename = (prefix ?? "").TrimStart() + Path.GetFileNameWithoutExtension(orgFilename) + suffix + Path.GetExtension(orgFilename);
                return Path.Combine(folder, filename);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// JPEG strategy: an optional trim/resize, then an optional quality re-encode, then a real
        /// JPEG conversion or a lossless jpegtran pass. Each step competes against the current work
        /// file through ReplaceIfSmall.
        /// </summary>
        internal static void OptimizeMediaJpeg(OptiOptions options, MediaFile mediaFile)
        {
            // resizeReled marks that a trim/resize was attempted, whether or not it was kept.
            // optimizeReled marks that a jpegtran-processed result has already been adopted, so
            // jpegtran is not run on it a second time.
            Boolean resizeReled = false;
            Boolean optimizeReled = false;

            if (options.ImageCommon.pixelPerInchEnable || options.ImageCommon.trimEnable)
            {
                Size dstSize;
                Rectangle dstSrcRect;
                if (PrepareTrimResize(mediaFile, options, out dstSize, out dstSrcRect))
                {
                    var resizedPath = mediaFile.FilePath + "[resize].jpeg";
                    TrimResizeImage(mediaFile.workPath, 0, mediaFile.WorkFormat, resizedPath, FormatType.JPEG, dstSize, dstSrcRect, options, mediaFile.ImageInfo);
                    // deleteLarge is false, so a resized file that is not smaller survives and
                    // gets one more chance after jpegtran has shrunk it in place. If this first
                    // check succeeds, the plain resized file is adopted and the jpegtran step at
                    // the end still runs on it.
                    if (!ReplaceIfSmall(mediaFile, new FileInfo(resizedPath), new SizeD(96, 96), options.ImageCommon.force, false, dstSize, dstSrcRect))
                    {
                        OptimizeJpeg(resizedPath, resizedPath);
                        if (ReplaceIfSmall(mediaFile, new FileInfo(resizedPath), new SizeD(96, 96), options.ImageCommon.force, true, dstSize, dstSrcRect))
                        {
                            optimizeReled = true;
                        }
                    }
                    resizeReled = true;
                }
            }

            // Skipped after a resize attempt, because the resize already re-encoded the pixels
            // with a quality setting, and encoding again would only add loss.
            if (options.Jpeg.qualityEnable && !resizeReled)
            {
                var qualitiedPath = mediaFile.FilePath + "[quality].jpeg";
                // Frame 0 with no background; the last argument makes ConvJpeg run jpegtran on the
                // result as well.
                ConvJpeg(mediaFile.workPath, 0, qualitiedPath, null, options.Jpeg.quality, true);
                if (ReplaceIfSmall(mediaFile, new FileInfo(qualitiedPath), new SizeD(96, 96), options.ImageCommon.force, true))
                {
                    optimizeReled = true;
                }
            }

            // The work file can still be a non-JPEG here, for example a JPEG-compressed TIFF that
            // no earlier step replaced. It is then converted to a real JPEG, which is kept only if
            // it is smaller or forced.
            if (mediaFile.WorkFormat != FormatType.JPEG)
            {
                var jpegPath = mediaFile.FilePath + "[jpeg].jpeg";
                ConvJpeg(mediaFile.workPath, 0, jpegPath, null, options.Jpeg.quality, options.Jpeg.optimize);
                ReplaceIfSmall(mediaFile, new FileInfo(jpegPath), new SizeD(96, 96), options.ImageCommon.force, true);
            }
            else if (options.Jpeg.optimize && !optimizeReled)
            {
                var optimizedPath = mediaFile.FilePath + "[optimize].jpeg";
                OptimizeJpeg(mediaFile.workPath, optimizedPath);
                ReplaceIfSmall(mediaFile, new FileInfo(optimizedPath), new SizeD(96, 96), options.ImageCommon.force, true);
            }
            // Runs even when nothing was replaced, so the pictures are always brought into line
            // with the current work size and crop.
            UpdateOpenXmlSrc(mediaFile);
        }

        /// <summary>
        /// JPEG XR strategy: trim/resize, otherwise a re-encode at the configured JPEG XR quality.
        /// There is no lossless pass for this format.
        /// </summary>
        internal static void OptimizeMediaJpegXr(OptiOptions options, MediaFile mediaFile)
        {
            Boolean resizeReled = false;
            if (options.ImageCommon.pixelPerInchEnable || options.ImageCommon.trimEnable)
            {
                Size dstSize;
                Rectangle dstSrcRect;
                if (PrepareTrimResize(mediaFile, options, out dstSize, out dstSrcRect))
                {
                    var resizedPath = mediaFile.FilePath + "[resize].wdp";
                    TrimResizeImage(mediaFile.workPath, 0, mediaFile.WorkFormat, resizedPath, FormatType.JPEGXR, dstSize, dstSrcRect, options, mediaFile.ImageInfo);
                    // Unlike the JPEG and PNG paths, a resized JPEG XR that is not smaller is
                    // deleted at once, because there is no further optimizer to retry with.
                    ReplaceIfSmall(mediaFile, new FileInfo(resizedPath), new SizeD(96, 96), options.ImageCommon.force, true, dstSize, dstSrcRect);
                    resizeReled = true;
                }
            }

            if (options.JpegXr.qualityEnable && !resizeReled)
            {
                var qualitiedPath = mediaFile.FilePath + "[quality].wdp";
                ConvJpegXr(mediaFile.workPath, qualitiedPath, options.JpegXr.quality, mediaFile.ImageInfo.FullyOpacity);
                ReplaceIfSmall(mediaFile, new FileInfo(qualitiedPath), new SizeD(96, 96), options.ImageCommon.force, true);
            }
            UpdateOpenXmlSrc(mediaFile);
        }
        /// <summary>
        /// Rasterizes an EMF or WMF to a PNG sized for its largest on-page use, then runs the PNG
        /// strategy, or the JPEG strategy for thumbnails, on the result. The vector original is
        /// kept if the raster ends up larger than the packed size and force is off.
        /// </summary>
        internal static void OptimizeMediaEmf(OptiOptions options, MediaFile mediaFile)
        {
            if (mediaFile.isThumbnail)
            {
                if (!options.ImageCommon.convThumbEnable)
                {
                    return;
                }
            }
            else
            {
                // Non-thumbnail metafiles are converted only when PNG conversion is on and the
                // file reaches the size threshold. For example, with toPngSizeKB of 100, files
                // under 102400 bytes are left alone.
                if (!options.Emf.toPngEnable || mediaFile.FileSize < options.Emf.toPngSizeKB * 1024)
                {
                    return;
                }
            }

            // The target pixel size comes from the DPI setting, so without it there is no size to
            // render at.
            if (!options.ImageCommon.pixelPerInchEnable)
            {
                return;
            }
            // An infinite size means the embed sizes are unknown, and rendering to an infinite
            // size is not possible.
            if (Double.IsPositiveInfinity(mediaFile.EmbededInfo.MaxSizeEmu.width) || Double.IsPositiveInfinity(mediaFile.EmbededInfo.MaxSizeEmu.height))
            {
                return;
            }

            var pngPath = Path.Combine(Path.GetDirectoryName(mediaFile.workPath), Path.GetFileNameWithoutExtension(mediaFile.workPath) + ".png");
            // Converts the largest displayed size from EMU to pixels at the chosen density; an
            // embed 2 inches wide at pixelPerInch 150 gives 300 pixels.
            var width = (mediaFile.EmbededInfo.MaxSizeEmu.width * options.ImageCommon.pixelPerInch / OpenXMLFile.emuPerInch);
            var height = (mediaFile.EmbededInfo.MaxSizeEmu.height * options.ImageCommon.pixelPerInch / OpenXMLFile.emuPerInch);
            if (options.ImageCommon.keepAspectRate)
            {
                // With aspect ratio kept, the axis that needs the larger scale wins, so neither
                // axis ends up smaller than its display needs. Example: a 400x300 source with
                // targets of 300 and 150 gives scales of 0.75 and 0.5, so width becomes 300 and
                // height becomes round(300*300/400) = 225.
                if ((width / mediaFile.ImageInfo.Width) > (height / mediaFile.ImageInfo.Height))
                {
                    width = Math.Ceiling(width);
                    height = Math.Round(mediaFile.ImageInfo.Height * width / mediaFile.ImageInfo.Width);
                }
                else
                {
                    height = Math.Ceiling(height);
                    width = Math.Round(mediaFile.ImageInfo.Width * height / mediaFile.ImageInfo.Height);
                }
            }
            else
            {
                width = Math.Ceiling(width);
                height = Math.Ceiling(height);
            }
            // Very small display sizes still produce at least one pixel on each axis.
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            Size newSize = new Size((int)width, (int)height);
            ConvPngFromEmf(mediaFile.workPath, pngPath, mediaFile.ImageInfo, newSize, options.Emf.antiAliasing);
            // The work state is switched to the PNG directly rather than through Replace. The
            // rendered pixels are the new full image, so the resolution becomes 96 and any earlier
            // trim rectangle no longer applies.
            mediaFile.workPath = pngPath;
            mediaFile.workImgSize = newSize;
            mediaFile.workFileSize = new FileInfo(pngPath).Length;
            mediaFile.workResolution = new SizeD(96, 96);
            mediaFile.workTrimRect = null;

            // The options are copied with DPI resizing turned off, so the follow-up pass does not
            // resize the freshly rendered image again. The caller's options stay untouched.
            OptiOptions options2 = options.Copy();
            options2.ImageCommon.pixelPerInchEnable = false;
            if (mediaFile.isThumbnail)
            {
                OptimizeMediaJpeg(options2, mediaFile);
            }
            else
            {
                OptimizeMediaPng(options2, mediaFile);
            }

            // PackedSize is compared with the final work size. If the raster result is larger and
            // force is off, it is discarded and ReadyWork restores the metafile as the work file.
            // Otherwise the extracted source file at FilePath is deleted, since the raster
            // replaces it.
            if (!options.ImageCommon.force && mediaFile.PackedSize < mediaFile.workFileSize)
            {
                File.Delete(mediaFile.workPath);
                mediaFile.ReadyWork();
            }
            else
            {
                File.Delete(mediaFile.FilePath);
            }
        }

        /// <summary>
        /// Strategy for formats kept as they are, such as multi-frame TIFF or GIF and BMP:
        /// trim/resize in the same format, an optional switch to JPEG, then color reduction in the
        /// same format.
        /// </summary>
        internal static void OptimizeMediaOther(OptiOptions options, MediaFile mediaFile)
        {
            String ext = Path.GetExtension(mediaFile.FilePath);
            // A null frame index makes ImageMagick process every frame; 0 limits it to the first
            // frame.
            int? frameIndex = null;
            if (options.imageCommon.FirstFrameOnly)
            {
                frameIndex = 0;
            }

            if (options.ImageCommon.pixelPerInchEnable || options.ImageCommon.trimEnable)
            {
                Size dstSize;
                Rectangle dstSrcRect;
                if (PrepareTrimResize(mediaFile, options, out dstSize, out dstSrcRect))
                {
                    // The candidate keeps the original extension, so ImageMagick writes it in the
                    // same format.
                    var resizedPath = mediaFile.FilePath + "[resize]" + ext;
                    TrimResizeImage(mediaFile.workPath, frameIndex, mediaFile.WorkFormat, resizedPath, mediaFile.WorkFormat, dstSize, dstSrcRect, options, mediaFile.ImageInfo);
                    ReplaceIfSmall(mediaFile, new FileInfo(resizedPath), new SizeD(96, 96), options.ImageCommon.force, true, dstSize, dstSrcRect);
                }
            }

            // The lossy switch applies only to single-page images, because the JPEG output holds
            // one frame.
            if (options.ImageCommon.ToLossyEnable && mediaFile.ImageInfo.Pages == 1)
            {
                if (options.ImageCommon.toLossyIgnoreAlpha || mediaFile.ImageInfo.FullyOpacity)
                {
                    // Heuristic: try JPEG only when the file is larger than toLossyRate percent of
                    // the raw 24-bit pixel data. Example: a 200x100 image with rate 10 gives
                    // 200*100*3*10/100 = 6000 bytes, so a 9000-byte file qualifies.
                    if (mediaFile.workImgSize.Width * mediaFile.workImgSize.Height * 3 * options.ImageCommon.toLossyRate / 100 < mediaFile.workFileSize)
                    {
                        var jpegPath = mediaFile.FilePath + "[jpeg].jpeg";
                        // An image with transparency is flattened onto toLossyBackground, because
                        // JPEG has no alpha; a fully opaque image needs no background.
                        ConvJpeg(mediaFile.workPath, 0, jpegPath, mediaFile.ImageInfo.FullyOpacity ? null : (int?)options.imageCommon.toLossyBackground, options.ImageCommon.toLossyQuality, true);
                        if (ReplaceIfSmall(mediaFile, new FileInfo(jpegPath), new SizeD(96, 96), options.ImageCommon.force, true))
                        {
                            // An adopted JPEG ends the strategy, and color reduction is skipped.
                            UpdateOpenXmlSrc(mediaFile);
                            return;
                        }
                    }
                }
            }

            if (options.ImageCommon.reducedColorsEnable)
            {
                // Color reduction keeps the original extension; with a null frame index it reduces
                // every frame.
                var reducedPath = mediaFile.FilePath + "[reduced]" + ext;
                ReducedColors(mediaFile.WorkFormat, mediaFile.workPath, frameIndex, reducedPath, options.ImageCommon.reducedColorsCount);
                ReplaceIfSmall(mediaFile, new FileInfo(reducedPath), new SizeD(96, 96), options.ImageCommon.force, true);
            }
            UpdateOpenXmlSrc(mediaFile);
        }

        /// <summary>
        /// PNG strategy, also used for lossless images that are converted to PNG: trim/resize, an
        /// optional switch to JPEG, color reduction, then PNG conversion or an optipng/advpng pass.
        /// Each candidate competes through ReplaceIfSmall.
        /// </summary>
        internal static void OptimizeMediaPng(OptiOptions options, MediaFile mediaFile)
        {
            // Set once an optipng-processed file has been adopted, so the final optimize pass does
            // not repeat that work.
            Boolean sizeReled = false;
            if (options.ImageCommon.pixelPerInchEnable || options.ImageCommon.trimEnable)
            {
                Size dstSize;
                Rectangle dstSrcRect;
                if (PrepareTrimResize(mediaFile, options, out dstSize, out dstSrcRect))
                {
                    String resizedPath = mediaFile.FilePath + "[resize].png";
                    TrimResizeImage(mediaFile.workPath, 0, mediaFile.WorkFormat, resizedPath, FormatType.PNG, dstSize, dstSrcRect, options, mediaFile.ImageInfo);
                    // A resized PNG that is not smaller is kept on purpose (deleteLarge false),
                    // optimized in place, and checked once more.
                    if (!ReplaceIfSmall(mediaFile, new FileInfo(resizedPath), new SizeD(96, 96), options.ImageCommon.force, false, dstSize, dstSrcRect))
                    {
                        OptimizePng(resizedPath, resizedPath, options.Png.optimizeLevel);
                        if (ReplaceIfSmall(mediaFile, new FileInfo(resizedPath), new SizeD(96, 96), options.ImageCommon.force, true, dstSize, dstSrcRect))
                        {
                            sizeReled = true;
                        }
                    }
                }
            }

            if (options.ImageCommon.ToLossyEnable)
            {
                if (options.ImageCommon.toLossyIgnoreAlpha || mediaFile.ImageInfo.FullyOpacity)
                {
                    // Besides the raw-size heuristic used in OptimizeMediaOther, both sides must
                    // be larger than 32 pixels, so small icons stay lossless.
                    if (mediaFile.workImgSize.Width > 32 && mediaFile.workImgSize.Height > 32 && mediaFile.workImgSize.Width * mediaFile.workImgSize.Height * 3 * options.ImageCommon.toLossyRate / 100 < mediaFile.workFileSize)
                    {
                        var jpegPath = mediaFile.FilePath + "[jpeg].jpeg";
                        ConvJpeg(mediaFile.workPath, 0, jpegPath, mediaFile.ImageInfo.FullyOpacity ? null : (int?)options.imageCommon.toLossyBackground, options.ImageCommon.toLossyQuality, true);
                        if (ReplaceIfSmall(mediaFile, new FileInfo(jpegPath), new SizeD(96, 96), options.ImageCommon.force, true))
                        {
                            UpdateOpenXmlSrc(mediaFile);
                            return;
                        }
                    }
                }
            }

            // Color reduction is applied only to fully opaque images, so alpha channels are never
            // quantized here.
            if (options.ImageCommon.reducedColorsEnable && mediaFile.ImageInfo.FullyOpacity)
            {
                var reducedPath = mediaFile.FilePath + "[reduced].png";
                ReducedColors(FormatType.PNG, mediaFile.workPath, 0, reducedPath, options.ImageCommon.reducedColorsCount);
                // The same retry pattern as the resize step: a reduced file that is not smaller is
                // optimized in place and offered again, this time with deletion on failure.
                if (!ReplaceIfSmall(mediaFile, new FileInfo(reducedPath), new SizeD(96, 96), options.ImageCommon.force, false))
                {
                    OptimizePng(reducedPath, reducedPath, options.Png.optimizeLevel);
                    if (ReplaceIfSmall(mediaFile, new FileInfo(reducedPath), new SizeD(96, 96), options.ImageCommon.force))
                    {
                        sizeReled = true;
                    }
                }
            }

            // A work file that is still not a PNG, for example a BMP or a single-frame TIFF, is
            // converted to PNG, with optipng applied when optimize is on.
            if (mediaFile.WorkFormat != FormatType.PNG)
            {
                var pngPath = mediaFile.FilePath + "[png].png";
                ConvPng(mediaFile.workPath, 0, pngPath, options.Png.optimize, options.Png.optimizeLevel);
                ReplaceIfSmall(mediaFile, new FileInfo(pngPath), new SizeD(96, 96), options.ImageCommon.force);
            }
            else if (options.Png.optimize && !sizeReled)
            {
                var optimizedPath = mediaFile.FilePath + "[optimize].png";
                OptimizePng(mediaFile.workPath, optimizedPath, options.Png.optimizeLevel);
                ReplaceIfSmall(mediaFile, new FileInfo(optimizedPath), new SizeD(96, 96), options.ImageCommon.force);
            }

            UpdateOpenXmlSrc(mediaFile);
        }


        /// <summary>
        /// Moves a candidate file into the place of the work file and records its size, resolution
        /// and, when given, its pixel size and trim rectangle. Parameters passed as null leave the
        /// earlier values in place.
        /// </summary>
        internal static void Replace(MediaFile mediaFile, FileInfo fileInfo, SizeD resolution, Size? dstSize, Rectangle? dstSrcRect)
        {
            string destPath;
            // Extensions are compared case-insensitively, so ".PNG" matches ".png", but ".jpg" and
            // ".jpeg" still count as different and take the rename path.
            string orgExt = Path.GetExtension(mediaFile.workPath).ToLower();
            string srcExt = fileInfo.Extension.ToLower();
            // The length is read before the file moves, while fileInfo still points at the
            // candidate.
            mediaFile.workFileSize = fileInfo.Length;
            if (orgExt == srcExt)
            {
                // Same extension: the candidate's content takes over the work path, and no backup
                // is made.
                File.Replace(fileInfo.FullName, mediaFile.workPath, null);
            }
            else
            {
                // Different extension: the work file is renamed to the new extension. If that name
                // is taken, _1, _2 and so on are appended. Example: work file "image1.tif" and
                // candidate ".jpeg" become "image1.jpeg", or "image1_1.jpeg" if that file exists.
                destPath = Path.Combine(Path.GetDirectoryName(mediaFile.workPath), Path.GetFileNameWithoutExtension(mediaFile.workPath) + fileInfo.Extension);
                int count = 0;
                while (File.Exists(destPath))
                {
                    count++;
                    destPath = Path.Combine(Path.GetDirectoryName(mediaFile.workPath), Path.GetFileNameWithoutExtension(mediaFile.workPath) + "_" + count.ToString() + fileInfo.Extension);
                }
                // The old work file is deleted before the move. From here on, workPath must point
                // at the moved file, or it would refer to a missing file.
                File.Delete(mediaFile.workPath);

                fileInfo.MoveTo(destPath);
                mediaFile.workPath = destPath;
            }
            mediaFile.workResolution = resolution;
            if (dstSrcRect != null)
            {
                mediaFile.workTrimRect = dstSrcRect.Value;
            }
            if (dstSize != null)
            {
                mediaFile.workImgSize = dstSize.Value;
            }
        }

        /// <summary>
        /// Adopts a candidate when it is strictly smaller than the current work file, or always
        /// when replaceForce is set. A file of equal size is not adopted unless forced. A rejected
        /// candidate is deleted unless deleteLarge is false, which lets callers post-process it and
        /// call again. Returns whether the candidate was adopted.
        /// </summary>
        internal static Boolean ReplaceIfSmall(MediaFile mediaFile, FileInfo fileInfo, SizeD resolution, Boolean replaceForce, Boolean deleteLarge=true, Size? dstSize= null, Rectangle? dstSrcRect = null)
        {
            if (mediaFile.workFileSize > fileInfo.Length)
            {
                Replace(mediaFile, fileInfo, resolution, dstSize, dstSrcRect);
                return true;
            }
            else
            {
                if (replaceForce)
                {
                    Replace(mediaFile, fileInfo, resolution, dstSize, dstSrcRect);
                    return true;
                }
                else
                {
                    if (deleteLarge)
                    {
                        fileInfo.Delete();
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Re-expresses a picture's crop, which is given in perBase fractions of the old image, as
        /// fractions of the trimmed image. A null crop stays null.
        /// </summary>
        internal static OXMLRect CalcOpenXMLSrcRect(Size orgSize, OXMLRect orgSrcRect, Size newSize, Rectangle dstImgSrcRect)
        {
            if (orgSrcRect == null)
            {
                return null;
            }
            // Measures the fraction of the resized image removed on each side by the trim
            // rectangle, in perBase units of newSize.
            long clipL = dstImgSrcRect.Left * OpenXMLFile.perBase / newSize.Width;
            long clipR = (newSize.Width - dstImgSrcRect.Right) * OpenXMLFile.perBase / newSize.Width;
            long clipT = dstImgSrcRect.Top * OpenXMLFile.perBase / newSize.Height;
            long clipB = (newSize.Height - dstImgSrcRect.Bottom) * OpenXMLFile.perBase / newSize.Height;
            long calcW = OpenXMLFile.perBase - clipL - clipR;
            long calcH = OpenXMLFile.perBase - clipT - clipB;
            // Subtracts what the trim already removed and rescales by the remaining extent.
            // Example with P = perBase: width 1000 trimmed to x 100..900 gives clipL = clipR =
            // 0.1P and calcW = 0.8P, so an old left crop of 0.2P becomes (0.2P-0.1P)*P/0.8P =
            // 0.125P.
            return new OXMLRect()
            {
                left = (orgSrcRect.left - clipL) * OpenXMLFile.perBase/ calcW,
                right = (orgSrcRect.right - clipR) * OpenXMLFile.perBase / calcW,
                top = (orgSrcRect.top - clipT) * OpenXMLFile.perBase / calcH,
                bottom = (orgSrcRect.bottom - clipB) * OpenXMLFile.perBase / calcH
            }; 
        }

        /// <summary>
        /// Combines every embed of one media file into a single requirement: the smallest crop on
        /// each side, which is the widest region any embed shows, and the largest size any embed is
        /// drawn at without trimming, in EMU.
        /// </summary>
        internal static EmbededInfo AnalyzeEmbededInfo(MediaFile mediaFile)
        {
            Int32 count = 0;
            SizeD size = new SizeD(0, 0);
            OXMLRect srcRect = new OXMLRect();
            // The MaxValue sentinels let the first embed's crop win through Math.Min; a left value
            // still equal to MaxValue after the loop means there were no embeds.
            srcRect.left = Int64.MaxValue;
            srcRect.top = Int64.MaxValue;
            srcRect.right = Int64.MaxValue;
            srcRect.bottom = Int64.MaxValue;
            foreach (var embed in mediaFile.Embeds)
            {
                count++;
                var srcRect2 = embed.SrcRect;
                if (srcRect2 != null)
                {
                    // Negative crops, which place the picture beyond the image edge, are clamped
                    // to 0, so the combined crop never asks for more than the full image. Example:
                    // embeds cropping 10%, 5% and -2% from the left combine to 0.
                    srcRect.left = Math.Max(0, Math.Min(srcRect.left, srcRect2.left));
                    srcRect.top = Math.Max(0, Math.Min(srcRect.top, srcRect2.top));
                    srcRect.right = Math.Max(0, Math.Min(srcRect.right, srcRect2.right));
                    srcRect.bottom = Math.Max(0, Math.Min(srcRect.bottom, srcRect2.bottom));
                }
                else
                {
                    // An embed without a crop shows the whole image, so each side drops to 0, and
                    // the Math.Min calls keep it at 0 for the remaining embeds.
                    srcRect.left = 0;
                    srcRect.top = 0;
                    srcRect.right = 0;
                    srcRect.bottom = 0;
                }
                // The size is computed from the uncropped pixel size and resolution, so it
                // describes how large the whole image would be drawn for this embed.
                var size2 = embed.CalcNoTrimSizeEmu(new Size(mediaFile.ImageInfo.Width, mediaFile.ImageInfo.Height), mediaFile.ImageInfo.Resolution, srcRect2);
                if (size.width < size2.width)
                {
                    size.width = size2.width;
                }
                if (size.height < size2.height)
                {
                    size.height = size2.height;
                }
            }
            if (srcRect.left == Int64.MaxValue)
            {
                // With no embeds, the size is infinite and marked unknown; the strategies skip
                // resizing for such media.
                return new EmbededInfo()
                {
                    MaxSizeEmu = SizeD.Infinity,
                    IsUnknown = true,
                };
            }
            else
            {
                return new EmbededInfo()
                {
                    MaxSrcRect = srcRect,
                    MaxSizeEmu = size,
                    IsUnknown = false,
                    RefCount = mediaFile.Embeds.Count
                };
            }
        }

        /// <summary>
        /// Turns a fractional crop in perBase units into a pixel rectangle of an image of the given
        /// size, truncating each edge. Example with P = perBase: a width of 1000 with left 0.1P and
        /// right 0.2P gives l = 100, r = 200 and w = 700.
        /// </summary>
        public static Rectangle CalcImageSrcRect(Int32 imageWidth, Int32 imageHeight, OXMLRect srcRect)
        {
            // srcRect fields are 64-bit, so the products are computed as long before the cast back
            // to Int32.
            Int32 l = (Int32)(imageWidth * srcRect.left / OpenXMLFile.perBase);
            Int32 r = (Int32)(imageWidth * srcRect.right / OpenXMLFile.perBase);
            Int32 t = (Int32)(imageHeight * srcRect.top / OpenXMLFile.perBase);
            Int32 b = (Int32)(imageHeight * srcRect.bottom / OpenXMLFile.perBase);

            Int32 w = imageWidth - l - r;
            Int32 h = imageHeight - t - b;
            return new Rectangle(l, t, w, h);
        }
        /// <summary>
        /// Variant of PrepareTrimResize that returns false when DPI resizing is off. It does not
        /// snap the size back to the original, and it has no final check that returns false when
        /// nothing would change.
        /// </summary>
        private static Boolean PrepareTrimResizeEmf(MediaFile mediaFile, OptiOptions options, out Size dstSize, out Rectangle dstSrcRect)
        {
            if (mediaFile.EmbededInfo.IsUnknown)
            {
                dstSize = default;
                dstSrcRect = default;
                return false;
            }
            int x, y;
            if (options.ImageCommon.pixelPerInchEnable)
            {
                SizeD size = mediaFile.EmbededInfo.MaxSizeEmu;
                // Only when both axes are infinite is the original size used; a single infinite
                // axis is capped to the image dimension by Math.Min below.
                if (Double.IsPositiveInfinity(size.width) && Double.IsPositiveInfinity(size.height))
                {
                    x = mediaFile.ImageInfo.Width;
                    y = mediaFile.ImageInfo.Height;
                }
                else
                {
                    var resizeW = Math.Min(mediaFile.ImageInfo.Width, size.width * options.ImageCommon.pixelPerInch / OpenXMLFile.emuPerInch);
                    var resizeH = Math.Min(mediaFile.ImageInfo.Height, size.height * options.ImageCommon.pixelPerInch / OpenXMLFile.emuPerInch);
                    if (options.ImageCommon.keepAspectRate)
                    {
                        if ((resizeW / mediaFile.ImageInfo.Width) > (resizeH / mediaFile.ImageInfo.Height))
                        {
                            resizeW = Math.Ceiling(resizeW);
                            resizeH = Math.Round(mediaFile.ImageInfo.Height * resizeW / mediaFile.ImageInfo.Width);
                        }
                        else
                        {
                            resizeH = Math.Ceiling(resizeH);
                            resizeW = Math.Round(mediaFile.ImageInfo.Width * resizeH / mediaFile.ImageInfo.Height);
                        }
                    }
                    else
                    {
                        resizeW = Math.Ceiling(resizeW);
                        resizeH = Math.Ceiling(resizeH);
                    }
                    x = Math.Max(1, (int)resizeW);
                    y = Math.Max(1, (int)resizeH);
                }
            }
            else
            {
                dstSize = default(Size);
                dstSrcRect = default;
                return false;
            }
            dstSize = new Size(x, y);
            {
                var cantTrim = false;
                foreach (var embed in mediaFile.Embeds)
                {
                    cantTrim |= embed.CantTrim;
                }

                if (options.ImageCommon.trimEnable && !cantTrim)
                {
                    dstSrcRect = CalcImageSrcRect(dstSize.Width, dstSize.Height, mediaFile.EmbededInfo.MaxSrcRect);
                }
                else
                {
                    dstSrcRect = new Rectangle(0, 0, dstSize.Width, dstSize.Height);
                }
            }
            return true;
        }

        /// <summary>
        /// Computes the target pixel size and the trim rectangle for the trim/resize step, and
        /// returns false when the step would change nothing or the embed sizes are unknown.
        /// Math.Min caps the target at the original size, so images are only ever shrunk.
        /// </summary>
        private static Boolean PrepareTrimResize(MediaFile mediaFile, OptiOptions options, out Size dstSize, out Rectangle dstSrcRect)
        {
            if (mediaFile.EmbededInfo.IsUnknown)
            {
                dstSize = default(Size);
                dstSrcRect = default(Rectangle);
                return false;
            }
            int x, y;
            if (options.ImageCommon.pixelPerInchEnable)
            {
                SizeD size = mediaFile.EmbededInfo.MaxSizeEmu;
                // When only one axis is infinite, Math.Min below yields the image dimension for
                // that axis.
                if (Double.IsPositiveInfinity(size.width)&& Double.IsPositiveInfinity(size.height))
                {
                    x = mediaFile.ImageInfo.Width;
                    y = mediaFile.ImageInfo.Height;
                }
                else
                {
                    // EMU times pixels-per-inch over emuPerInch gives pixels. Example: a 2000x1500
                    // image shown at most 4x3 inches at pixelPerInch 150 gives 600x450.
                    var resizeW = Math.Min(mediaFile.ImageInfo.Width, size.width * options.ImageCommon.pixelPerInch / OpenXMLFile.emuPerInch);
                    var resizeH = Math.Min(mediaFile.ImageInfo.Height, size.height * options.ImageCommon.pixelPerInch / OpenXMLFile.emuPerInch);
                    if (options.ImageCommon.keepAspectRate)
                    {
                        // The axis with the larger relative scale is rounded up and the other is
                        // derived from it. In the 2000x1500 example the scales tie at 0.3, so the
                        // else branch sets height to 450 and width to round(2000*450/1500) = 600.
                        if ((resizeW / mediaFile.ImageInfo.Width) > (resizeH / mediaFile.ImageInfo.Height))
                        {
                            resizeW = Math.Ceiling(resizeW);
                            resizeH = Math.Round(mediaFile.ImageInfo.Height * resizeW / mediaFile.ImageInfo.Width);
                        }
                        else
                        {
                            resizeH = Math.Ceiling(resizeH);
                            resizeW = Math.Round(mediaFile.ImageInfo.Width * resizeH / mediaFile.ImageInfo.Height);
                        }
                    }
                    else
                    {
                        resizeW = Math.Ceiling(resizeW);
                        resizeH = Math.Ceiling(resizeH);
                    }
                    // At least one pixel on each axis.
                    x = Math.Max(1, (int)resizeW);
                    y = Math.Max(1, (int)resizeH);
                }
            }
            else
            {
                x = mediaFile.ImageInfo.Width;
                y = mediaFile.ImageInfo.Height;
            }
            // If the target reaches the original on both axes, the exact original size is used, so
            // the no-change test below can match.
            if (x >= mediaFile.ImageInfo.Width && y >= mediaFile.ImageInfo.Height)
            {
                dstSize = new Size(mediaFile.ImageInfo.Width, mediaFile.ImageInfo.Height);
            }
            else
            {
                dstSize = new Size(x, y);
            }
            {
                // A single embed marked CantTrim disables trimming for the shared image, because
                // every embed points at the same pixels.
                var cantTrim = false;
                foreach (var embed in mediaFile.Embeds)
                {
                    cantTrim |= embed.CantTrim;
                }

                if (options.ImageCommon.trimEnable && !cantTrim)
                {
                    // The crop is applied in target-size coordinates, since
                    // TrimResizeImageImageMagick resizes before it crops. Example: a 10% left crop
                    // at 600x450 becomes a rectangle starting at x = 60.
                    dstSrcRect = CalcImageSrcRect(dstSize.Width, dstSize.Height, mediaFile.EmbededInfo.MaxSrcRect);
                }
                else
                {
                    dstSrcRect = new Rectangle(0, 0, dstSize.Width, dstSize.Height);
                }

                // Same size and a full-frame rectangle means there is nothing to do, and false
                // tells callers to skip writing a candidate.
                if (dstSize.Width == mediaFile.ImageInfo.Width && dstSize.Height == mediaFile.ImageInfo.Height && dstSrcRect.Width == dstSize.Width && dstSrcRect.Height == dstSize.Height)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Updates every picture that references this media and is not removed, passing the
        /// original and current pixel sizes and resolutions. When a trim has been applied, each
        /// picture's crop is recalculated relative to the trimmed image; otherwise its crop stays
        /// as it is.
        /// </summary>
        private static void UpdateOpenXmlSrc(MediaFile mediaFile)
        {
            foreach (var rs in mediaFile.Relationships)
            {
                foreach (var pic in rs.pictures)
                {
                    if (!pic.IsRemoved)
                    {
                        var orgSize = new Size(mediaFile.ImageInfo.Width, mediaFile.ImageInfo.Height);
                        var orgSrcRect = pic.SrcRect;
                        var newSize = mediaFile.workImgSize;
                        OXMLRect newSrcRect;
                        if (mediaFile.workTrimRect != null)
                        {
                            newSrcRect = CalcOpenXMLSrcRect(orgSize, orgSrcRect, newSize, mediaFile.workTrimRect.Value);
                        }
                        else
                        {
                            newSrcRect = orgSrcRect;
                        }
                        pic.UpdateSrcSize(orgSize, mediaFile.workImgSize, orgSrcRect, newSrcRect, mediaFile.ImageInfo.Resolution, mediaFile.workResolution);
                    }
                }
            }
        }
        /// <summary>
        /// Writes a thumbnail of the first frame that fits in a size-by-size box. The "&gt;"
        /// geometry only ever shrinks, and the output format follows the outfile extension. On
        /// failure the partial output is deleted and an OptiProcessException is thrown.
        /// </summary>
        private static void CreateThumbnailImageMagick(String infile, String outfile, Int32 size)
        {
            string param = String.Format("\"{0}[0]\" -density 96 -units PixelsPerInch -thumbnail \"{2}x{2}>\" -strip -quality 10 \"{1}\"", infile, outfile, size);
            using (BackgroundProcess process = BackgroundProcess.RunWait(convert, param))
            {
                if (process.ExitCode != 0)
                {
                    File.Delete(outfile);
                    throw new OptiProcessException(String.Format("{0}のサムネイル作成中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
        }
        private static void CreateThumbnailFromJpeg(String infile, String outfile, Int32 size)
        {
            // The jpeg:size hint lets the JPEG decoder downscale while it loads, which saves
            // memory and time on large photos.
            string param = String.Format("-define jpeg:size={2}x{2} \"{0}[0]\" -density 96 -units PixelsPerInch -thumbnail \"{2}x{2}>\" -strip -quality 10 \"{1}\"", infile, outfile, size);
            using (BackgroundProcess process = BackgroundProcess.RunWait(convert, param))
            {
                if (process.ExitCode != 0)
                {
                    File.Delete(outfile);
                    throw new OptiProcessException(String.Format("{0}のサムネイル作成中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
        }

        /// <summary>
        /// Decodes the JPEG XR to a temporary BMP next to the thumbnail path, then thumbnails that
        /// BMP with ImageMagick. The finally block removes the BMP even when either tool fails.
        /// </summary>
        private static void CreateThumbnailFromJpegXr(String infile, String outfile, Int32 size)
        {
            String tempFile = outfile + ".bmp";
            string param1 = String.Format("-c 22 -i \"{0}\" -o \"{1}\"", infile, tempFile);
            try
            {
                using (BackgroundProcess process = BackgroundProcess.RunWait(JXRDecApp, param1))
                {
                    if (process.ExitCode != 0)
                    {
                        throw new OptiProcessException(String.Format("{0}のサムネイル作成中にエラーが発生しました。", Path.GetFileName(infile)), process);
                    }
                }
                CreateThumbnailImageMagick(tempFile, outfile, size);
            }
            finally
            {
                File.Delete(tempFile);
            }
        }

        private static void CreateThumbnailFromEmf(String infile, String outfile, Int32 size)
        {
            // Renders the metafile onto a fully transparent white background with the RGBA
            // channels, so the thumbnail keeps its transparency, and fits it into a 96-pixel box.
            string param = String.Format("-channel RGBA -background #ffffff00 -density 96 -units PixelsPerInch -thumbnail \"{2}x{2}>\" \"{0}\" -strip -quality 10 \"{1}\"", infile, outfile, 96);
            using (BackgroundProcess process = BackgroundProcess.RunWait(convert, param))
            {
                if (process.ExitCode != 0)
                {
                    File.Delete(outfile);
                    throw new OptiProcessException(String.Format("{0}のサムネイル作成中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
        }
        /// <summary>
        /// Dispatches a trim/resize by input format and picks the encoder settings for the output.
        /// JPEG XR goes through a BMP round trip. JPEG uses the configured JPEG quality. TIFF and
        /// GIF going to PNG use PNG_QUALITY, and otherwise keep their own format through special
        /// handling. Other inputs use the lossy quality for JPEG output and PNG_QUALITY for PNG
        /// output.
        /// </summary>
        internal static void TrimResizeImage(String infile, int? frame, FormatType inFormat, String outfile, FormatType outFormat, Size dstSize, Rectangle dstSrcRect, OptiOptions options, ImageInfo imageInfo)
        {
            if (inFormat == FormatType.JPEGXR)
            {
                TrimResizeImageJpegXr(infile, outfile, dstSize, dstSrcRect, options.jpegXr.quality, imageInfo.FullyOpacity);
            }
            else if (inFormat == FormatType.JPEG)
            {
                TrimResizeImageImageMagick(infile, frame, outfile, dstSize, dstSrcRect, options.jpeg.quality);
            }
            else if (inFormat == FormatType.TIFF)
            {
                if (outFormat == FormatType.PNG)
                {
                    TrimResizeImageImageMagick(infile, frame, outfile, dstSize, dstSrcRect, PNG_QUALITY);
                }
                else
                {
                    // A TIFF that stays a TIFF keeps its compression scheme, with the JPEG quality
                    // applied only to JPEG-compressed TIFFs.
                    TrimResizeImageTIFF(infile, frame, outfile, dstSize, dstSrcRect, imageInfo.CompressionType, options.jpeg.quality);
                }
            }
            else if (inFormat == FormatType.GIF)
            {
                if (outFormat == FormatType.PNG)
                {
                    TrimResizeImageImageMagick(infile, frame, outfile, dstSize, dstSrcRect, PNG_QUALITY);
                }
                else
                {
                    // A GIF that stays a GIF uses the frame-aware variant, so animations survive.
                    TrimResizeImageGIF(infile, frame, outfile, dstSize, dstSrcRect);
                }
            }
            else
            {
                if (outFormat == FormatType.JPEG)
                {
                    TrimResizeImageImageMagick(infile, frame, outfile, dstSize, dstSrcRect, options.imageCommon.toLossyQuality);
                }
                else if (outFormat == FormatType.PNG)
                {
                    TrimResizeImageImageMagick(infile, frame, outfile, dstSize, dstSrcRect, PNG_QUALITY);
                }
                else
                {
                    TrimResizeImageImageMagick(infile, frame, outfile, dstSize, dstSrcRect);
                }
            }
        }

        /// <summary>
        /// Resizes to exactly dstSize and then crops dstSrcRect, whose coordinates refer to the
        /// resized image; the resize must therefore come first. Example: dstSize 600x450 with
        /// rectangle (60,0,540,450) produces "-resize 600x450! -crop 540x450+60+0!". The quality
        /// and channel options are left out when null.
        /// </summary>
        internal static void TrimResizeImageImageMagick(String infile, int? frame, String outfile, Size dstSize, Rectangle dstSrcRect, int? quality=null, string channel=null)
        {
            // The "!" on -resize forces the exact size without keeping the aspect ratio, because
            // the target was already computed with the aspect rule applied.
            string param = String.Format("\"{0}{1}\" -density 96 -units PixelsPerInch -resize {3}x{4}! -crop {7}x{8}+{5}+{6}! -strip {9} {10} \"{2}\"",
                infile,
                frame.HasValue ? "["+frame.Value.ToString()+"]" : "",
                outfile,
                dstSize.Width,
                dstSize.Height,
                dstSrcRect.Left,
                dstSrcRect.Top,
                dstSrcRect.Width,
                dstSrcRect.Height,
                quality.HasValue ? ("-quality " + quality.ToString()) : "",
                channel != null ? "-channel " + channel : ""
                );
            using (BackgroundProcess process = BackgroundProcess.RunWait(convert, param))
            {
                if (process.ExitCode != 0)
                {
                    File.Delete(outfile);
                    throw new OptiProcessException(String.Format("{0}のトリミング／リサイズ中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
        }
        /// <summary>
        /// GIF variant: -coalesce turns each frame into a full canvas before resizing, +repage
        /// resets the frame offsets after cropping, and -deconstruct with -layers optimize shrinks
        /// the frames back to their changed regions.
        /// </summary>
        internal static void TrimResizeImageGIF(String infile, int? frame, String outfile, Size dstSize, Rectangle dstSrcRect)
        {
            string param = String.Format("\"{0}{1}\" -density 96 -units PixelsPerInch -coalesce -resize {3}x{4}! -crop {7}x{8}+{5}+{6}! +repage -deconstruct -layers optimize -strip \"{2}\"",
                infile,
                frame.HasValue ? "[" + frame.Value.ToString() + "]" : "",
                outfile,
                dstSize.Width,
                dstSize.Height,
                dstSrcRect.Left,
                dstSrcRect.Top,
                dstSrcRect.Width,
                dstSrcRect.Height
                );
            using (BackgroundProcess process = BackgroundProcess.RunWait(convert, param))
            {
                if (process.ExitCode != 0)
                {
                    File.Delete(outfile);
                    throw new OptiProcessException(String.Format("{0}のトリミング／リサイズ中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
        }

        /// <summary>
        /// TIFF variant that keeps the source compression. A "JPEG" compression gets the configured
        /// quality; any other value is passed to -compress exactly as identify reported it.
        /// </summary>
        internal static void TrimResizeImageTIFF(String infile, int? frame, String outfile, Size dstSize, Rectangle dstSrcRect, String compressionType, Int32 quality)
        {
            string param = String.Format("\"{0}{1}\" -density 96 -units PixelsPerInch -resize {3}x{4}! -crop {7}x{8}+{5}+{6}! +repage -strip {9} \"{2}\"",
                infile,
                frame.HasValue ? "[" + frame.Value.ToString() + "]" : "",
                outfile,
                dstSize.Width,
                dstSize.Height,
                dstSrcRect.Left,
                dstSrcRect.Top,
                dstSrcRect.Width,
                dstSrcRect.Height,
                compressionType == "JPEG" ? "-compress JPEG -quality "+quality.ToString() : "-compress " + compressionType
                );
            using (BackgroundProcess process = BackgroundProcess.RunWait(convert, param))
            {
                if (process.ExitCode != 0)
                {
                    File.Delete(outfile);
                    throw new OptiProcessException(String.Format("{0}のトリミング／リサイズ中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
        }

        /// <summary>
        /// Trims and resizes a JPEG XR by decoding to a BMP, running the ImageMagick step into a
        /// second BMP, and encoding back to JPEG XR. Fully opaque images use the BGR channels and
        /// the other encoder code; images with alpha use BGRA.
        /// </summary>
        internal static void TrimResizeImageJpegXr(String infile, String outfile, Size dstSize, Rectangle dstSrcRect, int quality, bool fullyOpacity)
        {
            String tempFile = infile + ".bmp";
            string param1 = String.Format("-i \"{0}\" -o \"{1}\"", infile, tempFile);
            String tempFile2 = outfile + ".bmp";
            string param2, channel;
            if (fullyOpacity)
            {
                // Quality is passed as a fraction formatted with one decimal in the invariant
                // culture, so 80 becomes "0.8" with a dot in every locale.
                param2 = String.Format(CultureInfo.InvariantCulture, "-c 0 -q {2:0.0} -i \"{0}\" -o \"{1}\"", tempFile2, outfile, quality / 100.0);
                channel = "BGR";
            }
            else
            {
                param2 = String.Format(CultureInfo.InvariantCulture, "-c 22 -q {2:0.0} -i \"{0}\" -o \"{1}\"", tempFile2, outfile, quality / 100.0);
                channel = "BGRA";
            }
            try
            {
                using (BackgroundProcess process = BackgroundProcess.RunWait(JXRDecApp, param1))
                {
                    if (process.ExitCode != 0)
                    {
                        throw new OptiProcessException(String.Format("{0}のトリミング／リサイズ中にエラーが発生しました。", Path.GetFileName(infile)), process);
                    }
                }


                // No quality is given, because BMP is uncompressed; the channel option keeps or
                // drops alpha to match the encoder setting.
                TrimResizeImageImageMagick(tempFile, null, tempFile2, dstSize, dstSrcRect, null, channel);

                using (BackgroundProcess process = BackgroundProcess.RunWait(JXREncApp, param2))
                {
                    if (process.ExitCode != 0)
                    {
                        throw new OptiProcessException(String.Format("{0}のトリミング／リサイズ中にエラーが発生しました。", Path.GetFileName(infile)), process);
                    }
                }
            }
            finally
            {
                // Both temporary bitmaps are removed whether or not any step failed.
                File.Delete(tempFile);
                File.Delete(tempFile2);
            }
        }


        /// <summary>
        /// Quantizes the image to at most the given number of colors. With a null frame every frame
        /// is quantized, and the output format follows the outfile extension.
        /// </summary>
        internal static void ReducedColors(FormatType outFormat, String infile, int? frame, String outfile, int colors, Int32? quality=null)
        {
            string param = String.Format("\"{0}{1}\" -colors {3} -strip {4} \"{2}\"",
                infile,
                frame.HasValue ? "[" + frame.Value.ToString() + "]" : "",
                outfile,
                colors,
                quality.HasValue ? ("-quality " + quality.ToString()) : ""
                );
            using (BackgroundProcess process = BackgroundProcess.RunWait(convert, param))
            {
                if (process.ExitCode != 0)
                {
                    File.Delete(outfile);
                    throw new OptiProcessException(String.Format("{0}の減色中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
        }

        /// <summary>
        /// Converts to PNG; with optimize on it writes a fast, light encode and lets OptimizePng
        /// recompress it properly in place.
        /// </summary>
        internal static void ConvPng(String infile, int? frame, String outfile, Boolean optimize, Int32 olevel)
        {
            string param = String.Format("\"{0}{1}\" -density 96 -units PixelsPerInch -strip -quality {3} \"{2}\"",
                infile,
                frame.HasValue ? "[" + frame.Value.ToString() + "]" : "",
                outfile,
                optimize ? 10 : PNG_QUALITY
                );
            using (BackgroundProcess process = BackgroundProcess.RunWait(convert, param))
            {
                if (process.ExitCode != 0)
                {
                    File.Delete(outfile);
                    throw new OptiProcessException(String.Format("{0}のPNG変換中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
            if (optimize)
            {
                OptimizePng(outfile, outfile, olevel);
            }
        }

        /// <summary>
        /// Rasterizes a metafile at a density chosen so that the render comes out antiAliasing
        /// times larger than newSize, then downsamples it to newSize for smoother edges. An
        /// antiAliasing value below 1 is treated as 1.
        /// </summary>
        internal static void ConvPngFromEmf(string infile, string outfile, ImageInfo imageInfo, Size newSize, int antiAliasing)
        {
            if (antiAliasing < 1)
            {
                antiAliasing = 1;
            }
            // Example: a resolution of 96 and a width of 480 (5 inches) with newSize width 300 and
            // antiAliasing 2 give a density of 96/480*300*2 = 120, which renders 600 pixels and is
            // resized to 300. The invariant culture keeps the decimal point in the density.
            string param = String.Format(CultureInfo.InvariantCulture, "-channel RGBA -background #ffffff00 -density {2}x{3} -units PixelsPerInch \"{0}\" -resize {4}x{5} -strip -quality {6} \"{1}\"",
                infile, outfile,
                imageInfo.Resolution.width / imageInfo.Width * newSize.Width * antiAliasing,
                imageInfo.Resolution.height / imageInfo.Height * newSize.Height * antiAliasing,
                newSize.Width,
                newSize.Height,
                PNG_QUALITY);
            using (BackgroundProcess process = BackgroundProcess.RunWait(convert, param))
            {
                if (process.ExitCode != 0)
                {
                    File.Delete(outfile);
                    throw new OptiProcessException(String.Format("{0}のPNG変換中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
        }

        /// <summary>
        /// Re-encodes to JPEG at the given quality. When background is set, transparency is
        /// flattened onto that color first. optimize runs jpegtran on the result in place.
        /// </summary>
        internal static void ConvJpeg(String infile, int? frame, String outfile, int? background, Int32 quality, Boolean optimize)
        {
            string param;
            if (background!=null)
            {
                // The clone is made opaque and filled with the color, +swap puts it underneath,
                // and compositing Over and then turning alpha off flattens the image. The color is
                // formatted as six hex digits, so 0xFFFFFF gives "#FFFFFF".
                param = string.Format("\"{0}{1}\" -density 96 -units PixelsPerInch ( +clone -alpha opaque -fill \"#{4,0:X6}\" -colorize 100% ) +swap -geometry +0+0 -compose Over -composite -alpha off -strip -quality {3} \"{2}\"",
                    infile,
                frame.HasValue ? "[" + frame.Value.ToString() + "]" : "",
                outfile, quality,
                background.Value
            );
            }
            else
            {
                param = String.Format("\"{0}{1}\" -density 96 -units PixelsPerInch -strip -quality {3} \"{2}\"",
                    infile,
                frame.HasValue ? "[" + frame.Value.ToString() + "]" : "",
                outfile, quality
                );
            }
            using (BackgroundProcess process = BackgroundProcess.RunWait(convert, param))
            {
                if (process.ExitCode != 0)
                {
                    File.Delete(outfile);
                    throw new OptiProcessException(String.Format("{0}のJPEG変換中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
            if (optimize)
            {
                OptimizeJpeg(outfile, outfile);
            }
        }

        /// <summary>
        /// Re-encodes a JPEG XR at the given quality by decoding it to a BMP next to the input and
        /// encoding that BMP again. The temporary file is deleted in every case.
        /// </summary>
        internal static void ConvJpegXr(String infile, String outfile, Int32 quality, bool fullyOpacity)
        {
            String tempFile = infile + ".bmp";
            string param1 = String.Format("-i \"{0}\" -o \"{1}\"", infile, tempFile);
            string param2;
            if (fullyOpacity)
            {
                param2 = String.Format(CultureInfo.InvariantCulture, "-c 0 -q {2:0.0} -i \"{0}\" -o \"{1}\"", tempFile, outfile, quality / 100.0);
            }
            else
            {
                param2 = String.Format(CultureInfo.InvariantCulture, "-c 22 -q {2:0.0} -i \"{0}\" -o \"{1}\"", tempFile, outfile, quality / 100.0);
            }
            try
            {
                using (BackgroundProcess process = BackgroundProcess.RunWait(JXRDecApp, param1))
                {
                    if (process.ExitCode != 0)
                    {
                        throw new OptiProcessException(String.Format("{0}のJPEG XR変換中にエラーが発生しました。", Path.GetFileName(infile)), process);
                    }
                }
                using (BackgroundProcess process = BackgroundProcess.RunWait(JXREncApp, param2))
                {
                    if (process.ExitCode != 0)
                    {
                        throw new OptiProcessException(String.Format("{0}のJPEG XR変換中にエラーが発生しました。", Path.GetFileName(infile)), process);
                    }
                }
            }
            finally
            {
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Reads the size, resolution, opacity, compression and page count of a media file, and
        /// creates a thumbnail when makeThmb is set. EMF/WMF and JPEG XR need their own handling.
        /// </summary>
        internal static ImageInfo GetImageInfo(FormatType inFormat, String infile, Boolean makeThmb, String thumbDir)
        {
            if (inFormat == FormatType.JPEGXR)
            {
                return GetImageInfoJpegXr(infile, makeThmb, thumbDir);
            }
            else if (inFormat == FormatType.JPEG)
            {
                return GetImageInfoJpeg(infile, makeThmb, thumbDir);
            }
            else if (inFormat == FormatType.EMF || inFormat == FormatType.WMF)
            {
                return GetImageInfoEmf(infile, makeThmb, thumbDir);
            }
            else
            {
                return GetImageInfoImageMagick(inFormat, infile, makeThmb, thumbDir);
            }
        }
        /// <summary>
        /// identify prints one tab-separated line per frame. Only the first line is parsed, and
        /// every line counts as a page, so a three-frame GIF reports Pages = 3.
        /// </summary>
        private static ImageInfo GetImageInfoImageMagick(FormatType inFormat, String infile, Boolean makeThmb, String thumbDir)
        {
            ImageInfo info = new ImageInfo();
            string param = String.Format("-units PixelsPerInch -format \"%m\t%[type]\t%w\t%h\t%[opaque]\t%C\t%Q\t%[resolution.x]\t%[resolution.y]\\n\" \"{0}\"", infile);
            using (BackgroundProcess process = BackgroundProcess.RunWait(identify, param))
            {
                var pages = 0;
                foreach (string line in process.StdOutText.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (pages == 0)
                    {
                        String[] fields = line.Split('\t');

                        info.Format = fields[0];
                        info.ColorType = fields[1];
                        info.Width = int.Parse(fields[2]);
                        info.Height = int.Parse(fields[3]);
                        // Boolean.Parse ignores case, so the true/false text from %[opaque] is
                        // accepted in either case.
                        info.FullyOpacity = Boolean.Parse(fields[4]);
                        info.CompressionType = fields[5];
                        info.CompressionQuality = int.Parse(fields[6]);

                        // The resolution is parsed with the invariant culture, because identify
                        // prints a dot as the decimal separator.
                        info.Resolution = new SizeD(Double.Parse(fields[7], CultureInfo.InvariantCulture), Double.Parse(fields[8], CultureInfo.InvariantCulture));
                    }
                    pages++;
                }

                if (process.ExitCode != 0)
                {
                    throw new OptiProcessException(String.Format("{0}の画像情報取得中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }

                info.Pages = pages;
                // A resolution of 0 means the file declares none; 96 is assumed for each axis, the
                // same density the conversions write.
                if (info.Resolution.width == 0)
                {
                    info.Resolution.width = 96;
                }
                if (info.Resolution.height == 0)
                {
                    info.Resolution.height = 96;
                }
            }

            if (makeThmb)
            {
                info.ThumbnailPath = Path.Combine(thumbDir, Path.GetFileNameWithoutExtension(infile) + ".png");
                // A PNG smaller than 96 pixels on both sides is copied as its own thumbnail rather
                // than re-encoded.
                if (inFormat == FormatType.PNG)
                {
                    if (info.Width >= 96 || info.Height >= 96)
                    {
                        CreateThumbnailImageMagick(infile, info.ThumbnailPath, 96);
                    }
                    else
                    {
                        File.Copy(infile, info.ThumbnailPath);
                    }
                }
                else
                {
                    CreateThumbnailImageMagick(infile, info.ThumbnailPath, 96);
                }
                // BitmapCacheOption.OnLoad decodes the whole image before the stream closes, so
                // the thumbnail stays usable after the using block.
                using (System.IO.FileStream stream = new System.IO.FileStream(info.ThumbnailPath, System.IO.FileMode.Open))
                {
                    info.Thumbnail = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                }
            }
            return info;
        }
        /// <summary>
        /// JPEG variant: a single page, always fully opaque, with "JPEG" compression; only the
        /// first output line is read.
        /// </summary>
        private static ImageInfo GetImageInfoJpeg(String infile, Boolean makeThmb, String thumbDir)
        {
            ImageInfo info = new ImageInfo();

            string param = String.Format("-units PixelsPerInch -format \"%[type]\t%w\t%h\t%Q\t%[resolution.x]\t%[resolution.y]\\n\" \"{0}\"", infile);
            using (BackgroundProcess process = BackgroundProcess.RunWait(identify, param))
            {
                if (process.ExitCode != 0)
                {
                    throw new OptiProcessException(String.Format("{0}の画像情報取得中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }

                String[] fields = process.StdOutText.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0].Split('\t');

                info.Format = "JPEG";
                info.ColorType = fields[0];
                info.Width = int.Parse(fields[1]);
                info.Height = int.Parse(fields[2]);
                info.FullyOpacity = true;
                info.CompressionType = "JPEG";
                info.CompressionQuality = int.Parse(fields[3]);

                info.Resolution = new SizeD(Double.Parse(fields[4], CultureInfo.InvariantCulture), Double.Parse(fields[5], CultureInfo.InvariantCulture));
                info.Pages = 1;
                if (info.Resolution.width == 0)
                {
                    info.Resolution.width = 96;
                }
                if (info.Resolution.height == 0)
                {
                    info.Resolution.height = 96;
                }
            }

            if (makeThmb)
            {
                // A JPEG smaller than 96 pixels on both sides is copied with a .jpg extension;
                // larger ones get a PNG thumbnail.
                if (info.Width >= 96 || info.Height >= 96)
                {
                    info.ThumbnailPath = Path.Combine(thumbDir, Path.GetFileNameWithoutExtension(infile) + ".png");
                    CreateThumbnailFromJpeg(infile, info.ThumbnailPath, 96);
                }
                else
                {
                    info.ThumbnailPath = Path.Combine(thumbDir, Path.GetFileNameWithoutExtension(infile) + ".jpg");
                    File.Copy(infile, info.ThumbnailPath);
                }
                using (System.IO.FileStream stream = new System.IO.FileStream(info.ThumbnailPath, System.IO.FileMode.Open))
                {
                    info.Thumbnail = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                }
            }
            return info;
        }
        /// <summary>
        /// Decodes the JPEG XR to a BMP in thumbDir and reads the info and thumbnail from that BMP,
        /// then relabels the format and compression. No quality value can be measured, so it is set
        /// to null. The BMP is removed after the info object is built.
        /// </summary>
        private static ImageInfo GetImageInfoJpegXr(String infile, Boolean makeThmb, String thumbDir)
        {
            string tempFile = Path.Combine(thumbDir, Path.GetFileNameWithoutExtension(infile) + ".bmp");
            string param = String.Format("-i \"{0}\" -o \"{1}\"", infile, tempFile);
            try
            {
                using (BackgroundProcess process = BackgroundProcess.RunWait(JXRDecApp, param))
                {
                    if (process.ExitCode != 0)
                    {
                        throw new OptiProcessException(String.Format("{0}の画像情報取得中にエラーが発生しました。", Path.GetFileName(infile)), process);
                    }
                }
                var info = GetImageInfoImageMagick(FormatType.BMP, tempFile, true, thumbDir);
                info.Format = "JPEG XR";
                info.CompressionType = "JPEG XR";
                info.CompressionQuality = null;
                return info;
            }
            finally
            {
                File.Delete(tempFile);
            }
        }
        /// <summary>
        /// Renders the metafile thumbnail first, reads size and resolution from the metafile
        /// itself, and takes opacity from the rendered PNG, because transparency is only visible
        /// after rasterizing.
        /// </summary>
        private static ImageInfo GetImageInfoEmf(String infile, Boolean makeThmb, String thumbDir)
        {
            string tempFile = Path.Combine(thumbDir, Path.GetFileNameWithoutExtension(infile) + ".png");
            CreateThumbnailFromEmf(infile, tempFile, 96);
            var info = GetImageInfoImageMagick(FormatType.EMF, infile, false, thumbDir);
            var info2 = GetImageInfoImageMagick(FormatType.PNG, tempFile, false, thumbDir);
            info.FullyOpacity = info2.FullyOpacity;
            info.ThumbnailPath = tempFile;
            using (System.IO.FileStream stream = new System.IO.FileStream(info.ThumbnailPath, System.IO.FileMode.Open))
            {
                info.Thumbnail = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            }
            return info;
        }

        /// <summary>
        /// Lossless jpegtran pass: optimized Huffman tables, all metadata removed, progressive
        /// output. The input and output may be the same path; on failure the output is deleted only
        /// when it is a separate file, so the input is never lost.
        /// </summary>
        internal static void OptimizeJpeg(String infile, String outfile)
        {
            string param = String.Format("-optimize -copy none -progressive -outfile \"{1}\" \"{0}\"", infile, outfile);
            using (BackgroundProcess process = BackgroundProcess.RunWait(jpegtran, param))
            {
                if (process.ExitCode != 0)
                {
                    if (infile != outfile)
                    {
                        File.Delete(outfile);
                    }
                    throw new OptiProcessException(String.Format("{0}の最適化中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }
        }

        /// <summary>
        /// olevel packs two settings. The ones digit is the optipng -o level. A tens digit of 1
        /// adds an advpng pass at -z -3, and 2 or more uses -z -4. Example: 23 runs optipng -o 3
        /// and then advpng -z -4.
        /// </summary>
        internal static void OptimizePng(String infile, String outfile, Int32 olevel)
        {
            int optipngLevel = olevel % 10;
            // -i 0 writes a non-interlaced PNG, and -strip all removes metadata chunks.
            string param = String.Format("-i 0 -strip all -silent -o {0} -out \"{2}\" \"{1}\"", optipngLevel, infile, outfile);

            using (BackgroundProcess process = BackgroundProcess.RunWait(optipng, param))
            {
                if (process.ExitCode != 0)
                {
                    if (infile != outfile)
                    {
                        File.Delete(outfile);
                    }
                    throw new OptiProcessException(String.Format("{0}の最適化中にエラーが発生しました。", Path.GetFileName(infile)), process);
                }
            }

            if (olevel >= 10)
            {
                if (olevel >= 20)
                {
                    param = String.Format("-z -4 -q \"{0}\"", outfile);
                }
                else
                {
                    param = String.Format("-z -3 -q \"{0}\"", outfile);
                }
                // advpng recompresses the optipng output in place. A failure is only logged,
                // because the file from optipng is already complete.
                using (BackgroundProcess process = BackgroundProcess.RunWait(advpng, param))
                {
                    if (process.ExitCode != 0)
                    {
                        var msg = String.Format("{0}の最適化中にエラーが発生しました。", Path.GetFileName(infile));
                        log.Error(msg);
                        log.Error(process.StdOutText);
                        log.Error(process.StdErrorText);
                    }
                }
            }
        }

    }
}
