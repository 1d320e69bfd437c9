/*
 * Describes one image's format, dimensions, compression, page count, resolution and thumbnail, and
 * builds a display string from them in FormatName.
 */
using System;
using System.Windows.Media;

namespace OptiOpenXML.OXMLFile
{
    internal class ImageInfo
    {
        public string Format { get; set; }
        public string ColorType { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool FullyOpacity { get; set; }
        public string CompressionType { get; set; }
        public int? CompressionQuality { get; set; }
        public int Pages { get; set; }
        public SizeD Resolution { get; set; }

        public ImageSource Thumbnail { get; set; }
        public string ThumbnailPath { get; set; }


        public string FormatName
        {
            // TIFF gets its compression appended in upper case, and any multi-page image gets its
            // page count: Format "TIFF", CompressionType "lzw" and Pages 3 give "TIFF[LZW] * 3".
            // CompressionType must be non-null for TIFF.
            get
            {
                var format = Format;
                if (format == "TIFF")
                {
                    format += "[" + CompressionType.ToUpper() + "]";
                }

                if (Pages > 1)
                {
                    format += " * " + Pages.ToString();
                }
                return format;
            }
        }
    }
}
