/*
 * Loads a spreadsheet drawing part, registers the embedded pictures it finds, and prunes shapes
 * according to the Excel options. ParseXmlFile parses the XML once. OptimizeDrawing walks that
 * tree and asks a RemoveCandidate method for each connector, shape, picture or group whether it
 * should go. It flags the shape, or its enclosing anchor, with IsRemove rather than deleting
 * nodes. One HashSet built on DuplicateShapeComparer is shared by every candidate check in the
 * walk, so identical shapes are caught. A second pass clears the flags on any removed shape that a
 * surviving stCxn still points at, and keeps following newly revealed references until none are
 * left.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Xlsx
{
    class XlsxDrawingFile : XmlRelsFile
    {
        /// <summary>
        /// Namespace URIs that ElementEquals and First match against: anchors and shape containers
        /// live in the spreadsheetDrawing namespace, geometry and fills in the DrawingML main
        /// namespace, and the r:embed attribute in the relationships namespace.
        /// </summary>
        const string nsSpreadsheetDrawing = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        const string nsDrawingMain = "http://schemas.openxmlformats.org/drawingml/2006/main";
        const string nsRelationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        public XlsxDrawingFile(OpenXMLFile oXmlFile, string xmlFileName, string relsFileName) : base(oXmlFile, xmlFileName, relsFileName)
        {
        }

        /// <summary>
        /// Every match adds a picture wrapper to the caller's list, and the parsed editor is
        /// returned. A blip without r:embed is skipped, so only blips that point at a stored image
        /// part are registered.
        /// </summary>
        protected override DocumentEditor ParseXmlFile(string filename, List<OXMLPicture> pictures, List<OLEObject> objects)
        {
            DocumentEditor xmlEditor = new DocumentEditor(filename);
            xmlEditor.Parse();
            xmlEditor.ForEachElement(elem =>
            {
                // A spreadsheetDrawing blipFill is a picture's fill, so the wrapper receives its
                // parent, the pic element itself.
                if (elem.ElementEquals("blipFill", nsSpreadsheetDrawing))
                {
                    var blip = elem.First("blip", nsDrawingMain);
                    if (blip?.GetAttribute("embed", nsRelationships) != null)
                    {
                        pictures.Add(new XlsxShapePicture(this, elem.Parent));
                        // Returning only ends the callback for this element; ForEachElement
                        // carries on with the next one.
                        return;
                    }
                }
                else if (elem.ElementEquals("blipFill", nsDrawingMain))
                {
                    // A DrawingML-namespace blipFill is an image fill inside a shape's properties,
                    // so it is wrapped as a background picture of that parent.
                    var blip = elem.First("blip", nsDrawingMain);
                    if (blip?.GetAttribute("embed", nsRelationships) != null)
                    {
                        pictures.Add(new ShapeBackgroundPicture(this, elem.Parent));
                        return;
                    }
                }
                else if (elem.ElementEquals("buBlip", nsDrawingMain))
                {
                    var blip = elem.First("blip", nsDrawingMain);
                    if (blip != null && blip.GetAttribute("embed", nsRelationships) != null)
                    {
                        // For a picture bullet the blip element itself is handed over, not its
                        // parent.
                        pictures.Add(new DrawingPicture(this, blip));
                    }
                }

                return;
            });
            return xmlEditor;
        }

        /// <summary>
        /// Checks run in a fixed order and the first hit returns true. So a connector rejected for
        /// size or invisibility is never added to duplicateCheck and cannot shadow a later
        /// identical one.
        /// </summary>
        bool RemoveCandidateCxnSp(OptiOptions options, IElement cxnSp, HashSet<IElement> duplicateCheck)
        {
            var spPr = cxnSp.First("spPr", nsSpreadsheetDrawing);
            if (options.excel.removeSizeZeroShape)
            {
                var xfrm = spPr?.First("xfrm", nsDrawingMain);
                var ext = xfrm?.First("ext", nsDrawingMain);
                var cx = ext?.GetAttribute("cx");
                var cy = ext?.GetAttribute("cy");
                // Both extents must be zero, unlike for sp and pic. A horizontal straight
                // connector with cx="9525" and cy="0" is still drawn and is kept.
                if (cx == "0" && cy == "0")
                {
                    return true;
                }
            }
            if (options.excel.removeInvisibleShape)
            {
                // For a connector only the outline matters, so an ln with noFill is enough to
                // treat it as invisible.
                var lineNoFill = spPr?.First("ln", nsDrawingMain)?.First("noFill", nsDrawingMain);
                if (lineNoFill != null)
                {
                    return true;
                }
            }
            if (options.excel.removeDuplicateShape)
            {
                // HashSet.Add returns false when the comparer finds an equal element already
                // stored. The first copy the walk reaches is kept, and each later match is
                // flagged.
                if (!duplicateCheck.Add(cxnSp))
                {
                    return true;
                }
            }
            return false;
        }

        bool RemoveCandidateSp(OptiOptions options, IElement sp, HashSet<IElement> duplicateCheck)
        {
            var spPr = sp.First("spPr", nsSpreadsheetDrawing);
            if (options.excel.removeSizeZeroShape)
            {
                var xfrm = spPr?.First("xfrm", nsDrawingMain);
                var ext = xfrm?.First("ext", nsDrawingMain);
                var cx = ext?.GetAttribute("cx");
                var cy = ext?.GetAttribute("cy");
                // Either extent being zero is enough here. Extents are compared as strings, so
                // only the exact text "0" counts.
                if (cx == "0" || cy == "0")
                {
                    return true;
                }
            }
            if (options.excel.removeInvisibleShape)
            {
                // A shape is invisible only when both its fill and its outline are noFill and it
                // carries no text that is not whitespace in any a:t of its txBody.
                if (spPr?.First("noFill", nsDrawingMain) != null)
                {
                    var lineNoFill = spPr?.First("ln", nsDrawingMain)?.First("noFill", nsDrawingMain);
                    if (lineNoFill != null)
                    {
                        var txBody = sp.First("txBody", nsSpreadsheetDrawing);
                        var texts = txBody?.FindDescendants("t", nsDrawingMain) ?? new List<IElement>();
                        // Any a:t with a non-whitespace text node keeps the shape. An a:t holding
                        // only "  ", or a txBody with no a:t at all, still counts as invisible.
                        if (!texts.Any(text => text.GetChildren(XmlNodeType.Text).Where(txt => !string.IsNullOrWhiteSpace(txt.Value)).Any()))
                        {
                            return true;
                        }
                    }
                }
            }
            if (options.excel.removeDuplicateShape)
            {
                if (!duplicateCheck.Add(sp))
                {
                    return true;
                }
            }
            return false;
        }

        bool RemoveCandidatePic(OptiOptions options, IElement pic, HashSet<IElement> duplicateCheck)
        {
            // Pictures have no invisibility rule; only the size and duplicate checks apply.
            if (options.excel.removeSizeZeroShape)
            {
                var spPr = pic.First("spPr", nsSpreadsheetDrawing);
                var xfrm = spPr?.First("xfrm", nsDrawingMain);
                var ext = xfrm?.First("ext", nsDrawingMain);
                var cx = ext?.GetAttribute("cx");
                var cy = ext?.GetAttribute("cy");
                if (cx == "0" || cy == "0")
                {
                    return true;
                }
            }
            if (options.excel.removeDuplicateShape)
            {
                if (!duplicateCheck.Add(pic))
                {
                    return true;
                }
            }
            return false;
        }

        bool RemoveCandidateGrpSp(OptiOptions options, IElement grpSp, HashSet<IElement> duplicateCheck)
        {
            if (options.excel.removeSizeZeroShape)
            {
                var grpSpPr = grpSp.First("grpSpPr", nsSpreadsheetDrawing);
                var xfrm = grpSpPr?.First("xfrm", nsDrawingMain);
                var ext = xfrm?.First("ext", nsDrawingMain);
                var cx = ext?.GetAttribute("cx");
                var cy = ext?.GetAttribute("cy");
                if (cx == "0" || cy == "0")
                {
                    return true;
                }
            }
            // This empty-group test runs whatever the options are. Children already flagged
            // IsRemove count as absent, so a group whose members were all flagged earlier in the
            // walk becomes a candidate itself.
            if (!grpSp.GetElements()
                .Where(c => !c.IsRemove &&
                        !c.ElementEquals("nvGrpSpPr", nsSpreadsheetDrawing) &&
                        !c.ElementEquals("grpSpPr", nsSpreadsheetDrawing))
                .Any())
            {
                return true;
            }

            if (options.excel.removeDuplicateShape)
            {
                if (!duplicateCheck.Add(grpSp))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Structural equality used to spot duplicate shapes: same name, namespace, attributes and
        /// child nodes, checked recursively.
        /// </summary>
        class DuplicateShapeComparer : IEqualityComparer<IElement>
        {
            public bool Equals(IElement x, IElement y)
            {
                if (x.LocalName != y.LocalName)
                {
                    return false;
                }
                if (x.NamespaceURI != y.NamespaceURI)
                {
                    return false;
                }
                // Every cNvPr pair matches regardless of content. Otherwise the differing id and
                // name of two copies would keep them from ever being equal.
                if (x.ElementEquals("cNvPr", nsSpreadsheetDrawing))
                {
                    // cNvPr:Compared on the premise that the attribute value is unique.
                    return true;
                }
                if (x.GetAttributesCount() != y.GetAttributesCount())
                {
                    return false;
                }
                if (x.ChildrenCount != y.ChildrenCount)
                {
                    return false;
                }
                // Attributes are matched by position, so identical attributes written in a
                // different order make two elements unequal.
                for (int i = 0; i < x.GetAttributesCount(); i++)
                {
                    var attrX = x.GetAttribute(i);
                    var attrY = y.GetAttribute(i);
                    if (attrX.Item1 != attrY.Item1 || attrX.Item2 != attrY.Item2 || attrX.Item3 != attrY.Item3)
                    {
                        return false;
                    }
                }

                // Children are also paired by position. Equal ChildrenCount was already checked,
                // so indexing listY stays in range.
                int iChild = 0;
                var listY = y.Children.ToList();
                foreach (var xChild in x.Children)
                {
                    var yChild = listY[iChild++];
                    if (xChild.GetType() != yChild.GetType() || xChild.NodeType != yChild.NodeType)
                    {
                        return false;
                    }
                    if (xChild.NodeType == XmlNodeType.Element)
                    {
                        if (Equals((IElement)xChild, (IElement)yChild) == false)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        if (xChild.NodeType != yChild.NodeType)
                        {
                            return false;
                        }
                        if (xChild.Name != yChild.Name)
                        {
                            return false;
                        }
                        if (xChild.Value != yChild.Value)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            /// <summary>
            /// Combines the local name with every off x/y and ext cx/cy value found among the
            /// descendants, so elements that Equals accepts share a hash. XOR lets equal values
            /// cancel: off x="100" y="100" adds nothing, which only raises collisions.
            /// </summary>
            public int GetHashCode(IElement obj)
            {
                int hash = obj.LocalName.GetHashCode();
                foreach (var elem in obj.EachDescendants())
                {
                    if (elem.ElementEquals("off", nsDrawingMain))
                    {
                        var offX = elem.GetAttribute("x");
                        if (offX != null)
                        {
                            hash ^= offX.GetHashCode();
                        }
                        var offY = elem.GetAttribute("y");
                        if (offY != null)
                        {
                            hash ^= offY.GetHashCode();
                        }
                    }
                    else if (elem.ElementEquals("ext", nsDrawingMain))
                    {
                        var extCx = elem.GetAttribute("cx");
                        if (extCx != null)
                        {
                            hash ^= extCx.GetHashCode();
                        }
                        var extCy = elem.GetAttribute("cy");
                        if (extCy != null)
                        {
                            hash ^= extCy.GetHashCode();
                        }
                    }
                }
                return hash;
            }
        }

        /// <summary>
        /// True when at least one of the three drawing clean-up options is enabled.
        /// </summary>
        public static bool IsOptimizeDrawingOption(OptiOptions options)
        {
            return options.excel.removeSizeZeroShape
                        || options.excel.removeInvisibleShape
                        || options.excel.removeDuplicateShape;
        }

        public void OptimizeDrawing(OptiOptions options, ParallelOptions op)
        {
            DebugUtils.Measuring();

            var duplicateCheck = new HashSet<IElement>(new DuplicateShapeComparer());
            // Keys are cNvPr ids parsed as integers. Dictionary.Add throws if two flagged shapes
            // share an id, and int.Parse throws on an id that is not an integer.
            var removedShapes = new Dictionary<int, IElement>();
            // Every stCxn met during the walk, including ones that later end up inside removed
            // subtrees.
            var stCxnList = new List<IElement>();

            xmlEditor.ForEachElementReverse(elem =>
            {
                string cNvPrId = null;
                if (elem.ElementEquals("cxnSp", nsSpreadsheetDrawing))
                {
                    if (RemoveCandidateCxnSp(options, elem, duplicateCheck))
                    {
                        // A candidate with no cNvPr id leaves cNvPrId null and is not flagged,
                        // though it may already sit in duplicateCheck.
                        cNvPrId = elem.First("nvCxnSpPr", nsSpreadsheetDrawing)?.First("cNvPr", nsSpreadsheetDrawing)?.GetAttribute("id");
                    }
                }
                else if (elem.ElementEquals("sp", nsSpreadsheetDrawing))
                {
                    if (RemoveCandidateSp(options, elem, duplicateCheck))
                    {
                        cNvPrId = elem.First("nvSpPr", nsSpreadsheetDrawing)?.First("cNvPr", nsSpreadsheetDrawing)?.GetAttribute("id");
                    }
                }
                else if (elem.ElementEquals("pic", nsSpreadsheetDrawing))
                {
                    if (RemoveCandidatePic(options, elem, duplicateCheck))
                    {
                        cNvPrId = elem.First("nvPicPr", nsSpreadsheetDrawing)?.First("cNvPr", nsSpreadsheetDrawing)?.GetAttribute("id");
                    }
                }
                else if (elem.ElementEquals("grpSp", nsSpreadsheetDrawing))
                {
                    if (RemoveCandidateGrpSp(options, elem, duplicateCheck))
                    {
                        cNvPrId = elem.First("nvGrpSpPr", nsSpreadsheetDrawing)?.First("cNvPr", nsSpreadsheetDrawing)?.GetAttribute("id");
                    }
                }
                else if (elem.ElementEquals("stCxn", nsDrawingMain))
                {
                    stCxnList.Add(elem);
                }

                if (cNvPrId != null)
                {
                    removedShapes.Add(int.Parse(cNvPrId), elem);

                    var parent = elem.Parent;
                    // A shape directly under an anchor takes the anchor with it, so no empty
                    // anchor is left behind. A shape nested in a group clears only itself.
                    if (parent.ElementEquals("oneCellAnchor", nsSpreadsheetDrawing) ||
                        parent.ElementEquals("twoCellAnchor", nsSpreadsheetDrawing))
                    {
                        parent.IsRemove = true;
                    }
                    else
                    {
                        elem.IsRemove = true;
                    }
                   
                    // Records that the XML tree was changed by this pass.
                    this.isXmlEdit = true;
                }
            });

            // Shapes referenced by a remaining stCxn are restored.
            HashSet<string> checkList = new HashSet<string>();
            // Only connections that are not inside a flagged subtree themselves can keep their
            // target alive.
            for (int i = 0; i < stCxnList.Count; i++)
            {
                if (stCxnList[i].IsRemoveNested == false)
                {
                    var id = stCxnList[i].GetAttribute("id");
                    if (id != null)
                    {
                        checkList.Add(id);
                    }
                }
            }
            List<int> checkIds = new List<int>(checkList.Count);
            foreach (var id in checkList)
            {
                checkIds.Add(int.Parse(id));
            }

            // The loop reads checkIds.Count on each pass, so ids appended below are processed in
            // this same loop. This yields the full chain of dependencies.
            for (int i = 0; i < checkIds.Count; i++)
            {
                // Ids of shapes that were never flagged, or that are already back in place, are
                // ignored. For example, a kept connector with stCxn id="5" restores shape 5 when 5
                // was flagged as invisible.
                if (removedShapes.TryGetValue(checkIds[i], out var sp) && sp.IsRemoveNested)
                {
                    // The outermost grpSp found while restoring.
                    IElement stCxpGrpSp = null;

                    // Restore elem.isRemove to false.
                    for (; sp != null; sp = sp.Parent)
                    {
                        if (sp.ElementEquals("grpSp", nsSpreadsheetDrawing))
                        {
                            // Keeps overwriting while walking up, so the last assignment is the
                            // outermost group touched by the walk, the one that ends it included.
                            stCxpGrpSp = sp;
                        }
                        // Walking upward, each flag met is cleared. The walk stops at the first
                        // cleared node that has no flagged ancestor, because everything above it
                        // is already kept.
                        if (sp.IsRemove)
                        {
                            sp.IsRemove = false;
                            if (sp.IsRemoveNested == false)
                            {
                                break;
                            }
                        }
                    }

                    // Add the stCxn targets inside the restored grpSp to checkList.
                    if (stCxpGrpSp != null)
                    {
                        // Restoring a group also restores the stCxn elements inside it. Their
                        // targets are queued once each, because checkList rejects ids it already
                        // holds.
                        foreach (var elemStCxn in stCxpGrpSp.FindDescendantExcludeRemoved("stCxn", nsDrawingMain))
                        {
                            var id = elemStCxn.GetAttribute("id");
                            if (checkList.Add(id))
                            {
                                checkIds.Add(int.Parse(id));
                            }
                        }
                    }
                }
            }
        }
    }
}
