/*
 * Checks that XML parts read by DocumentEditor and written back with Update keep their meaning and
 * their prefixes, and that edits made through the package file classes land where they were meant
 * to. Each test writes input text into a folder from Packages.NewFolder, writes it back out, then
 * reloads both versions with whitespace kept and compares them. Canonical judges meaning and
 * ignores namespace declarations and attribute order, while QualifiedNames and prefix lookups
 * check that the prefixes survive. The last test drives SettingsFile, DocPropsAppFile,
 * ContentTypesFile and WorkbookFile and checks the saved element order and the raw serialized
 * text.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using OptiOpenXML.OXMLFile;
using OptiOpenXML.OXMLFile.Docx;
using OptiOpenXML.OXMLFile.Xlsx;
using Xunit;
using XMLEditor;
using static OptiOpenXML.OXMLFile.OXMLConst;

namespace OptiOpenXML.Tests
{
    /// <summary>
    /// Parts read and written back through the XML editor.
    /// </summary>
    public class XmlEditorTests
    {
        private static string WriteFile(string folder, string name, string text)
        {
            var path = Path.Combine(folder, name);
            // Overwrites any file already at the path, and returns the path so calls can sit
            // inline in arrays and constructor arguments.
            File.WriteAllText(path, text);
            return path;
        }

        private static XElement Load(string path)
        {
            // Whitespace nodes, such as the "\r\n  " before the comment in the Word body, are kept
            // so Canonical compares them as well.
            return XElement.Load(path, LoadOptions.PreserveWhitespace);
        }

        /// <summary>
        /// Names by namespace URI, attributes other than declarations, and text, in document order.
        /// </summary>
        private static string Canonical(XElement element)
        {
            // Names print as "{uri}local", so a change of prefix alone leaves the string
            // unchanged, and sorting the attributes hides any reordering; for example <x:b
            // xmlns:x="urn:X1"/> gives "<{urn:X1}b></>". Child elements recurse, text gives its
            // value, and other nodes such as comments give their markup, so a lost comment changes
            // the result.
            return "<" + element.Name
                + string.Concat(element.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()).Select(a => " " + a.Name + "=" + a.Value))
                + ">" + string.Concat(element.Nodes().Select(node => node is XElement child ? Canonical(child) : node is XText text ? text.Value : node.ToString()))
                + "</>";
        }

        private static string[] QualifiedNames(XElement root)
        {
            // Default-namespace elements have no prefix, so they come out as ":local", for example
            // ":worksheet", while w:body stays "w:body".
            return root.DescendantsAndSelf().Select(e => e.GetPrefixOfNamespace(e.Name.Namespace) + ":" + e.Name.LocalName).ToArray();
        }

        private static string RoundTrip(string path)
        {
            var editor = new DocumentEditor(path);
            editor.Parse();
            // The output goes beside the input under a new name, so the input is still there to
            // compare against.
            var output = path + ".out.xml";
            editor.Update(output);
            return output;
        }

        /// <summary>
        /// A sheet, [Content_Types].xml and a .rels (default namespace) and a Word body (many prefixed
        /// namespaces named by mc:Ignorable) come back equivalent, with the same prefixes.
        /// </summary>
        [Fact]
        public void PartsComeBackEquivalent()
        {
            var folder = Packages.NewFolder();
            var sheet = Packages.Decl + "<worksheet xmlns=\"" + NS_SPREADSHEET + "\" xmlns:r=\"" + NS_RELATIONSHIPS + "\""
                + " xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" mc:Ignorable=\"x14ac\""
                + " xmlns:x14ac=\"http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac\">"
                + "<dimension ref=\"A1\"/><sheetData><row r=\"1\" x14ac:dyDescent=\"0.25\"><c r=\"A1\" t=\"s\"><v>0</v></c></row></sheetData>"
                + "<pageSetup orientation=\"portrait\" r:id=\"rId1\"/></worksheet>";
            // wpc is declared but appears only inside the mc:Ignorable value, and o only on a
            // nested v:shape attribute. The body also holds a comment, surrounding whitespace and
            // an escaped ampersand.
            var body = Packages.Decl + "<w:document xmlns:wpc=\"http://schemas.microsoft.com/office/word/2010/wordprocessingCanvas\""
                + " xmlns:mc=\"http://schemas.openxmlformats.org/markup-compatibility/2006\" xmlns:o=\"urn:schemas-microsoft-com:office:office\""
                + " xmlns:r=\"" + NS_RELATIONSHIPS + "\" xmlns:v=\"urn:schemas-microsoft-com:vml\""
                + " xmlns:w14=\"http://schemas.microsoft.com/office/word/2010/wordml\" xmlns:w=\"" + NS_WORDPROCESSING + "\""
                + " xmlns:wps=\"http://schemas.microsoft.com/office/word/2010/wordprocessingShape\" mc:Ignorable=\"w14 wpc\">"
                + "<w:body>\r\n  <!-- note --><w:p w14:paraId=\"1A2B\"><w:r><w:t xml:space=\"preserve\"> a &amp; b </w:t></w:r></w:p>"
                + "<mc:AlternateContent><mc:Choice Requires=\"wps\"><w:r><w:pict><v:shape o:spid=\"s1\"/></w:pict></w:r></mc:Choice>"
                + "<mc:Fallback><w:r/></mc:Fallback></mc:AlternateContent><w:sectPr/></w:body></w:document>";
            var inputs = new[]
            {
                WriteFile(folder, "sheet1.xml", sheet),
                WriteFile(folder, "types.xml", Packages.ContentTypes(Packages.Override("/xl/workbook.xml", "spreadsheetml.sheet.main+xml"))),
                WriteFile(folder, "a.rels", Packages.Rels(Packages.Rel("rId1", "officeDocument", "xl/workbook.xml"))),
                WriteFile(folder, "document.xml", body),
            };

            foreach (var input in inputs)
            {
                var before = Load(input);
                var after = Load(RoundTrip(input));
                // Same elements, attributes, text and comments in the same order, whatever the
                // prefixes.
                Assert.Equal(Canonical(before), Canonical(after));
                // Each element must keep the prefix it had, not only its namespace.
                Assert.Equal(QualifiedNames(before), QualifiedNames(after));
                // Prefixes listed in mc:Ignorable appear only in an attribute value, so the name
                // checks cannot cover them. For the body, "w14 wpc" splits into two prefixes, and
                // each must still resolve to the same URI. Parts without the attribute yield an
                // empty array and skip the loop.
                var ignorable = before.Attribute(XName.Get("Ignorable", "http://schemas.openxmlformats.org/markup-compatibility/2006"));
                foreach (var prefix in ignorable?.Value.Split(' ') ?? new string[0])
                {
                    Assert.Equal(before.GetNamespaceOfPrefix(prefix), after.GetNamespaceOfPrefix(prefix));
                }
            }
        }

        /// <summary>
        /// Nested default-namespace overrides keep their namespaces; a prefix that two URIs used is
        /// renamed for the second, each declared once; a removed element goes with its subtree.
        /// </summary>
        [Fact]
        public void NestedDefaultsAndReusedPrefixes()
        {
            var folder = Packages.NewFolder();
            // x is bound to urn:X1 on the root and rebound to urn:X2 on f. The default namespace
            // moves to urn:C at c and back to urn:A at e, and i is a last sibling that sits
            // outside every override.
            var input = WriteFile(folder, "nested.xml", "<a xmlns=\"urn:A\" xmlns:x=\"urn:X1\"><x:b><c xmlns=\"urn:C\"><d/><e xmlns=\"urn:A\"><x:h/></e></c></x:b>"
                + "<f xmlns:x=\"urn:X2\"><x:g x:attr=\"1\"/></f><i/></a>");

            var editor = new DocumentEditor(input);
            editor.Parse();
            var output = input + ".out.xml";
            editor.Update(output);
            var before = Load(input);
            var after = Load(output);
            Assert.Equal(Canonical(before), Canonical(after));
            // The second URI given the prefix x comes out under the name "x1".
            Assert.Equal("x1", after.Descendants(XName.Get("g", "urn:X2")).Single().GetPrefixOfNamespace("urn:X2"));
            // Default xmlns attributes are in no namespace and are excluded here, so this reads
            // exactly the prefixed declarations, in order.
            Assert.Equal(new[] { "urn:X1", "urn:X2" }, after.Attributes().Where(a => a.IsNamespaceDeclaration && a.Name.Namespace != XNamespace.None).Select(a => a.Value));
            // No element below the root keeps a prefixed declaration, so each one is declared once
            // at the top.
            Assert.Empty(after.Descendants().Attributes().Where(a => a.IsNamespaceDeclaration && a.Name.Namespace != XNamespace.None));

            // The same editor is reused, so the second Update writes the parsed tree with this
            // mark applied over the earlier output.
            editor.GetFirstElementByName("c", "urn:C").IsRemove = true;
            editor.Update(output);
            after = Load(output);
            Assert.Empty(after.Descendants(XName.Get("c", "urn:C")));
            // h lies under e inside c, so its absence shows the whole subtree went with c.
            Assert.Empty(after.Descendants(XName.Get("h", "urn:X1")));
            // The sibling after the removed branch is still written once, in the root's namespace.
            Assert.Single(after.Elements(XName.Get("i", "urn:A")));
        }

        /// <summary>
        /// The program's own edits come out as made: a first child with a namespaced attribute
        /// (settings), a new text value (app.xml), a removed and an appended entry (content types),
        /// an element inserted after another (workbook).
        /// </summary>
        [Fact]
        public void ProgramEditsComeOutAsMade()
        {
            var folder = Packages.NewFolder();
            var docx = Packages.Docx("");
            var settingsPath = WriteFile(folder, "settings.xml", docx["word/settings.xml"]);
            var settings = new SettingsFile(settingsPath);
            settings.SetReadOnlyRecommended();
            settings.SaveIfEdit();
            var first = Load(settingsPath).Elements().First();
            Assert.Equal(XName.Get("writeProtection", NS_WORDPROCESSING), first.Name);
            Assert.Equal("1", (string)first.Attribute(XName.Get("recommended", NS_WORDPROCESSING)));
            // The raw text shows that the document's own w prefix was reused rather than a
            // generated one.
            Assert.Contains("<w:writeProtection w:recommended=\"1\"", File.ReadAllText(settingsPath));

            var appPath = WriteFile(folder, "app.xml", docx["docProps/app.xml"]);
            var app = new DocPropsAppFile(appPath);
            app.SetDocSecurity(2);
            app.SaveIfEdit();
            Assert.Equal("2", Load(appPath).Element(XName.Get("DocSecurity", NS_EXTENDED_PROPERTIES)).Value);

            var typesPath = WriteFile(folder, "types.xml", docx["[Content_Types].xml"]);
            var types = new ContentTypesFile(typesPath);
            types.RemovePart("/word/settings.xml");
            types.RegisterExtension(".jpeg", "image/jpeg");
            types.SaveIfEdit();
            var typesXml = Load(typesPath);
            // PartName is an unqualified attribute, so the plain name finds it.
            Assert.DoesNotContain(typesXml.Elements(), e => (string)e.Attribute("PartName") == "/word/settings.xml");
            Assert.Equal("image/jpeg", (string)typesXml.Elements(XName.Get("Default", NS_CONTENT_TYPES)).Last().Attribute("ContentType"));
            // The ".jpeg" argument is written as Extension="jpeg", and the new Default comes after
            // the existing ones.
            Assert.Contains("<Default Extension=\"jpeg\" ContentType=\"image/jpeg\" />", File.ReadAllText(typesPath));

            var xlsx = Packages.Xlsx("");
            var workbookPath = WriteFile(folder, "workbook.xml", xlsx["xl/workbook.xml"]);
            // The workbook text and its relationships file are each written separately, and Parse
            // runs before the edit.
            var workbook = new WorkbookFile(null, workbookPath, WriteFile(folder, "workbook.xml.rels", xlsx["xl/_rels/workbook.xml.rels"]));
            workbook.Parse();
            workbook.SetReadOnlyRecommended();
            workbook.SaveIfEdit();
            var names = Load(workbookPath).Elements().Select(e => e.Name.LocalName).ToArray();
            // fileSharing sits directly after fileVersion, and the full child list shows that
            // nothing else moved or was added.
            Assert.Equal(new[] { "fileVersion", "fileSharing", "workbookPr", "sheets" }, names);
            Assert.Equal("1", (string)Load(workbookPath).Element(XName.Get("fileSharing", NS_SPREADSHEET)).Attribute("readOnlyRecommended"));
        }
    }
}
