using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using OptiOpenXML.OXMLFile;
using Xunit;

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
