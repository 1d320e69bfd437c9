/*
 * Drives MainWindowModel over Office packages written into a fresh folder for each test. Files are
 * loaded through PrepareFile, and options are set on OptiOptions or picked by OptionsIndex. The
 * Run helper then starts BeginOptimize and blocks on a ManualResetEventSlim until the callback
 * reports completion or cancellation. Errors from every callback made by Callback are gathered in
 * one list shared across loads and runs. Outputs are read back with the Packages helper and
 * checked part by part as XML or as zip entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using OptiOpenXML.OXMLFile;
using Xunit;
using static OptiOpenXML.OXMLFile.OXMLConst;

namespace OptiOpenXML.Tests
{
    /// <summary>
    /// The program's jobs driven as the window drives them, through MainWindowModel, after the
    /// settings are loaded and the temporary folder is set as the start does it.
    /// </summary>
    public class MainWindowModelTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each test gets its own folder
        /// and its own model, and tests share no files.
        /// </summary>
        private readonly string folder = Packages.NewFolder();
        private readonly MainWindowModel model;
        private readonly List<string> errors = new List<string>();

        public MainWindowModelTests()
        {
            // No settings file exists yet under the new folder, so the model starts from the
            // built-in presets, with the second one selected, as LoadSettings checks.
            model = new MainWindowModel(OptiSetting.Load(Path.Combine(folder, "settings", "OptiSetting.xml")));
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test because the class implements IDisposable, so
            // each test's model is released before the next test builds its own.
            model.Dispose();
        }

        private string Write(string name, Dictionary<string, string> parts)
        {
            return Packages.Write(Path.Combine(folder, name), parts);
        }

        private L2ProgressCallback Callback()
        {
            var callback = new L2ProgressCallback();
            // Errors are added under a lock because the same list takes errors from load callbacks
            // and from run callbacks alike. LoadFiles and ReplaceOriginal count everything that
            // arrives here.
            callback.OnError += error => { lock (errors) errors.Add(error); };
            return callback;
        }

        private void Load(params string[] files)
        {
            // Before a run, a later call adds to the loaded list and drops paths that are already
            // there. After a run ends, a later call replaces the list, as
            // RemoveFileAndReloadAfterRun shows.
            model.PrepareFile(files.ToList(), Callback());
        }

        /// <summary>
        /// Runs an optimization to its end; gives the results and whether it ended as cancelled.
        /// </summary>
        private List<OptimizeResult> Run(out bool cancelled, Action<L2ProgressCallback> prepare = null)
        {
            var callback = Callback();
            // prepare runs before the completion handlers are attached, so a test can hook extra
            // events on the same callback, as CancelDuringRun does with the L1 progress.
            prepare?.Invoke(callback);
            // Whichever of OnComplete and OnCancel fires sets this event, and wasCancelled tells
            // the two cases apart.
            var ended = new ManualResetEventSlim();
            bool wasCancelled = false;
            callback.OnComplete += () => ended.Set();
            callback.OnCancel += () => { wasCancelled = true; ended.Set(); };
            var results = new List<OptimizeResult>();

            // The run fills results, and the test reads the list only after the wait below has
            // returned.
            model.BeginOptimize(callback, results);

            // The one-minute bound makes a run that never signals fail the test instead of hanging
            // it.
            Assert.True(ended.Wait(TimeSpan.FromMinutes(1)), "the run did not end");
            // A finished run and a cancelled run alike must leave the model in the End state.
            Assert.Equal(OptimizeState.End, model.OptiState);
            cancelled = wasCancelled;
            return results;
        }

        private List<OptimizeResult> Run()
        {
            // This overload is for runs that must finish normally, and it fails the test on a
            // cancel.
            var results = Run(out var cancelled);
            Assert.False(cancelled);
            return results;
        }

        private static Dictionary<string, string> Docx()
        {
            // Tests compare output part names with a fresh call to this helper, so each call must
            // give the same set of parts.
            return Packages.Docx("<w:p><w:r><w:t>text</w:t></w:r></w:p>");
        }

        /// <summary>
        /// Loaded files come into the list and the first is shown; a path given twice is loaded once;
        /// a missing file and a file that is no package each give an error while the others load, and
        /// a run over the list then ends.
        /// </summary>
        [Fact]
        public void LoadFiles()
        {
            var doc = Write("doc.docx", Docx());
            var book = Write("book.xlsx", Packages.Xlsx("<sheetData/>"));
            var broken = Path.Combine(folder, "broken.pptx");
            File.WriteAllText(broken, "not a package");

            // The five paths are doc twice, a missing file, and a text file named .pptx. Only doc
            // and book should load, and the two bad paths should each give one error naming the
            // file.
            Load(doc, book, doc, Path.Combine(folder, "missing.docx"), broken);
            // Loading doc again leaves the list at two files.
            Load(doc);

            Assert.Equal(new[] { doc, book }, model.LoadedFiles.Select(f => f.OrgFilePath));
            Assert.Same(model.LoadedFiles[0], model.DisplayFile);
            Assert.Equal(OptimizeState.Prepared, model.OptiState);
            Assert.Equal(2, errors.Count);
            Assert.Contains(errors, e => e.Contains("missing.docx"));
            Assert.Contains(errors, e => e.Contains("broken.pptx"));

            // Two results show that the failed loads left nothing in the list for the run to
            // stumble on.
            Assert.Equal(2, Run().Count);
        }

        /// <summary>
        /// A built-in preset names the output with its suffix beside the source; the result holds
        /// both sizes; the output opens again with its parts, marked read-only recommended.
        /// </summary>
        [Fact]
        public void OptimizeWithPreset()
        {
            var docParts = Docx();
            var bookParts = Packages.Xlsx("<sheetData><row r=\"1\"><c r=\"A1\"><v>1</v></c></row></sheetData>");
            var doc = Write("doc.docx", docParts);
            var book = Write("book.xlsx", bookParts);
            Load(doc, book);
            // Index 4 is the fifth built-in preset, "distribut" in LoadSettings, and its suffix
            // appears in the expected output names.
            model.OptionsIndex = 4;

            var results = Run();

            // Results come back in load order, with each output placed beside its source under the
            // same extension.
            Assert.Equal(new[] { Path.Combine(folder, "doc（配布用）.docx"), Path.Combine(folder, "book（配布用）.xlsx") }, results.Select(r => r.OutputFilePath));
            foreach (var result in results)
            {
                // SizeAfter must match the output file's length on disk.
                Assert.Equal(new FileInfo(result.OutputFilePath).Length, result.SizeAfter);
                using (var reopened = OpenXMLFile.Open(result.OutputFilePath))
                {
                    // The output must go through the program's own extract and load steps without
                    // throwing.
                    reopened.ExtractToTemp(new ProgressCallback());
                    reopened.LoadToMemory(1, new ProgressCallback());
                }
            }
            Assert.Equal(new FileInfo(doc).Length, results[0].SizeBefore);
            var docOut = Packages.Read(results[0].OutputFilePath);
            var bookOut = Packages.Read(results[1].OutputFilePath);
            // The preset keeps the set of parts unchanged and neither adds nor drops any.
            Assert.Equal(docParts.Keys.OrderBy(k => k), docOut.Keys.OrderBy(k => k));
            Assert.Equal(bookParts.Keys.OrderBy(k => k), bookOut.Keys.OrderBy(k => k));

            // Word marks a document as read-only recommended in two places: a recommended="1"
            // writeProtection in settings.xml and DocSecurity 2 in app.xml. Excel marks it with
            // readOnlyRecommended="1" on fileSharing in workbook.xml.
            var writeProtection = Packages.Xml(docOut, "word/settings.xml").Element(XName.Get("writeProtection", NS_WORDPROCESSING));
            Assert.Equal("1", (string)writeProtection.Attribute(XName.Get("recommended", NS_WORDPROCESSING)));
            Assert.Equal("2", Packages.Xml(docOut, "docProps/app.xml").Element(XName.Get("DocSecurity", NS_EXTENDED_PROPERTIES)).Value);
            var fileSharing = Packages.Xml(bookOut, "xl/workbook.xml").Element(XName.Get("fileSharing", NS_SPREADSHEET));
            Assert.Equal("1", (string)fileSharing.Attribute("readOnlyRecommended"));
        }

        /// <summary>
        /// The original is moved under its prefix, suffix and folder, the output goes to the output
        /// folder with its entries stored at level 0, and a second run after the end works from the
        /// moved original.
        /// </summary>
        [Fact]
        public void MoveOriginalAndRunAgain()
        {
            var doc = Write("doc.docx", Docx());
            Load(doc);
            model.OptiOptions.InputFile.IsMove = true;
            model.OptiOptions.InputFile.Prefix = "old_";
            model.OptiOptions.InputFile.Suffix = "_v1";
            model.OptiOptions.InputFile.MoveFolder = "moved";
            model.OptiOptions.OutputFile.Prefix = null;
            model.OptiOptions.OutputFile.Suffix = null;
            model.OptiOptions.OutputFile.OutFolder = "out";
            model.OptiOptions.OutputFile.CompressionLevel = 0;
            // The moved name is prefix, base name and suffix in that order, so "old_" + "doc" +
            // "_v1" + ".docx" lands under the moved folder. With the output prefix and suffix
            // cleared, the output keeps the plain name "doc.docx" inside the out folder.
            var moved = Path.Combine(folder, "moved", "old_doc_v1.docx");
            var output = Path.Combine(folder, "out", "doc.docx");

            Assert.Equal(output, Run().Single().OutputFilePath);
            Assert.False(File.Exists(doc));
            Assert.True(File.Exists(moved));
            using (var archive = ZipFile.OpenRead(output))
            {
                // At compression level 0 every entry is stored, so its compressed length equals
                // its length.
                Assert.All(archive.Entries, entry => Assert.Equal(entry.Length, entry.CompressedLength));
            }

            // The output is deleted so that the second run writes it afresh. The source is gone
            // from its first path, so the run has to read the moved copy.
            File.Delete(output);
            Assert.Equal(output, Run().Single().OutputFilePath);
            Assert.True(File.Exists(moved));
            Assert.Equal(Docx().Keys.OrderBy(k => k), Packages.Read(output).Keys.OrderBy(k => k));
            // The second run neither moves the original again nor leaves a second copy beside it.
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "moved")));
        }

        /// <summary>
        /// With no output suffix, prefix or folder the output replaces the original, which stays
        /// locked against writing while it is loaded, and a second run works from it.
        /// </summary>
        [Fact]
        public void ReplaceOriginal()
        {
            var doc = Write("doc.docx", Docx());
            Load(doc);
            // The default options set no output prefix or folder, so clearing the suffix alone
            // gives the output the source's own path.
            model.OptiOptions.OutputFile.Suffix = null;

            Assert.Equal(doc, Run().Single().OutputFilePath);
            // The loaded original stays held against writing even after the run has written over
            // it.
            Assert.Throws<IOException>(() => File.OpenWrite(doc));
            Assert.Equal(doc, Run().Single().OutputFilePath);
            Assert.Equal(Docx().Keys.OrderBy(k => k), Packages.Read(doc).Keys.OrderBy(k => k));
            Assert.Empty(errors);
        }

        /// <summary>
        /// Paint objects go under olePictureToImage and other objects under oleOtherToImage, each with
        /// its embedding, which is then unreferenced.
        /// </summary>
        [Fact]
        public void RemoveOleObjects()
        {
            // The document holds two objects, a Paint picture and an Excel sheet, each with its
            // own relationship and embedding part. The slide holds one Excel object inside a
            // graphicFrame.
            var docParts = Packages.Docx(
                "<w:p><w:r><w:object><v:shape id=\"s1\"/><o:OLEObject Type=\"Embed\" ProgID=\"Paint.Picture\" ShapeID=\"s1\" r:id=\"rIdOle1\"/></w:object></w:r></w:p>"
                + "<w:p><w:r><w:object><v:shape id=\"s2\"/><o:OLEObject Type=\"Embed\" ProgID=\"Excel.Sheet.12\" ShapeID=\"s2\" r:id=\"rIdOle2\"/></w:object></w:r></w:p>",
                Packages.Rel("rIdOle1", "oleObject", "embeddings/oleObject1.bin"),
                Packages.Rel("rIdOle2", "package", "embeddings/Worksheet.xlsx"));
            docParts["word/embeddings/oleObject1.bin"] = "paint";
            docParts["word/embeddings/Worksheet.xlsx"] = "sheet";
            var slideParts = Packages.Pptx(
                "<p:graphicFrame><p:nvGraphicFramePr><p:cNvPr id=\"4\" name=\"Object 3\"/><p:cNvGraphicFramePr/><p:nvPr/></p:nvGraphicFramePr>"
                + "<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/presentationml/2006/ole\">"
                + "<p:oleObj spid=\"_x0000_s1026\" name=\"Worksheet\" r:id=\"rId2\" progId=\"Excel.Sheet.12\"><p:embed/></p:oleObj>"
                + "</a:graphicData></a:graphic></p:graphicFrame>",
                Packages.Rel("rId2", "package", "../embeddings/Worksheet1.xlsx"));
            slideParts["ppt/embeddings/Worksheet1.xlsx"] = "sheet";
            Load(Write("doc.docx", docParts), Write("slides.pptx", slideParts));
            model.OptiOptions.Ole.OlePictureToImage = true;
            model.OptiOptions.Ole.OleOtherToImage = false;

            var results = Run();
            var doc = Packages.Read(results[0].OutputFilePath);
            // With only the picture option on, the Excel object stays and the Paint object goes
            // with its embedding and its relationship.
            Assert.Equal(new[] { "Excel.Sheet.12" }, Packages.Xml(doc, "word/document.xml").Descendants(XName.Get("OLEObject", "urn:schemas-microsoft-com:office:office")).Select(o => (string)o.Attribute("ProgID")));
            Assert.False(doc.ContainsKey("word/embeddings/oleObject1.bin"));
            Assert.DoesNotContain("rIdOle1", doc["word/_rels/document.xml.rels"]);
            Assert.True(doc.ContainsKey("word/embeddings/Worksheet.xlsx"));
            // The slide's Excel object is not a picture, so it survives the first run.
            Assert.True(Packages.Read(results[1].OutputFilePath).ContainsKey("ppt/embeddings/Worksheet1.xlsx"));

            model.OptiOptions.Ole.OlePictureToImage = false;
            model.OptiOptions.Ole.OleOtherToImage = true;
            // Each run works from the loaded sources, so the Paint object removed by the first run
            // is back in this run's output.
            results = Run();
            doc = Packages.Read(results[0].OutputFilePath);
            Assert.Equal(new[] { "Paint.Picture" }, Packages.Xml(doc, "word/document.xml").Descendants(XName.Get("OLEObject", "urn:schemas-microsoft-com:office:office")).Select(o => (string)o.Attribute("ProgID")));
            Assert.False(doc.ContainsKey("word/embeddings/Worksheet.xlsx"));
            var slides = Packages.Read(results[1].OutputFilePath);
            // In PowerPoint the whole graphicFrame holding the object is removed, not just the
            // oleObj inside it.
            Assert.Empty(Packages.Xml(slides, "ppt/slides/slide1.xml").Descendants(XName.Get("graphicFrame", NS_PRESENTATION)));
            Assert.False(slides.ContainsKey("ppt/embeddings/Worksheet1.xlsx"));
            Assert.DoesNotContain("Worksheet1", slides["ppt/slides/_rels/slide1.xml.rels"]);
        }

        private static string Anchor(string shape)
        {
            // Every anchor spans the same cells, so shapes differ only by what Shape, Group and
            // Connector put inside them.
            return "<xdr:twoCellAnchor><xdr:from><xdr:col>0</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>0</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from>"
                + "<xdr:to><xdr:col>2</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>2</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:to>"
                + shape + "<xdr:clientData/></xdr:twoCellAnchor>";
        }

        private static string Shape(int id, string size, string fill, string txBody = "")
        {
            // Every shape sits at the same offset with a rectangle geometry, so two calls with the
            // same size and fill give duplicates that differ only in id.
            return "<xdr:sp><xdr:nvSpPr><xdr:cNvPr id=\"" + id + "\" name=\"Shape " + id + "\"/><xdr:cNvSpPr/></xdr:nvSpPr>"
                + "<xdr:spPr><a:xfrm><a:off x=\"10\" y=\"10\"/><a:ext " + size + "/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>" + fill + "</xdr:spPr>" + txBody + "</xdr:sp>";
        }

        private static string Group(int id, string size, string children)
        {
            // The child extent equals the group extent, so the children are not scaled inside the
            // group.
            return "<xdr:grpSp><xdr:nvGrpSpPr><xdr:cNvPr id=\"" + id + "\" name=\"Group " + id + "\"/><xdr:cNvGrpSpPr/></xdr:nvGrpSpPr>"
                + "<xdr:grpSpPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext " + size + "/><a:chOff x=\"0\" y=\"0\"/><a:chExt " + size + "/></a:xfrm></xdr:grpSpPr>" + children + "</xdr:grpSp>";
        }

        private static string Connector(int id, int start, string size)
        {
            // The connector is a red line that records only a start shape and has no end.
            return "<xdr:cxnSp><xdr:nvCxnSpPr><xdr:cNvPr id=\"" + id + "\" name=\"Connector " + id + "\"/><xdr:cNvCxnSpPr><a:stCxn id=\"" + start + "\" idx=\"0\"/></xdr:cNvCxnSpPr></xdr:nvCxnSpPr>"
                + "<xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext " + size + "/></a:xfrm><a:prstGeom prst=\"line\"><a:avLst/></a:prstGeom><a:ln><a:solidFill><a:srgbClr val=\"FF0000\"/></a:solidFill></a:ln></xdr:spPr></xdr:cxnSp>";
        }

        /// <summary>
        /// Shapes of size zero, invisible ones and duplicates go with their anchors, but the shape a
        /// remaining connector starts from is kept, and so is a no-fill box whose text is in a later
        /// paragraph. A kept connector's start inside a removed nested group brings the group back,
        /// and with it the start of the connector inside that group.
        /// </summary>
        [Fact]
        public void RemoveExcelShapes()
        {
            const string visible = "<a:solidFill><a:srgbClr val=\"FF0000\"/></a:solidFill>";
            const string invisible = "<a:noFill/><a:ln><a:noFill/></a:ln>";
            var parts = Packages.Xlsx("<sheetData/><drawing r:id=\"rId1\"/>", Packages.Rel("rId1", "drawing", "../drawings/drawing1.xml"));
            // The expected ids trace as follows. Shape 2 has zero width and goes, while shape 3 is
            // invisible but is connector 7's start and stays. Of the duplicates 4 and 5, only 5
            // remains. Shape 8 has no fill, but its text sits in the second paragraph. Group 11
            // has size zero and holds only invisible shapes 12 and 14, yet connector 16 starts at
            // 12, so group 11 returns with 12, and with 14, which connector 13 starts from.
            // Connectors 7 and 16 have zero height and still stay.
            parts["xl/drawings/drawing1.xml"] = Packages.Decl + "<xdr:wsDr xmlns:xdr=\"" + NS_SPREADSHEET_DRAWING + "\" xmlns:a=\"" + NS_DRAWING_MAIN + "\">"
                + Anchor(Shape(2, "cx=\"0\" cy=\"100\"", visible))
                + Anchor(Shape(3, "cx=\"100\" cy=\"100\"", invisible))
                + Anchor(Shape(4, "cx=\"50\" cy=\"50\"", visible))
                + Anchor(Shape(5, "cx=\"50\" cy=\"50\"", visible))
                + Anchor(Shape(6, "cx=\"80\" cy=\"60\"", visible))
                + Anchor("<xdr:cxnSp><xdr:nvCxnSpPr><xdr:cNvPr id=\"7\" name=\"Connector\"/><xdr:cNvCxnSpPr><a:stCxn id=\"3\" idx=\"0\"/><a:endCxn id=\"6\" idx=\"0\"/></xdr:cNvCxnSpPr></xdr:nvCxnSpPr>"
                    + "<xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"100\" cy=\"0\"/></a:xfrm><a:prstGeom prst=\"line\"><a:avLst/></a:prstGeom><a:ln>" + visible + "</a:ln></xdr:spPr></xdr:cxnSp>")
                + Anchor(Shape(8, "cx=\"100\" cy=\"100\"", invisible, "<xdr:txBody><a:bodyPr/><a:lstStyle/><a:p><a:endParaRPr lang=\"en-US\"/></a:p><a:p><a:r><a:t>Total</a:t></a:r></a:p></xdr:txBody>"))
                + Anchor(Group(10, "cx=\"300\" cy=\"300\"", Group(11, "cx=\"0\" cy=\"0\"", Shape(12, "cx=\"30\" cy=\"30\"", invisible) + Shape(14, "cx=\"40\" cy=\"40\"", invisible) + Connector(13, 14, "cx=\"20\" cy=\"0\""))
                    + Shape(15, "cx=\"70\" cy=\"90\"", visible)))
                + Anchor(Connector(16, 12, "cx=\"120\" cy=\"0\""))
                + "</xdr:wsDr>";
            Load(Write("shapes.xlsx", parts));
            model.OptiOptions.Excel.RemoveSizeZeroShape = true;
            model.OptiOptions.Excel.RemoveInvisibleShape = true;
            model.OptiOptions.Excel.RemoveDuplicateShape = true;

            var drawing = Packages.Xml(Packages.Read(Run().Single().OutputFilePath), "xl/drawings/drawing1.xml");

            var anchors = drawing.Elements(XName.Get("twoCellAnchor", NS_SPREADSHEET_DRAWING)).ToList();
            // Each string lists the shape ids left under one anchor, in document order and one
            // anchor after another.
            Assert.Equal(new[] { "3", "5", "6", "7", "8", "10 11 12 14 13 15", "16" }, anchors.Select(a => string.Join(" ", a.Descendants(XName.Get("cNvPr", NS_SPREADSHEET_DRAWING)).Select(c => (string)c.Attribute("id")))));
        }

        /// <summary>
        /// A cancel that lands inside a file ends the run as cancelled, with nothing written.
        /// </summary>
        [Fact]
        public void CancelDuringRun()
        {
            Load(Write("a.docx", Docx()), Write("b.docx", Docx()));

            var results = Run(out var cancelled, callback => callback.L1.OnProgress += (text, total, processed) =>
            {
                // Progress text that begins with "(1/" belongs to the first file, so the cancel
                // lands while that file is still being processed.
                if (text != null && text.StartsWith("(1/"))
                {
                    model.CancelOptimize();
                }
            });

            Assert.True(cancelled);
            Assert.Empty(results);
            // Only the two sources remain in the folder, so the cancelled run leaves no output and
            // no partial file behind.
            Assert.Equal(new[] { "a.docx", "b.docx" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
        }

        /// <summary>
        /// Removing a file shows the one that took its place; a load after the end of a run replaces
        /// the list.
        /// </summary>
        [Fact]
        public void RemoveFileAndReloadAfterRun()
        {
            var a = Write("a.docx", Docx());
            var b = Write("b.docx", Docx());
            var c = Write("c.docx", Docx());
            Load(a, b, c);
            // b is shown before its removal, so the display has to move to another file.
            model.DisplayFile = model.LoadedFiles[1];

            model.RemoveFile(model.LoadedFiles[1]);

            Assert.Equal(new[] { a, c }, model.LoadedFiles.Select(f => f.OrgFilePath));
            // c slid into b's place in the list, so c becomes the shown file.
            Assert.Equal(c, model.DisplayFile.OrgFilePath);
            Assert.Equal(2, Run().Count);

            Load(b);
            Assert.Equal(new[] { b }, model.LoadedFiles.Select(f => f.OrgFilePath));
            Assert.Same(model.LoadedFiles[0], model.DisplayFile);
            Assert.Equal(OptimizeState.Prepared, model.OptiState);
        }

        /// <summary>
        /// Selecting a preset copies it into the current options, editing an option detaches it, and
        /// adding and deleting presets keep the index on the right one.
        /// </summary>
        [Fact]
        public void Presets()
        {
            // Index 3 is the built-in "email" preset.
            model.OptionsIndex = 3;
            Assert.Equal("email", model.OptiOptions.SId);
            Assert.Equal(model.OptionsSet[3].OutputFile.Suffix, model.OptiOptions.OutputFile.Suffix);
            // The current options are a copy of the preset, so an edit to them cannot reach the
            // preset.
            Assert.NotSame(model.OptionsSet[3].Excel, model.OptiOptions.Excel);

            model.OptiOptions.Excel.RemoveFormula = true;
            // An edit makes the options no longer match any preset, so the index becomes -1 and
            // the SId becomes null.
            Assert.Equal(-1, model.OptionsIndex);
            Assert.Null(model.OptiOptions.SId);
            Assert.False(model.OptionsSet[3].Excel.RemoveFormula);

            var mine = model.OptiOptions.Copy();
            mine.Name = "mine";
            model.AddNewOptions(mine);
            // Five built-in presets come before the added one, so the added preset lands at index
            // 5 and is selected.
            Assert.Equal(5, model.OptionsIndex);
            Assert.Equal("mine", model.OptiOptions.Name);
            Assert.True(model.OptiOptions.Excel.RemoveFormula);

            model.DeleteOptions(5);
            // Deleting the selected last preset selects the one before it, index 4, "distribut".
            Assert.Equal(4, model.OptionsIndex);
            Assert.Equal("distribut", model.OptiOptions.SId);
            model.DeleteOptions(1);
            // Deleting index 1 while index 4 is selected leaves the index at 1, which now holds
            // "screen", the preset that slid into the deleted place.
            Assert.Equal(1, model.OptionsIndex);
            Assert.Equal("screen", model.OptiOptions.SId);
        }

        /// <summary>
        /// With no file the built-in presets come with the second selected; a saved file gives back
        /// its own presets and values while built-in presets are taken fresh; a broken file gives the
        /// defaults.
        /// </summary>
        [Fact]
        public void LoadSettings()
        {
            var path = Path.Combine(folder, "saved", "OptiSetting.xml");
            var defaults = OptiSetting.Load(path);
            Assert.Equal(new[] { "optimize", "print", "screen", "email", "distribut" }, defaults.OptionsSet.Select(o => o.SId));
            Assert.Equal(1, defaults.LastOptionIndex);
            Assert.Equal("print", defaults.CurrentOptions.SId);
            // The current options are a copy of the selected preset, not the same object.
            Assert.NotSame(defaults.OptionsSet[1], defaults.CurrentOptions);

            defaults.OptionsSet[0].Jpeg.Quality = 10;
            var mine = defaults.OptionsSet[2].Copy();
            mine.SId = null;
            mine.Name = "mine";
            mine.Jpeg.Quality = 33;
            defaults.OptionsSet.Add(mine);
            defaults.LastOptionIndex = 5;
            // CurrentOptions is saved as null, so on load the current options must come from
            // LastOptionIndex.
            defaults.CurrentOptions = null;
            defaults.MaxThreads = 2;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(OptiSetting)).Serialize(stream, defaults);
            }

            var saved = OptiSetting.Load(path);
            Assert.Equal(6, saved.OptionsSet.Count);
            // The built-in preset's quality of 10 was saved, yet it comes back as 80, because
            // built-in presets are rebuilt rather than read from the file.
            Assert.Equal(80, saved.OptionsSet[0].Jpeg.Quality);
            Assert.Equal("mine", saved.OptionsSet[5].Name);
            Assert.Equal(33, saved.OptionsSet[5].Jpeg.Quality);
            Assert.Equal(5, saved.LastOptionIndex);
            // LastOptionIndex 5 points at "mine", so the current options take its quality of 33.
            Assert.Equal(33, saved.CurrentOptions.Jpeg.Quality);
            Assert.Equal(2, saved.MaxThreads);

            // Truncated XML cannot be deserialized, and the load falls back to the five built-in
            // presets with "print" selected.
            File.WriteAllText(path, "<OptiSetting><OptionsSet>");
            var broken = OptiSetting.Load(path);
            Assert.Equal(5, broken.OptionsSet.Count);
            Assert.Equal("print", broken.CurrentOptions.SId);
        }
    }
}
