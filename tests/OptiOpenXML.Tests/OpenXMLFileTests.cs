using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using OptiOpenXML.OXMLFile;
using OptiOpenXML.OXMLFile.Docx;
using Xunit;
using static OptiOpenXML.OXMLFile.OXMLConst;

namespace OptiOpenXML.Tests
{
    /// <summary>
    /// The package itself as the view-model handles it: open, unpack, load, pack again.
    /// </summary>
    public class OpenXMLFileTests
    {
        /// <summary>
        /// A package unpacked, loaded and packed again holds the same parts with the same content.
        /// </summary>
        [Fact]
        public void SaveToGivesBackEveryPart()
        {
            var folder = Packages.NewFolder();
            var parts = Packages.Docx("<w:p><w:r><w:t>text</w:t></w:r></w:p>");
            var path = Packages.Write(Path.Combine(folder, "doc.docx"), parts);

            using (var file = OpenXMLFile.Open(path))
            {
                file.ExtractToTemp(new ProgressCallback());
                file.LoadToMemory(1, new ProgressCallback());
                var output = Path.Combine(folder, "out.docx");
                file.SaveTo(output, new OutputFileParam(), new ProgressCallback());

                Assert.Equal(parts, Packages.Read(output));
            }
        }

        /// <summary>
        /// An entry whose name leads out of the extraction folder stops the load before it is written.
        /// </summary>
        [Fact]
        public void EntryOutsideTheFolderStopsTheLoad()
        {
            var folder = Packages.NewFolder();
            var path = Path.Combine(folder, "evil.xlsx");
            Packages.Write(path, Packages.Xlsx("<sheetData/>"));
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("../../escaped.txt").Open()))
                {
                    writer.Write("x");
                }
            }

            using (var file = OpenXMLFile.Open(path))
            {
                Assert.Throws<OptiNoSupportOfficeFileExcption>(() => file.ExtractToTemp(new ProgressCallback()));
            }
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(folder), "escaped.txt")));
        }

        /// <summary>
        /// The displayed sizes the image steps work from, read from a document part: a picture and a
        /// picture-filled shape scaled through a Word group and the group inside it; a VML picture
        /// whose own size is not given stays unknown inside its group; a VML size with a decimal
        /// point reads the same under a culture that writes a decimal comma; an image layer that
        /// names no part does not stop the part from being read.
        /// </summary>
        [Fact]
        public void PictureSizesThroughGroupsAndUnits()
        {
            const string wpg = "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup";
            var folder = Packages.NewFolder();
            var xml = Path.Combine(folder, "document.xml");
            var rels = Path.Combine(folder, "document.xml.rels");
            File.WriteAllText(xml, Packages.Decl + "<w:document xmlns:w=\"" + NS_WORDPROCESSING + "\" xmlns:r=\"" + NS_RELATIONSHIPS + "\" xmlns:a=\"" + NS_DRAWING_MAIN + "\""
                + " xmlns:pic=\"" + NS_DRAWING_PICTURE + "\" xmlns:a14=\"" + NS_DRAWING_MAIN_2010 + "\" xmlns:v=\"" + NS_VML + "\" xmlns:wpg=\"" + wpg + "\""
                + " xmlns:wps=\"http://schemas.microsoft.com/office/word/2010/wordprocessingShape\"><w:body><w:p><w:r>"
                + "<wpg:wgp><wpg:cNvGrpSpPr/><wpg:grpSpPr><a:xfrm><a:ext cx=\"500\" cy=\"500\"/><a:chExt cx=\"1000\" cy=\"1000\"/></a:xfrm></wpg:grpSpPr>"
                + "<wpg:grpSp><wpg:cNvGrpSpPr/><wpg:grpSpPr><a:xfrm><a:ext cx=\"1000\" cy=\"1000\"/><a:chExt cx=\"2000\" cy=\"2000\"/></a:xfrm></wpg:grpSpPr>"
                + "<pic:pic><pic:blipFill><a:blip r:embed=\"rId1\"><a:extLst><a:ext uri=\"{BEBA8EAE-BF5A-486C-A8C5-ECC9F3942E4B}\"><a14:imgProps><a14:imgLayer/></a14:imgProps></a:ext></a:extLst></a:blip></pic:blipFill>"
                + "<pic:spPr><a:xfrm><a:ext cx=\"800\" cy=\"400\"/></a:xfrm></pic:spPr></pic:pic>"
                + "<wps:wsp><wps:spPr><a:xfrm><a:ext cx=\"1200\" cy=\"600\"/></a:xfrm><a:blipFill><a:blip r:embed=\"rId2\"/></a:blipFill></wps:spPr></wps:wsp>"
                + "</wpg:grpSp></wpg:wgp>"
                + "<w:pict><v:group style=\"width:2in;height:2in\" coordsize=\"100,100\"><v:shape style=\"position:absolute\"><v:imagedata r:id=\"rId3\"/></v:shape></v:group></w:pict>"
                + "<w:pict><v:shape style=\"width:1.5in;height:0.75in\"><v:imagedata r:id=\"rId4\"/></v:shape></w:pict>"
                + "</w:r></w:p></w:body></w:document>");
            File.WriteAllText(rels, Packages.Rels(Enumerable.Range(1, 4).Select(i => Packages.Rel("rId" + i, "image", "media/image" + i + ".png")).ToArray()));
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var part = new DocumentFile(null, xml, rels);
                part.Parse();

                var sizes = part.Relationships.Values.Select(r => r.pictures.Single().Size).Select(size => size.width + "x" + size.height);
                Assert.Equal(new[] { "200x100", "300x150", long.MaxValue + "x" + long.MaxValue, "1371600x685800" }, sizes);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// The step figures the view-model shows: the sum of the weights and the weighted part done,
        /// with a key registered again taking its new weight and an attached callback filling its key.
        /// </summary>
        [Fact]
        public void StepProgressIsWeighted()
        {
            var callback = new L2ProgressCallback();
            var reports = new List<string>();
            callback.OnProgress2 += (text, total, processed) => reports.Add(text + " " + total + " " + processed);

            callback.L2.Reset();
            callback.L2.RegisterSubProgress("Image", 100);
            callback.L2.RegisterSubProgress("Write", 2500);
            callback.L2.RegisterSubProgress("Write", 3000);
            var write = new ProgressCallback();
            callback.L2.AttachSubProgress("Write", write);
            write.NotifyProgress("writing", 4, 1);
            callback.L2.CompleteProgress("Image", null);
            write.CompleteProgress(null);

            Assert.Equal(new[] { " 0 0", " 100 0", " 2600 0", " 3100 0", "writing 3100 750", " 3100 850", " 3100 3100" }, reports);
        }
    }
}
