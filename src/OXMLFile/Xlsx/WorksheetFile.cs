/*
 * Loads a spreadsheet worksheet part and collects its picture elements, and its OLE object
 * elements that carry a relationship id, for the caller. The sheetData subtree is not parsed into
 * nodes: the SheetDataElement made by CreateSheetDataElement buffers it in an XmlMemory and
 * records the last row and column that hold a value or a bordered empty cell. OptimizeWorksheet
 * must run after ParseXmlFile. It removes selections, the dimension element and printer settings
 * directly, and only sets flags on the SheetDataElement. The trimming of trailing blank cells and
 * the removal or merging of formulas happen later, when Write streams the buffer out. Static
 * helpers convert between column letters and 1-based column numbers.
 */
using XMLEditor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace OptiOpenXML.OXMLFile.Xlsx
{
    /// <summary>
    /// A worksheet part with its relationships, tied to a table of bordered cell styles.
    /// </summary>
    class WorksheetFile : XmlRelsFile
    {
        /// <summary>
        /// Indexed by a cell's s (style index) attribute; a set bit makes an empty cell with that
        /// style count toward the bordered extent in ReadChildren.
        /// </summary>
        BitArray borderdCellXfs;

        /// <summary>
        /// The same BitArray is handed to the SheetDataElement that CreateSheetDataElement builds
        /// for this sheet.
        /// </summary>
        public WorksheetFile(OpenXMLFile oXmlFile, string xmlFileName, string relsFileName, BitArray borderdCellXfs)
            : base(oXmlFile, xmlFileName, relsFileName)
        {
            this.borderdCellXfs = borderdCellXfs;
        }

        protected override DocumentEditor ParseXmlFile(string filename, List<OXMLPicture> pictures, List<OLEObject> objects)
        {
            // The custom option routes sheetData to CreateSheetDataElement, so that element's
            // content goes to SheetDataElement.ReadChildren instead of the generic node tree.
            var edit = new DocumentEditor(filename, new CustomOption("sheetData", OXMLConst.NS_SPREADSHEET, CreateSheetDataElement));
            edit.Parse();

            // Runs over the elements after Parse, so the pictures and objects lists end up holding
            // wrappers around elements of the returned editor.
            edit.ForEachElement(elem =>
            {
                if (elem.ElementEquals("picture", OXMLConst.NS_SPREADSHEET))
                {
                    pictures.Add(new RIdPicture(this, elem));
                }
                else if (elem.ElementEquals("oleObject", OXMLConst.NS_SPREADSHEET))
                {
                    var id = elem.GetAttribute("id", OXMLConst.NS_RELATIONSHIPS);
                    // oleObject elements without an r:id are left out of the objects list.
                    if (id != null)
                        objects.Add(new XlsxOLEObject(this, elem));
                }
            });

            return edit;
        }

        /// <summary>
        /// Factory called by DocumentEditor when it meets sheetData; the parent is kept so Document
        /// and IsRemoveNested can defer to it.
        /// </summary>
        private IElement2 CreateSheetDataElement(DocumentEditor doc, IElement parent)
        {
            return new SheetDataElement(parent, borderdCellXfs);
        }

        /// <summary>
        /// Holds the sheetData content as a compact XmlMemory buffer and exposes no child nodes.
        /// ReadChildren fills the buffer and measures the extents, and Write replays it while
        /// applying the flags that OptimizeWorksheet sets.
        /// </summary>
        class SheetDataElement : AbstractElement
        {
            private BitArray borderdCellXfs;

            /// <summary>
            /// These four flags start false; with all of them false, Write copies the buffer
            /// through unchanged.
            /// </summary>
            public bool removeBlankCellAtEnd;
            public bool leaveBorderdCell;
            public bool optimizeFormula;
            public bool removeFormula;

            private XmlMemory xml;

            /// <summary>
            /// Row numbers come from the row r attribute and column numbers from ParseCol, both
            /// 1-based; all four start at 0 and only grow.
            /// </summary>
            public int lastValueRow;
            public int lastValueCol;
            public int lastBorderRow;
            public int lastBorderCol;

            private readonly IElement parent;

            public SheetDataElement(IElement parent, BitArray borderdCellXfs)
            {
                this.parent = parent;
                this.borderdCellXfs = borderdCellXfs;
            }

            public override DocumentEditor Document => Parent.Document;
            public override IElement Parent => parent;

            public override IEnumerable<INode> Children => nullnodes;

            /// <summary>
            /// Reads from the sheetData start tag up to its matching end tag and copies every node
            /// into xml. Each non-empty c raises the value extent. An empty c raises the bordered
            /// extent only when its style bit is set. Returning true tells the editor that the
            /// children have been consumed.
            /// </summary>
            public override bool ReadChildren(XmlReader r)
            {
                DebugUtils.Measuring();
                xml = new XmlMemory();

                using(var w = xml.OpenWriter())
                {
                    // Atomizing these strings in the reader's NameTable lets the row attribute
                    // loop below compare names by reference instead of by content.
                    short colName = w.RegisterName("c", OXMLConst.NS_SPREADSHEET);
                    short rowName = w.RegisterName("row", OXMLConst.NS_SPREADSHEET);
                    string spans = r.NameTable.Add("spans");
                    string empty = r.NameTable.Add("");
                    string rIndex = r.NameTable.Add("r");

                    // Holds the r value of the enclosing row, so each cell's row number is known
                    // without parsing its own address.
                    int curRow = -1;

                    bool sheetDataEnded = false;
                    int sheetDataDepth = r.Depth;
                    while (!sheetDataEnded && r.Read())
                    {
                        var nodeType = r.NodeType;
                        switch (nodeType)
                        {
                            case XmlNodeType.Element:
                                // Read before moving onto attributes, because IsEmptyElement
                                // reports false while the reader sits on an attribute and the row
                                // branch moves there.
                                bool isEmptyNode = r.IsEmptyElement;
                                short registerName = w.RegisterName(r.LocalName, r.NamespaceURI);
                                if (registerName == colName)
                                {
                                    // An empty c has no value child, so it only matters when its
                                    // style index marks it as bordered.
                                    if (isEmptyNode)
                                    {
                                        string szValue = r.GetAttribute("s");
                                        if (szValue != null && borderdCellXfs[int.Parse(szValue)])
                                        {
                                            // For example, r="C5" gives col 3, which is combined
                                            // with curRow taken from the enclosing row.
                                            int col = WorksheetFile.ParseCol(r.GetAttribute("r"));
                                            if (lastBorderRow < curRow) lastBorderRow = curRow;
                                            if (lastBorderCol < col) lastBorderCol = col;
                                        }
                                    }
                                    else
                                    {
                                        int col = WorksheetFile.ParseCol(r.GetAttribute("r"));
                                        if (lastValueRow < curRow) lastValueRow = curRow;
                                        if (lastValueCol < col) lastValueCol = col;
                                    }
                                    w.WriteStartElement(registerName);
                                    w.WriteAttributes(r);
                                }
                                else if (registerName == rowName)
                                {
                                    w.WriteStartElement(registerName);
                                    if (r.MoveToFirstAttribute())
                                    {
                                        do
                                        {
                                            // Drops the spans attribute of a row and copies every
                                            // other attribute; the r attribute is also stored, so
                                            // row r="7" sets curRow to 7.
                                            if ((object)spans != (object)r.LocalName || (object)empty != (object)r.NamespaceURI)
                                            {
                                                if ((object)rIndex == (object)r.LocalName && (object)empty == (object)r.NamespaceURI)
                                                {
                                                    curRow = int.Parse(r.GetAttribute("r"));
                                                }
                                                short attrIndex = w.RegisterName(r.LocalName, r.NamespaceURI);
                                                w.WriteAttribute(attrIndex, r.Value);
                                            }
                                        }
                                        while (r.MoveToNextAttribute());
                                    }
                                }
                                else
                                {
                                    w.WriteStartElement(registerName);
                                    w.WriteAttributes(r);
                                }

                                // An empty source element produces no EndElement node, so its
                                // buffered element is closed here.
                                if (isEmptyNode)
                                {
                                    w.WriteEndElement();
                                }
                                break;
                            case XmlNodeType.EndElement:
                                // An end tag at the starting depth closes sheetData itself; the
                                // extra Read leaves the caller's reader just past it, and the tag
                                // is not buffered.
                                if (r.Depth == sheetDataDepth)
                                {
                                    r.Read();
                                    sheetDataEnded = true;
                                }
                                else
                                {
                                    w.WriteEndElement();
                                }
                                break;
                            default:
                                // Text, whitespace and other nodes, such as the formula and value
                                // text inside cells, are copied as they are.
                                w.WriteNode(r);
                                break;
                        }
                    }
                }

                // Makes the bordered extent at least the value extent, so choosing it in Write
                // never trims further than the value extent would.
                if (lastBorderRow < lastValueRow) lastBorderRow = lastValueRow;
                if (lastBorderCol < lastValueCol) lastBorderCol = lastValueCol;

                return true;
            }

            /// <summary>
            /// Returns list[index], or null when the index is at or past the end of the list.
            /// </summary>
            FormulaRef GetOrNull(List<FormulaRef> list, int index)
            {
                if (list.Count > index)
                {
                    return list[index];
                }
                return null;
            }

            /// <summary>
            /// Writes nothing when removed, and only the start and end tags when nothing was
            /// buffered. Otherwise it makes up to two passes over the buffer. The first pass runs
            /// only for optimizeFormula without removeFormula and groups and merges formulas into
            /// flist. The second pass copies the buffer while trimming trailing blanks and dropping
            /// or rewriting f elements.
            /// </summary>
            public override void Write(XmlWriter w)
            {
                if (IsRemove)
                {
                    return;
                }

                if (xml == null)
                {
                    WriteStartElementAndAttributes(w);
                    w.WriteEndElement();
                    return;
                }

                DebugUtils.Measuring();
                WriteStartElementAndAttributes(w);

                // Buffered names are compared by these integer indices rather than by strings.
                int rowNameIdx = xml.GetNameIndex("row", OXMLConst.NS_SPREADSHEET);
                int colNameIdx = xml.GetNameIndex("c", OXMLConst.NS_SPREADSHEET);
                int fNameIdx = xml.GetNameIndex("f", OXMLConst.NS_SPREADSHEET);
                int rAttrIdx = xml.GetNameIndex("r", "");
                int tAttrIdx = xml.GetNameIndex("t", "");
                int siAttrIdx = xml.GetNameIndex("si", "");
                int refAttrIdx = xml.GetNameIndex("ref", "");

                Dictionary<long, FormulaRef> flist = null;

                // removeFormula wins over optimizeFormula: the merge pass is skipped and the
                // second pass drops every f.
                if (optimizeFormula && !removeFormula)
                {
                    // Groups formulas by the text FormulaUtils.ToFormulaR1C1 returns for the
                    // formula at its own cell; only entries in the same group are candidates for
                    // merging.
                    var eqfrags = new Dictionary<string, List<FormulaRef>>();

                    using(var r = xml.OpenReader())
                    {
                        // Maps a shared formula's si to the FormulaRef of the cell carrying its
                        // ref and text, so the other members of that share can extend it.
                        var sCells = new Dictionary<string, FormulaRef>();
                        string refr = null;
                        while (r.Read())
                        { 
                            if (r.NodeType == XmlNodeType.Element)
                            { 
                                if (r.NameIndex == colNameIdx)
                                { 
                                    // Remembers the address of the enclosing cell, because f is
                                    // nested inside c and carries no address of its own.
                                    refr = r.GetAttribute(rAttrIdx);
                                }
                                else if (r.NameIndex == fNameIdx)
                                { 
                                    string formulaType = r.GetAttribute(tAttrIdx);
                                    if (formulaType == null || formulaType == "normal")
                                    {
                                        ParseColRow(refr, out int col0, out int row0);
                                        // Steps onto the text child so r.Value returns the formula
                                        // text.
                                        r.Read();
                                        bool useOtherSheet;
                                        string formula = r.Value;
                                        string eqIndex = FormulaUtils.ToFormulaR1C1(row0, col0, formula, out useOtherSheet);
                                        if (!eqfrags.TryGetValue(eqIndex, out var list))
                                        {
                                            list = new List<FormulaRef>();
                                            eqfrags.Add(eqIndex, list);
                                        }
                                        list.Add(new FormulaRef(formula, useOtherSheet, row0, col0));
                                    } 
                                    else if (formulaType == "shared")
                                    {
                                        ParseColRow(refr, out int col, out int row);
                                        string  si = r.GetAttribute(siAttrIdx);
                                        string range = r.GetAttribute(refAttrIdx);
                                        // Only the cell with ref carries the formula text. Other
                                        // members have just si and are added to the master's
                                        // rectangle, so a master at B2 (si="0") plus a member at
                                        // B3 gives rows 2 to 3.
                                        if (range != null)
                                        {
                                            r.Read();
                                            bool useOtherSheet;
                                            string formula = r.Value;
                                            string eqIndex = FormulaUtils.ToFormulaR1C1(row, col, formula, out useOtherSheet);
                                            if (!eqfrags.TryGetValue(eqIndex, out var list))
                                            {
                                                list = new List<FormulaRef>();
                                                eqfrags.Add(eqIndex, list);
                                            }
                                            var fr = new FormulaRef(formula, useOtherSheet, row, col);
                                            list.Add(fr);
                                            sCells.Add(si, fr);
                                        }
                                        else
                                        {
                                            sCells[si].AddCell(row, col);
                                        }
                                    } 
                                }
                            }
                        }
                    }

                    // Maps each packed row and column key from FormulaRef.RowCol to the rectangle
                    // that will write that cell's formula.
                    flist = new Dictionary<long, FormulaRef>();

                    // Repeats until a full sweep merges nothing. A later entry a is folded into an
                    // earlier entry b when a starts just right of b with the same row span, or
                    // just below b with the same column span. For example, b at C1 and a at C2
                    // make b cover C1:C2, and a is set to null. Entries that refer to other sheets
                    // are never merged.
                    foreach (var list in eqfrags.Values)
                    {
                        bool found;
                        do
                        {
                            found = false;
                            for (int i = 1; i < list.Count; i++)
                            {
                                var a = list[i];
                                if (a == null || a.useOtherSheet) continue;

                                for (int j = 0; j < i; j++)
                                {
                                    var b = list[j];
                                    if (b == null || b.useOtherSheet) continue;

                                    if (a.c1 - 1 == b.c2 && a.r1 == b.r1 && a.r2 == b.r2)
                                    {
                                        b.c2 = a.c2;
                                        b.cells.AddRange(a.cells);
                                        list[i] = null;
                                        found = true;
                                        break;
                                    }
                                    else if (a.r1 - 1 == b.r2 && a.c1 == b.c1 && a.c2 == b.c2)
                                    {
                                        b.r2 = a.r2;
                                        b.cells.AddRange(a.cells);
                                        list[i] = null;
                                        found = true;
                                        break;
                                    }
                                }
                            }
                        }
                        while (found);

                        // Each surviving rectangle gets its text rewritten once by
                        // FormulaUtils.OptimizeFormula, and every cell it covers points to it in
                        // flist.
                        foreach(var item in list)
                        {
                            if (item == null) continue;

                            item.formulaA1 = FormulaUtils.OptimizeFormula(item.formulaA1);

                            foreach (var cell in item.cells)
                            {
                                flist.Add(cell, item);
                            }
                        }
                    }
                }

                // The trimming limit is the bordered extent when leaveBorderdCell is set and the
                // value extent otherwise.
                int lastBorderRow;
                int lastBorderCol;
                if (leaveBorderdCell)
                {
                    lastBorderRow = this.lastBorderRow;
                    lastBorderCol = this.lastBorderCol;
                }
                else
                {
                    lastBorderRow = this.lastValueRow;
                    lastBorderCol = this.lastValueCol;
                }

                using (var r = xml.OpenReader())
                {
                    // curRow and curColumn follow the current row and cell, so an f element can be
                    // looked up in flist by its position.
                    int curRow = 0;
                    int curColumn = 0;
                    // Counter for the si values handed out to merged shared groups, starting at 0
                    // in each Write.
                    int fNum = 0;
                    while (r.Read())
                    {
                        if (r.NodeType == XmlNodeType.Element)
                        {
                            if (r.NameIndex == colNameIdx)
                            {
                                curColumn = ParseCol(r.GetAttribute(rAttrIdx));
                                // With removeBlankCellAtEnd, every c is handled here and continues
                                // before the formula branch. Only an empty cell past the limit is
                                // skipped, so with limit 5 an empty F3 is dropped while an empty
                                // D3 or any cell with content is kept.
                                if (removeBlankCellAtEnd)
                                {
                                    if (r.IsEmptyElement && curColumn > lastBorderCol)
                                    { 
                                        r.SkipElement();
                                        continue;
                                    }
                                    else
                                    {
                                        r.WriteNodeTo(w);
                                        continue;
                                    }
                                }
                            }
                            else if (r.NameIndex == rowNameIdx)
                            {
                                // A row past the limit is skipped together with all of its cells;
                                // with limit 10, row 11 is dropped.
                                curRow = int.Parse(r.GetAttribute(rAttrIdx));
                                if (removeBlankCellAtEnd)
                                {
                                    if (curRow > lastBorderRow)
                                    {
                                        r.SkipElement();
                                        continue;
                                    }
                                    else
                                    {
                                        r.WriteNodeTo(w);
                                        continue;
                                    }
                                }
                            }
                            else if (r.NameIndex == fNameIdx)
                            {
                                // Only the f element goes; the cell's other children, such as its
                                // cached value, pass through.
                                if (removeFormula)
                                { 
                                    r.SkipElement();
                                    continue;
                                } 
                                else if (optimizeFormula)
                                {
                                    string formulaType = r.GetAttribute(tAttrIdx);
                                    // Formulas with other t values are not in flist and fall
                                    // through to the plain copy below.
                                    if (formulaType == null || formulaType == "shared" || formulaType == "normal") 
                                    {
                                        // The key packs curRow and curColumn in the same way
                                        // FormulaRef does, so it finds the rectangle registered
                                        // for this cell.
                                        var fr = flist[FormulaRef.RowCol(curRow, curColumn)];

                                        r.WriteStartElementTo(w);
                                        // For a multi-cell rectangle, the first of its cells met
                                        // in document order assigns the next fNum as si and writes
                                        // ref and the formula text. Later cells write only
                                        // t="shared" and that si, with no text. Existing t, ref
                                        // and si attributes are replaced, other attributes are
                                        // copied, and any of the three that were missing are
                                        // appended.
                                        if (fr.IsShare)
                                        {
                                            bool writeSi;
                                            if (fr.si == null)
                                            {
                                                fr.si = (fNum++).ToString();
                                                writeSi = true;
                                            }
                                            else
                                            {
                                                writeSi = false;
                                            }
                                            bool writeT = false;
                                            bool writeRef = false;
                                            bool writeSi2 = false;
                                            foreach (var at in r.Attributes)
                                            {
                                                if (at.NameIndex == tAttrIdx)
                                                {
                                                    w.WriteAttributeString("t", "shared");
                                                    writeT = true;
                                                }
                                                else if (at.NameIndex == refAttrIdx)
                                                {
                                                    if (writeSi) w.WriteAttributeString("ref", fr.Range);
                                                    writeRef = true;
                                                }
                                                else if (at.NameIndex == siAttrIdx)
                                                {
                                                    w.WriteAttributeString("si", fr.si);
                                                    writeSi2 = true;
                                                }
                                                else
                                                {
                                                    r.WriteAttributeTo(w, at);
                                                }
                                            }
                                            if (!writeT)
                                            {
                                                w.WriteAttributeString("t", "shared");
                                            }
                                            if (!writeRef && writeSi)
                                            {
                                                w.WriteAttributeString("ref", fr.Range);
                                            }
                                            if (!writeSi2)
                                            {
                                                w.WriteAttributeString("si", fr.si);
                                            }
                                            if (writeSi)
                                            {
                                                w.WriteString(fr.formulaA1);
                                            }
                                            w.WriteEndElement();
                                        }
                                        else
                                        {
                                            // A rectangle of a single cell is written as a plain
                                            // formula: t, ref and si are dropped and the optimized
                                            // text is written.
                                            foreach (var at in r.Attributes)
                                            {
                                                if (at.NameIndex != tAttrIdx && at.NameIndex != refAttrIdx && at.NameIndex != siAttrIdx)
                                                {
                                                    r.WriteAttributeTo(w, at);
                                                }
                                            }
                                            w.WriteString(fr.formulaA1);
                                            w.WriteEndElement();
                                        }
                                        // Skips the original f and its text, since a replacement
                                        // has already been written.
                                        r.SkipElement();
                                        continue;
                                    }
                                }
                            }
                            // Any other element, including a row or cell when trimming is off, is
                            // copied by WriteNodeTo.
                            r.WriteNodeTo(w);
                        }
                        else
                        {
                            r.WriteNodeTo(w);
                        }
                    }
                }

                w.WriteEndElement();
            }

            public override bool IsRemove { get; set; }
            /// <summary>
            /// True when this element or any ancestor is marked for removal.
            /// </summary>
            public override bool IsRemoveNested
            {
                get
                {
                    if (IsRemove) return true;
                    return Parent.IsRemoveNested;
                }
            }

            /// <summary>
            /// The buffered content is not exposed as nodes, so the count is 0 and the tree-editing
            /// methods below throw.
            /// </summary>
            public override int ChildrenCount => 0;

            public override void SetChildren(List<INode> children)
            {
                throw new NotSupportedException();
            }

            public override void InsertBefore(INode newChild, INode refNode)
            {
                throw new NotSupportedException();
            }

            public override void InsertAfter(INode newChild, INode refNode)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// A rectangle of cells, r1..r2 by c1..c2, that share one formula. Cells lists every packed
        /// cell key it covers, and si stays null until Write assigns one.
        /// </summary>
        private class FormulaRef
        {
            public string si;
            public string formulaA1;
            public bool useOtherSheet;
            public int r1, c1;
            public int r2, c2;
            public List<long> cells = new List<long>();

            /// <summary>
            /// Starts as a one-cell rectangle holding only its own cell.
            /// </summary>
            public FormulaRef(string formulaA1, bool useOtherSheet, int r, int c)
            {
                this.formulaA1 = formulaA1;
                this.useOtherSheet = useOtherSheet;
                this.r1 = r;
                this.c1 = c;
                this.r2 = r;
                this.c2 = c;
                cells.Add(RowCol(r, c));
            }

            /// <summary>
            /// Widens the rectangle just enough to include the cell and records it. Because r1 is
            /// at most r2, one of the two row checks covers each case, and likewise for columns.
            /// </summary>
            public void AddCell(int r, int c)
            {
                if (r2 < r)
                {
                    r2 = r;
                }
                else if (r1 > r)
                {
                    r1 = r;
                }
                if (c2 < c)
                {
                    c2 = c;
                }
                else if (c1 > c)
                {
                    c1 = c;
                }
                cells.Add(RowCol(r, c));
            }

            /// <summary>
            /// Puts the row in the upper 32 bits and the column in the lower 32; row 3, column 2
            /// gives 12884901890.
            /// </summary>
            public static long RowCol(int row, int col)
            {
                return (((long)row) << 32) | col;
            }

            /// <summary>
            /// True when the rectangle spans more than one cell.
            /// </summary>
            public bool IsShare { get { return this.r1 != this.r2 || this.c1 != this.c2; } }
            /// <summary>
            /// Builds the A1 range from the corners; c1=2, r1=3, c2=4, r2=5 gives "B3:D5".
            /// </summary>
            public string Range
            {
                get
                {
                    var sb = new StringBuilder();
                    sb.Append(WorksheetFile.ToRange(this.c1, this.r1));
                    sb.Append(':');
                    sb.Append(WorksheetFile.ToRange(this.c2, this.r2));
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// True when any option that OptimizeWorksheet acts on is set; leaveBorderdCell only
        /// changes how trimming works, so it is not checked here.
        /// </summary>
        public static bool IsOptimizeWorksheetOption(OptiOptions options) { 
            ExcelParam excel = options.excel;
            return excel.clearActiveCell || excel.removeBlankCellAtEnd || excel.optimizeFormula || excel.removeFormula || excel.removePrinterSettings;
        }

        /// <summary>
        /// Applies the worksheet options to the parsed editor. Selections, dimension and printer
        /// settings are removed now. Trimming and formula work are only flagged on the
        /// SheetDataElement and run when it is written. isXmlEdit is set for each change.
        /// </summary>
        public void OptimizeWorksheet(OptiOptions options, ParallelOptions op)
        {
            DebugUtils.Measuring();

            ExcelParam excel = options.excel;

            // Removes every selection under the first sheetViews; isXmlEdit is set only when at
            // least one selection exists.
            if (excel.clearActiveCell)
            {
                var sheetView = xmlEditor.GetFirstElementByName("sheetViews", OXMLConst.NS_SPREADSHEET);
                var sels = sheetView?.FindDescendants("selection", OXMLConst.NS_SPREADSHEET);
                if (sels != null)
                {
                    foreach (var sel in sels)
                    {
                        sel.IsRemove = true;
                        this.isXmlEdit = true;
                    }
                }
            }

            if (excel.removeBlankCellAtEnd)
            {
                this.isXmlEdit = true;

                // The dimension element records the used range, which trimming can shrink, so it
                // is removed.
                var dimension = xmlEditor.GetFirstElementByName("dimension", OXMLConst.NS_SPREADSHEET);
                if (dimension != null)
                {
                    dimension.IsRemove = true;
                }

                IElement ele = xmlEditor.GetFirstElementByName("sheetData", OXMLConst.NS_SPREADSHEET);
                if (ele != null)
                {
                    // The cast holds because the custom option makes every sheetData element a
                    // SheetDataElement.
                    var sheetData = (SheetDataElement)ele;
                    sheetData.removeBlankCellAtEnd = excel.removeBlankCellAtEnd;
                    sheetData.leaveBorderdCell = excel.leaveBorderdCell;
                }
            }

            if (excel.optimizeFormula || excel.removeFormula)
            {
                this.isXmlEdit = true;

                IElement ele = xmlEditor.GetFirstElementByName("sheetData", OXMLConst.NS_SPREADSHEET);
                if (ele != null)
                {
                    var sheetData = (SheetDataElement)ele;
                    sheetData.optimizeFormula = excel.optimizeFormula;
                    sheetData.removeFormula = excel.removeFormula;
                }
            }

            if (excel.removePrinterSettings)
            {
                // Clears the r:id of pageSetup, deletes the part it points to and removes the
                // relationship. That target is resolved relative to the folder of the sheet XML.
                var ele = xmlEditor.GetFirstElementByName("pageSetup", OXMLConst.NS_SPREADSHEET);
                if (ele != null)
                {
                    var relId = ele.GetAttribute("id", OXMLConst.NS_RELATIONSHIPS);
                    if (relId != null)
                    {
                        this.isXmlEdit = true;
                        ele.SetAttribute("id", OXMLConst.NS_RELATIONSHIPS, null);
                        // Relationships is indexed by the id just read from pageSetup, and Target
                        // is joined to the sheet's folder to name the part that is removed.
                        var r = Relationships[relId];
                        oXmlFile.RemoveInternalFile(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(xmlFileName), r.Target));
                        r.Remove();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the leading capital letters as a bijective base-26 number and stops at the first
        /// character below 'A', such as a digit. For example, "AB12" gives A=1, then 1*26+2=28.
        /// </summary>
        public static int ParseCol(string r)
        {
            int c = r[0] - 'A' + 1;
            for (int i = 1; i < r.Length; i++)
            {
                char ch = r[i];
                if (ch < 'A') { break; }
                c = c * 26 + ch - 'A' + 1;
            }
            return c;
        }

        /// <summary>
        /// Same letter scan as ParseCol, followed by parsing the rest as the row number, so "C15"
        /// gives col 3 and row 15.
        /// </summary>
        public static void ParseColRow(string r, out int col, out int row)
        {
            int c = r[0] - 'A' + 1;
            int i;
            for (i = 1; i < r.Length; i++)
            {
                char ch = r[i];
                if (ch < 'A') { break; }
                c = c * 26 + ch - 'A' + 1;
            }
            col = c;
            row = int.Parse(r.Substring(i));
        }

        /// <summary>
        /// The inverse of ParseCol: a remainder of 0 is read as 26 ("Z"). Column 28 gives i=2 ("B")
        /// and then col=1 ("A"), so the result is "AB" plus the row; column 0 gives only the row
        /// digits.
        /// </summary>
        public static string ToRange(int col, int row)
        {
            string sc = "";
            while (col > 0)
            {
                int i = col % 26;
                if (i == 0) i = 26;
                col = (col - i) / 26;
                sc = ((char)('A' + i - 1)) + sc;
            }
            return sc + row;
        }
    }



    /// <summary>
    /// An OLE object backed by an oleObject element; rId and ProgId are read from the element each
    /// time they are used.
    /// </summary>
    internal class XlsxOLEObject : OLEObject
    {
        private IElement oleObject;

        public XlsxOLEObject(XmlRelsFile file, IElement oleObject) : base(file)
        {
            this.oleObject = oleObject;
        }

        public override string rId => oleObject.GetAttribute("id", OXMLConst.NS_RELATIONSHIPS);
        public override string ProgId => oleObject.GetAttribute("progId");
        /// <summary>
        /// Also true when an ancestor, such as the oleObjects container, has been removed.
        /// </summary>
        public override bool IsRemoved => oleObject.IsRemoveNested;

        /// <summary>
        /// Marks the element for removal, and its parent too once no sibling is left unremoved.
        /// Setting isXmlEdit makes the owning file write its XML back.
        /// </summary>
        public override void Remove()
        {
            oleObject.IsRemove = true;
            // シートにOLEオブジェクトが一つしかないとき、<oleObjects>も消す。oleObjects要素は一つしか存在しない。
            if (!oleObject.Parent.Children.Any(item => !item.IsRemove))
            {
                oleObject.Parent.IsRemove = true;
            }
            File.isXmlEdit = true;
        }
    }
}
