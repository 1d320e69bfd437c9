/*
 * Builds minimal Word, Excel and PowerPoint packages as maps from part name to XML text, writes
 * them as zip archives and reads them back, all under one temporary root for the test run. The
 * static constructor creates that root and passes it to OpenXMLFile.Initialize before any helper
 * is used. A test typically calls NewFolder, builds a map with Docx, Xlsx or Pptx (from Rel, Rels,
 * Override, ContentTypes and App), writes it with Write, and compares Read output with the map it
 * started from.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using OptiOpenXML.OXMLFile;
using static OptiOpenXML.OXMLFile.OXMLConst;

namespace OptiOpenXML.Tests
{
    /// <summary>
    /// Office packages written by the tests, and the temporary folders they live in.
    /// </summary>
    static class Packages
    {
        /// <summary>
        /// The declaration opens every XML part built here and ends in CRLF, so the root element
        /// starts on a new line of the stored text.
        /// </summary>
        public const string Decl = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n";

        /// <summary>
        /// A GUID in "N" format gives 32 hex digits with no hyphens, so each test run gets its own
        /// subfolder under the shared "OptiOpenXML.Tests" folder.
        /// </summary>
        private static readonly string root = Path.Combine(Path.GetTempPath(), "OptiOpenXML.Tests", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The program's temporary folder, set as the start sets it, and removed when the tests end.
        /// </summary>
        static Packages()
        {
            // The static field initializer has already set root here, so the folder exists before
            // OpenXMLFile is initialized with it.
            Directory.CreateDirectory(root);
            OpenXMLFile.Initialize(root);
            // The whole tree, including every NewFolder subfolder and extracted file, is deleted
            // recursively when the process exits.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(root, true);
        }

        /// <summary>
        /// Each call makes a fresh uniquely named subfolder and returns its full path, so tests
        /// never write into each other's files.
        /// </summary>
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// ZipArchiveMode.Create refuses an existing file, so each path must be new. Entries follow
        /// the dictionary's enumeration order, and UTF8Encoding(false) writes no byte-order mark,
        /// so each part starts with its declaration. The path is returned so calls can be chained.
        /// </summary>
        public static string Write(string path, IDictionary<string, string> parts)
        {
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var part in parts)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(part.Key).Open(), new UTF8Encoding(false)))
                    {
                        writer.Write(part.Value);
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// The dictionary is built inside the using block because entries cannot be read once the
        /// archive is disposed. Keys are entry full names, so a duplicate entry name makes
        /// ToDictionary throw.
        /// </summary>
        public static Dictionary<string, string> Read(string path)
        {
            using (var archive = ZipFile.OpenRead(path))
            {
                return archive.Entries.ToDictionary(entry => entry.FullName, entry =>
                {
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        return reader.ReadToEnd();
                    }
                });
            }
        }

        /// <summary>
        /// A part name that is not in the map throws KeyNotFoundException.
        /// </summary>
        public static XElement Xml(Dictionary<string, string> parts, string name)
        {
            return XElement.Parse(parts[name]);
        }

        public static string Rel(string id, string type, string target)
        {
            // A type that does not start with "http" is a short name under the relationships
            // namespace, so "image" becomes NS_RELATIONSHIPS + "/image". The id, type and target
            // are inserted without XML escaping.
            return string.Format("<Relationship Id=\"{0}\" Type=\"{1}\" Target=\"{2}\"/>", id, type.StartsWith("http") ? type : NS_RELATIONSHIPS + "/" + type, target);
        }

        public static string Rels(params string[] relationships)
        {
            // Relationships appear in the order given; with no arguments the part is an empty
            // Relationships element.
            return Decl + "<Relationships xmlns=\"" + NS_PACKAGE_RELATIONSHIPS + "\">" + string.Concat(relationships) + "</Relationships>";
        }

        public static string Override(string partName, string contentType)
        {
            // contentType is only the part after the officedocument prefix, for example
            // "spreadsheetml.styles+xml".
            return string.Format("<Override PartName=\"{0}\" ContentType=\"application/vnd.openxmlformats-officedocument.{1}\"/>", partName, contentType);
        }

        public static string ContentTypes(params string[] overrides)
        {
            // Default types cover rels, xml and bin parts. The caller's overrides come first and
            // the app.xml override is always appended after them.
            return Decl + "<Types xmlns=\"" + NS_CONTENT_TYPES + "\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Default Extension=\"bin\" ContentType=\"application/vnd.openxmlformats-officedocument.oleObject\"/>"
                + string.Concat(overrides)
                + "<Override PartName=\"/docProps/app.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.extended-properties+xml\"/>"
                + "</Types>";
        }

        public static string App()
        {
            return Decl + "<Properties xmlns=\"" + NS_EXTENDED_PROPERTIES + "\" xmlns:vt=\"http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes\">"
                + "<Application>Tests</Application>\r\n  <DocSecurity>0</DocSecurity><ScaleCrop>false</ScaleCrop></Properties>";
        }

        /// <summary>
        /// A Word package. Relationships of the body are given; the settings and app parts are always there.
        /// </summary>
        public static Dictionary<string, string> Docx(string body, params string[] relationships)
        {
            // The body markup is placed before an empty w:sectPr. The settings relationship rIdS
            // always comes first in the document's relationships, so a relationship passed in with
            // Id rIdS would give the part two relationships with one Id.
            return new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = ContentTypes(
                    Override("/word/document.xml", "wordprocessingml.document.main+xml"),
                    Override("/word/settings.xml", "wordprocessingml.settings+xml")),
                ["_rels/.rels"] = Rels(
                    Rel("rId1", "officeDocument", "word/document.xml"),
                    Rel("rId2", "extended-properties", "docProps/app.xml")),
                ["docProps/app.xml"] = App(),
                ["word/document.xml"] = Decl + "<w:document xmlns:w=\"" + NS_WORDPROCESSING + "\" xmlns:r=\"" + NS_RELATIONSHIPS + "\""
                    + " xmlns:v=\"urn:schemas-microsoft-com:vml\" xmlns:o=\"urn:schemas-microsoft-com:office:office\">"
                    + "<w:body>" + body + "<w:sectPr/></w:body></w:document>",
                ["word/settings.xml"] = Decl + "<w:settings xmlns:w=\"" + NS_WORDPROCESSING + "\"><w:zoom w:percent=\"100\"/><w:defaultTabStop w:val=\"720\"/></w:settings>",
                ["word/_rels/document.xml.rels"] = Rels(new[] { Rel("rIdS", "settings", "settings.xml") }.Concat(relationships).ToArray()),
            };
        }

        /// <summary>
        /// A workbook of one sheet. The styles hold a plain cell format (0), which leaves its cell
        /// style at the default, and a bordered one (1).
        /// </summary>
        public static Dictionary<string, string> Xlsx(string sheet, params string[] sheetRelationships)
        {
            // The sheet markup is placed inside the worksheet element as written. Cell format 1
            // points to border 1, which has a thin left edge, so a cell with s="1" counts as
            // bordered.
            var parts = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = ContentTypes(
                    Override("/xl/workbook.xml", "spreadsheetml.sheet.main+xml"),
                    Override("/xl/worksheets/sheet1.xml", "spreadsheetml.worksheet+xml"),
                    Override("/xl/styles.xml", "spreadsheetml.styles+xml")),
                ["_rels/.rels"] = Rels(
                    Rel("rId1", "officeDocument", "xl/workbook.xml"),
                    Rel("rId2", "extended-properties", "docProps/app.xml")),
                ["docProps/app.xml"] = App(),
                ["xl/workbook.xml"] = Decl + "<workbook xmlns=\"" + NS_SPREADSHEET + "\" xmlns:r=\"" + NS_RELATIONSHIPS + "\">"
                    + "<fileVersion appName=\"xl\"/><workbookPr/><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = Rels(
                    Rel("rId1", "worksheet", "worksheets/sheet1.xml"),
                    Rel("rId2", "styles", "styles.xml")),
                ["xl/styles.xml"] = Decl + "<styleSheet xmlns=\"" + NS_SPREADSHEET + "\">"
                    + "<borders count=\"2\"><border><left/><right/><top/><bottom/><diagonal/></border>"
                    + "<border><left style=\"thin\"/><right/><top/><bottom/><diagonal/></border></borders>"
                    + "<cellStyleXfs count=\"1\"><xf borderId=\"0\"/></cellStyleXfs>"
                    + "<cellXfs count=\"2\"><xf borderId=\"0\"/><xf xfId=\"0\" borderId=\"1\" applyBorder=\"1\"/></cellXfs></styleSheet>",
                ["xl/worksheets/sheet1.xml"] = Decl + "<worksheet xmlns=\"" + NS_SPREADSHEET + "\" xmlns:r=\"" + NS_RELATIONSHIPS + "\">" + sheet + "</worksheet>",
            };
            // The sheet's relationship part is written only when relationships are given, so a
            // plain workbook has no such part.
            if (sheetRelationships.Length > 0)
            {
                parts["xl/worksheets/_rels/sheet1.xml.rels"] = Rels(sheetRelationships);
            }
            return parts;
        }

        /// <summary>
        /// A presentation of one slide.
        /// </summary>
        public static Dictionary<string, string> Pptx(string shapes, params string[] slideRelationships)
        {
            // Unlike Xlsx, the slide's relationship part is always written, as an empty
            // Relationships element when no relationships are given.
            return new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = ContentTypes(
                    Override("/ppt/presentation.xml", "presentationml.presentation.main+xml"),
                    Override("/ppt/slides/slide1.xml", "presentationml.slide+xml")),
                ["_rels/.rels"] = Rels(
                    Rel("rId1", "officeDocument", "ppt/presentation.xml"),
                    Rel("rId2", "extended-properties", "docProps/app.xml")),
                ["docProps/app.xml"] = App(),
                ["ppt/presentation.xml"] = Decl + "<p:presentation xmlns:p=\"" + NS_PRESENTATION + "\" xmlns:r=\"" + NS_RELATIONSHIPS + "\">"
                    + "<p:sldIdLst><p:sldId id=\"256\" r:id=\"rId2\"/></p:sldIdLst></p:presentation>",
                ["ppt/_rels/presentation.xml.rels"] = Rels(Rel("rId2", "slide", "slides/slide1.xml")),
                ["ppt/slides/slide1.xml"] = Decl + "<p:sld xmlns:a=\"" + NS_DRAWING_MAIN + "\" xmlns:r=\"" + NS_RELATIONSHIPS + "\" xmlns:p=\"" + NS_PRESENTATION + "\">"
                    + "<p:cSld><p:spTree>" + shapes + "</p:spTree></p:cSld></p:sld>",
                ["ppt/slides/_rels/slide1.xml.rels"] = Rels(slideRelationships),
            };
        }
    }
}
