using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using OptiOpenXML.OXMLFile;
using Xunit;
using static OptiOpenXML.OXMLFile.OXMLConst;

namespace OptiOpenXML.Tests
{
    /// <summary>
    /// The spreadsheet clean-up options, run through XlsxFile on a workbook with values, formulas
    /// (plain and already shared), trailing empty and bordered cells, a selection, printer settings
    /// and a calculation chain.
    /// </summary>
    public class WorksheetTests
    {
        private static readonly XNamespace x = NS_SPREADSHEET;

        private const string Sheet =
            "<dimension ref=\"A1:H9\"/>"
            + "<sheetViews><sheetView tabSelected=\"1\" workbookViewId=\"0\"><selection activeCell=\"B2\" sqref=\"B2\"/></sheetView></sheetViews>"
            + "<sheetData>"
            + "<row r=\"1\" spans=\"1:8\"><c r=\"A1\"><v>1</v></c><c r=\"B1\"><v>2</v></c><c r=\"C1\"/>"
            + "<c r=\"D1\"><f t=\"shared\" ref=\"D1:D3\" si=\"0\">A1*2</f><v>2</v></c><c r=\"F1\" s=\"1\"/></row>"
            + "<row r=\"2\"><c r=\"A2\"><f>A1+1</f><v>2</v></c><c r=\"B2\"><f>B1+1</f><v>3</v></c><c r=\"D2\"><f t=\"shared\" si=\"0\"/><v>4</v></c><c r=\"H2\"/></row>"
            + "<row r=\"3\"><c r=\"A3\"><f>A2+1</f><v>3</v></c><c r=\"B3\"><f>B2+1</f><v>4</v></c><c r=\"C3\"/><c r=\"D3\"><f t=\"shared\" si=\"0\"/><v>6</v></c></row>"
            + "<row r=\"5\"><c r=\"A5\"/></row>"
            + "<row r=\"7\"><c r=\"D7\" s=\"1\"/></row>"
            + "<row r=\"9\"><c r=\"A9\"/></row>"
            + "</sheetData>"
            + "<pageMargins left=\"0.7\" right=\"0.7\" top=\"0.75\" bottom=\"0.75\" header=\"0.3\" footer=\"0.3\"/>"
            + "<pageSetup orientation=\"portrait\" r:id=\"rId1\"/>";

        private static Dictionary<string, string> Workbook(string sheet = Sheet)
        {
            var parts = Packages.Xlsx(sheet, Packages.Rel("rId1", "printerSettings", "../printerSettings/printerSettings1.bin"));
            parts["[Content_Types].xml"] = Packages.ContentTypes(
                Packages.Override("/xl/workbook.xml", "spreadsheetml.sheet.main+xml"),
                Packages.Override("/xl/worksheets/sheet1.xml", "spreadsheetml.worksheet+xml"),
                Packages.Override("/xl/styles.xml", "spreadsheetml.styles+xml"),
                Packages.Override("/xl/calcChain.xml", "spreadsheetml.calcChain+xml"));
            parts["xl/_rels/workbook.xml.rels"] = Packages.Rels(
                Packages.Rel("rId1", "worksheet", "worksheets/sheet1.xml"),
                Packages.Rel("rId2", "styles", "styles.xml"),
                Packages.Rel("rId3", "calcChain", "calcChain.xml"));
            parts["xl/calcChain.xml"] = Packages.Decl + "<calcChain xmlns=\"" + NS_SPREADSHEET + "\"><c r=\"A2\" i=\"1\"/><c r=\"B2\"/></calcChain>";
            parts["xl/printerSettings/printerSettings1.bin"] = "printer";
            return parts;
        }

        /// <summary>
        /// Optimizes the workbook with the Excel options set by the caller; gives the saved package.
        /// </summary>
        private static Dictionary<string, string> Optimize(Action<ExcelParam> set, string sheet = Sheet)
        {
            var path = Packages.Write(Path.Combine(Packages.NewFolder(), "book.xlsx"), Workbook(sheet));
            var options = new OptiOptions();
            options.outputFile.suffix = "_out";
            set(options.excel);
            using (var file = OpenXMLFile.Open(path))
            {
                file.ExtractToTemp(new ProgressCallback());
                file.LoadToMemory(1, new ProgressCallback());
                Assert.True(file.Optimize(false, options, new L2ProgressCallback(), new ParallelOptions(), out var result));
                return Packages.Read(result.OutputFilePath);
            }
        }

        private static XElement SheetXml(Dictionary<string, string> parts)
        {
            return Packages.Xml(parts, "xl/worksheets/sheet1.xml");
        }

        /// <summary>
        /// Each cell as its reference, style, formula (attributes and text) and value.
        /// </summary>
        private static string[] Cells(XElement sheet)
        {
            return sheet.Descendants(x + "c").Select(c => string.Join("|", (string)c.Attribute("r"), (string)c.Attribute("s"),
                string.Concat(c.Elements(x + "f").Select(f => string.Concat(f.Attributes().Select(a => a.Name + "=" + a.Value + ";")) + f.Value)),
                (string)c.Element(x + "v"))).ToArray();
        }

        private static string[] Rows(XElement sheet)
        {
            return sheet.Descendants(x + "row").Select(row => (string)row.Attribute("r")).ToArray();
        }

        /// <summary>
        /// With only the active-cell option the selection goes and every cell, value and formula
        /// stays as it was; the calculation chain goes in any case, with its relationship and
        /// content type.
        /// </summary>
        [Fact]
        public void ClearActiveCellKeepsEveryCell()
        {
            var parts = Optimize(excel => excel.ClearActiveCell = true);
            var sheet = SheetXml(parts);

            Assert.Empty(sheet.Descendants(x + "selection"));
            Assert.Single(sheet.Descendants(x + "sheetView"));
            Assert.Equal(Cells(SheetXml(Workbook())), Cells(sheet));
            Assert.Equal(Rows(SheetXml(Workbook())), Rows(sheet));
            Assert.NotNull(sheet.Element(x + "dimension"));

            Assert.False(parts.ContainsKey("xl/calcChain.xml"));
            Assert.DoesNotContain("calcChain", parts["xl/_rels/workbook.xml.rels"]);
            Assert.DoesNotContain("calcChain", parts["[Content_Types].xml"]);
            Assert.True(parts.ContainsKey("xl/printerSettings/printerSettings1.bin"));
        }

        /// <summary>
        /// Empty cells and rows past the last value go; with leaveBorderdCell the bordered cells set
        /// the extent instead. The dimension goes either way.
        /// </summary>
        [Fact]
        public void RemoveBlankCellsAtEnd()
        {
            var bordered = SheetXml(Optimize(excel => excel.RemoveBlankCellAtEnd = true));
            Assert.Null(bordered.Element(x + "dimension"));
            Assert.Equal(new[] { "1", "2", "3", "5", "7" }, Rows(bordered));
            Assert.Equal(new[] { "A1", "B1", "C1", "D1", "F1", "A2", "B2", "D2", "A3", "B3", "C3", "D3", "A5", "D7" },
                bordered.Descendants(x + "c").Select(c => (string)c.Attribute("r")));

            var values = SheetXml(Optimize(excel => { excel.RemoveBlankCellAtEnd = true; excel.LeaveBorderdCell = false; }));
            Assert.Null(values.Element(x + "dimension"));
            Assert.Equal(new[] { "1", "2", "3" }, Rows(values));
            Assert.Equal(new[] { "A1", "B1", "C1", "D1", "A2", "B2", "D2", "A3", "B3", "C3", "D3" },
                values.Descendants(x + "c").Select(c => (string)c.Attribute("r")));
            Assert.Equal(Cells(SheetXml(Workbook())).Where(c => !c.StartsWith("F1") && !c.StartsWith("H2") && !c.StartsWith("A5") && !c.StartsWith("D7") && !c.StartsWith("A9")),
                Cells(values));
        }

        /// <summary>
        /// Equal relative formulas in adjacent cells become one shared formula while a formula that
        /// was already shared keeps its range; removing formulas keeps the values. A table reference,
        /// a closing string, a long name that ends in digits and a function whose name ends in digits
        /// come out as written, and only the formulas that really are the same are shared.
        /// </summary>
        [Fact]
        public void OptimizeAndRemoveFormulas()
        {
            var optimized = Cells(SheetXml(Optimize(excel => excel.OptimizeFormula = true)));
            Assert.Equal(new[]
            {
                "A1|||1", "B1|||2", "C1|||",
                "D1||t=shared;ref=D1:D3;si=0;A1*2|2", "F1|1||",
                "A2||t=shared;ref=A2:B3;si=1;A1+1|2", "B2||t=shared;si=1;|3", "D2||t=shared;si=0;|4", "H2|||",
                "A3||t=shared;si=1;|3", "B3||t=shared;si=1;|4", "C3|||", "D3||t=shared;si=0;|6",
                "A5|||", "D7|1||", "A9|||",
            }, optimized);

            var names = Cells(SheetXml(Optimize(excel => excel.OptimizeFormula = true, "<sheetData>"
                + "<row r=\"1\"><c r=\"A1\"><v>1</v></c><c r=\"B1\"><f>SUM(Table1[Col1])+A1</f><v>1</v></c><c r=\"C1\" t=\"str\"><f>A1&amp;\"x\"</f><v>1x</v></c></row>"
                + "<row r=\"2\"><c r=\"B2\"><f>JANUARY1+A2</f><v>1</v></c><c r=\"C2\"><f>LOG10(A2)</f><v>0</v></c></row>"
                + "<row r=\"3\"><c r=\"B3\"><f>JANUARY2+A3</f><v>1</v></c><c r=\"C3\"><f>LOG10(A3)</f><v>0</v></c></row></sheetData>")));
            Assert.Equal(new[]
            {
                "A1|||1", "B1||SUM(Table1[Col1])+A1|1", "C1||A1&\"x\"|1x",
                "B2||JANUARY1+A2|1", "C2||t=shared;ref=C2:C3;si=0;LOG10(A2)|0",
                "B3||JANUARY2+A3|1", "C3||t=shared;si=0;|0",
            }, names);

            var removed = SheetXml(Optimize(excel => excel.RemoveFormula = true));
            Assert.Empty(removed.Descendants(x + "f"));
            Assert.Equal(new[] { "1", "2", "2", "2", "3", "4", "3", "4", "6" }, removed.Descendants(x + "v").Select(v => v.Value));
        }

        /// <summary>
        /// The printer settings go with pageSetup's reference and the relationship, so the package
        /// names no part that it no longer holds.
        /// </summary>
        [Fact]
        public void RemovePrinterSettings()
        {
            var parts = Optimize(excel => excel.RemovePrinterSettings = true);
            var pageSetup = SheetXml(parts).Element(x + "pageSetup");

            Assert.Equal("portrait", (string)pageSetup.Attribute("orientation"));
            Assert.Null(pageSetup.Attribute(XName.Get("id", NS_RELATIONSHIPS)));
            Assert.False(parts.ContainsKey("xl/printerSettings/printerSettings1.bin"));
            Assert.DoesNotContain("printerSettings", parts["xl/worksheets/_rels/sheet1.xml.rels"]);
        }
    }
}
