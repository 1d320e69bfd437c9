using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using OptiOpenXML.Tools;
using Xunit;

namespace OptiOpenXML.Tests
{
    /// <summary>
    /// The tool steps of the image pipeline, run through the tools folder on images that the test
    /// makes with ImageMagick.
    /// </summary>
    public class ImageToolTests
    {
        private readonly string folder = Packages.NewFolder();

        private static string Run(string exe, string arguments)
        {
            using (var process = BackgroundProcess.RunWait(exe, arguments))
            {
                return (process.StdOutText + process.StdErrorText).Trim();
            }
        }

        private string Make(string name, string arguments)
        {
            var path = Path.Combine(folder, name);
            Run("/usr/bin/convert", arguments + " \"" + path + "\"");
            return path;
        }

        private string NewPath(string name)
        {
            return Path.Combine(folder, name);
        }

        private static string Identify(string format, string path)
        {
            return Run("/usr/bin/identify", "-format \"" + format + "\" \"" + path + "\"");
        }

        /// <summary>The number of pixels that differ.</summary>
        private static string Differ(string a, string b)
        {
            return Run("/usr/bin/compare", "-metric AE \"" + a + "\" \"" + b + "\" null:");
        }

        private static string Pixel(string path, int x, int y)
        {
            return Run("/usr/bin/convert", "\"" + path + "\" -format \"%[pixel:p{" + x + "," + y + "}]\" info:");
        }

        /// <summary>
        /// jpegtran gives a progressive JPEG with the same pixels, no larger; on a corrupt input it
        /// raises OptiProcessException and leaves no output beside the input.
        /// </summary>
        [Fact]
        public void OptimizeJpeg()
        {
            var input = Make("in.jpg", "-seed 3 -size 160x120 plasma:red-yellow -quality 92");
            var output = NewPath("out.jpg");

            OpenXMLOptimizer.OptimizeJpeg(input, output);

            Assert.Equal("JPEG 160x120 JPEG", Identify("%m %wx%h %[interlace]", output));
            Assert.Equal("0", Differ(input, output));
            Assert.True(new FileInfo(output).Length <= new FileInfo(input).Length);

            var corrupt = NewPath("corrupt.jpg");
            File.WriteAllBytes(corrupt, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
            var failed = NewPath("failed.jpg");
            var error = Assert.Throws<OptiProcessException>(() => OpenXMLOptimizer.OptimizeJpeg(corrupt, failed));
            Assert.NotEqual(0, error.ExitCode);
            Assert.False(File.Exists(failed));
        }

        /// <summary>
        /// Below level 10 optipng alone, from 20 optipng then advpng: each a valid PNG with the same
        /// pixels, no larger.
        /// </summary>
        [Fact]
        public void OptimizePng()
        {
            var input = Make("in.png", "-seed 3 -size 160x120 plasma:red-yellow");
            foreach (var level in new[] { 2, 23 })
            {
                var output = NewPath("out" + level + ".png");

                OpenXMLOptimizer.OptimizePng(input, output, level);

                Assert.Equal("PNG 160x120", Identify("%m %wx%h", output));
                Assert.Equal("0", Differ(input, output));
                Assert.True(new FileInfo(output).Length <= new FileInfo(input).Length);
            }
        }

        /// <summary>
        /// A transparent PNG comes out of ConvJpeg flattened onto the background colour; ConvPng
        /// turns a JPEG into a PNG of the same size.
        /// </summary>
        [Fact]
        public void ConvertToJpegAndPng()
        {
            var transparent = Make("alpha.png", "-size 40x20 xc:none -fill red -draw \"rectangle 0,0 19,19\"");
            var jpeg = NewPath("flat.jpeg");

            OpenXMLOptimizer.ConvJpeg(transparent, 0, jpeg, 0x0000FF, 95, true);

            Assert.Equal("JPEG 40x20 JPEG", Identify("%m %wx%h %[interlace]", jpeg));
            Assert.Equal("srgb(254,0,0)", Pixel(jpeg, 5, 10));
            Assert.Equal("srgb(0,0,254)", Pixel(jpeg, 35, 10));

            var png = NewPath("conv.png");
            OpenXMLOptimizer.ConvPng(jpeg, 0, png, true, 2);
            Assert.Equal("PNG 40x20", Identify("%m %wx%h", png));
            Assert.Equal("0", Differ(jpeg, png));
        }

        /// <summary>
        /// The resize comes first and the crop is taken from the resized image; colour reduction
        /// keeps at most the given number of colours; a GIF keeps its frames.
        /// </summary>
        [Fact]
        public void TrimResizeAndReduceColors()
        {
            var input = Make("in.png", "-size 100x50 xc:white -fill red -draw \"rectangle 0,0 49,49\"");
            var output = NewPath("trim.png");

            OpenXMLOptimizer.TrimResizeImageImageMagick(input, 0, output, new Size(50, 25), new Rectangle(20, 5, 10, 15), OpenXMLOptimizer.PNG_QUALITY);

            Assert.Equal("10x15", Identify("%wx%h", output));
            Assert.Equal("srgb(255,0,0)", Pixel(output, 2, 7));
            Assert.Equal("srgb(255,255,255)", Pixel(output, 7, 7));

            var colorful = Make("colors.png", "-seed 3 -size 64x64 plasma:");
            var reduced = NewPath("reduced.png");
            OpenXMLOptimizer.ReducedColors(FormatType.PNG, colorful, 0, reduced, 8);
            Assert.InRange(int.Parse(Identify("%k", reduced)), 2, 8);

            var gif = Make("anim.gif", "-size 40x30 xc:red xc:lime xc:blue -loop 0");
            var trimmedGif = NewPath("anim-trim.gif");
            OpenXMLOptimizer.TrimResizeImageGIF(gif, null, trimmedGif, new Size(20, 15), new Rectangle(2, 2, 16, 10));
            var frames = Identify("%W x%H;", trimmedGif).Split(';').Where(f => f.Length > 0).ToArray();
            Assert.Equal(new[] { "16 x10", "16 x10", "16 x10" }, frames);
        }

        /// <summary>
        /// A JPEG XR recompressed, and one trimmed and resized, decode to the expected size; the
        /// trimmed one keeps the quality given.
        /// </summary>
        [Fact]
        public void JpegXr()
        {
            var bitmap = Make("src.bmp", "-size 60x40 xc:white -fill blue -draw \"rectangle 0,0 29,39\" -type TrueColor");
            var input = NewPath("in.wdp");
            Run("/usr/bin/JxrEncApp", "-i \"" + bitmap + "\" -o \"" + input + "\"");

            var recompressed = NewPath("quality.wdp");
            OpenXMLOptimizer.ConvJpegXr(input, recompressed, 80, true);
            Assert.Equal("60x40", DecodedSize(recompressed));

            var trimmed = NewPath("trim.wdp");
            OpenXMLOptimizer.TrimResizeImageJpegXr(input, trimmed, new Size(30, 20), new Rectangle(5, 5, 20, 10), 80, true);
            Assert.Equal("20x10", DecodedSize(trimmed));
            // At quality 80 the trimmed picture stays close to the same region of its source.
            var region = Make("region.bmp", "\"" + bitmap + "\" -resize 30x20! -crop 20x10+5+5!");
            Assert.True(double.Parse(Run("/usr/bin/compare", "-metric PSNR \"" + trimmed + ".decoded.bmp\" \"" + region + "\" null:"), CultureInfo.InvariantCulture) > 40);
            Assert.False(File.Exists(input + ".bmp"));
            Assert.False(File.Exists(trimmed + ".bmp"));
        }

        private string DecodedSize(string jpegXr)
        {
            var decoded = jpegXr + ".decoded.bmp";
            Run("/usr/bin/JxrDecApp", "-i \"" + jpegXr + "\" -o \"" + decoded + "\"");
            return Identify("%wx%h", decoded);
        }
    }
}
