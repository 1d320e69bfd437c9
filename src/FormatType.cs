/*
 * Maps a file path's extension to one of a fixed set of shared media format descriptors. Each
 * descriptor carries which converter handles it, whether it is lossless and its MIME content type.
 * GetFormat looks the extension up in a case-insensitive table, so ".JPG" and ".jpe" both yield
 * the JPEG instance. Unlisted extensions yield a private descriptor whose support is NoSupport and
 * whose content type is null.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OptiOpenXML
{
    /// <summary>
    /// Media formats, found by file extension without regard to case. The instances are compared
    /// by reference.
    /// </summary>
    class FormatType
    {
        public static readonly FormatType JPEG = new FormatType(FormatSupport.ImageMagick, false, "image/jpeg");
        public static readonly FormatType JPEGXR = new FormatType(FormatSupport.DotNet, false, "image/vnd.ms-photo");
        public static readonly FormatType PNG = new FormatType(FormatSupport.ImageMagick, true, "image/png");
        public static readonly FormatType TIFF = new FormatType(FormatSupport.ImageMagick, null, "image/tiff");
        public static readonly FormatType EMF = new FormatType(FormatSupport.ImageMagick, null, "image/x-emf");
        public static readonly FormatType WMF = new FormatType(FormatSupport.ImageMagick, null, "image/x-wmf");
        public static readonly FormatType GIF = new FormatType(FormatSupport.ImageMagick, true, "image/gif");
        public static readonly FormatType BMP = new FormatType(FormatSupport.ImageMagick, true, "image/bmp");
        /// <summary>
        /// Private, so callers recognise it only by its NoSupport value; its lossless flag and
        /// content type are both null.
        /// </summary>
        private static readonly FormatType Unknown = new FormatType(FormatSupport.NoSupport, null, null);

        /// <summary>
        /// Several extensions map to one instance, e.g. ".tif" and ".tiff" both give TIFF, so
        /// callers comparing by reference see them as one format.
        /// </summary>
        private static readonly Dictionary<string, FormatType> byExtension = new Dictionary<string, FormatType>(StringComparer.OrdinalIgnoreCase)
        {
            { ".jpg", JPEG }, { ".jpeg", JPEG }, { ".jpe", JPEG },
            { ".wdp", JPEGXR }, { ".jxr", JPEGXR }, { ".hdp", JPEGXR },
            { ".png", PNG },
            { ".tif", TIFF }, { ".tiff", TIFF },
            { ".emf", EMF },
            { ".wmf", WMF },
            { ".gif", GIF },
            { ".bmp", BMP },
        };

        public readonly FormatSupport support;
        /// <summary>true: a lossless format, false: a lossy one, null: it depends on the file</summary>
        public readonly bool? lossLess;
        public readonly string contentType;

        private FormatType(FormatSupport support, bool? lossLess, string contentType)
        {
            this.support = support;
            this.lossLess = lossLess;
            this.contentType = contentType;
        }

        /// <summary>
        /// Any other extension gives a format whose support is NoSupport.
        /// </summary>
        public static FormatType GetFormat(string path)
        {
            // Path.GetExtension keeps the leading dot, matching the keys: "a\b.Png" gives ".Png",
            // which is found as PNG; a path with no listed extension falls to Unknown.
            return byExtension.TryGetValue(Path.GetExtension(path), out var format) ? format : Unknown;
        }
    }
}
