/*
 * Parses a diagram data part and finds its embedded images. ParseXmlFile loads the XML, visits
 * every element once, and adds a picture wrapper to the caller's list for each DrawingML blipFill
 * or bullet image whose blip has an r:embed attribute. The OLE object list is never touched here.
 * The parsed tree is returned, and each wrapper keeps a reference to an element inside that same
 * tree.
 */
using System.Collections.Generic;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Diagram
{
    internal class DiagramDataFile : XmlRelsFile
    {
        public DiagramDataFile(OpenXMLFile oXmlFile, string xmlFileName, string relsFileName)
            : base(oXmlFile, xmlFileName, relsFileName)
        {
        }

        protected override DocumentEditor ParseXmlFile(string filename, List<OXMLPicture> pictures, List<OLEObject> objects)
        {
            var doc = new DocumentEditor(filename);
            doc.Parse();

            // Each element matches at most one branch. A blipFill wrapper gets the blipFill's
            // parent shape, while a buBlip wrapper gets the blip itself. A blip with no r:embed is
            // skipped, for example one that has only r:link.
            doc.ForEachElement(elem =>
            {
                if (elem.ElementEquals("blipFill", "http://schemas.openxmlformats.org/drawingml/2006/main"))
                {
                    if (elem.First("blip", "http://schemas.openxmlformats.org/drawingml/2006/main")?
                            .GetAttribute("embed", "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
                        != null)
                        pictures.Add(new ShapeBackgroundPicture(this, elem.Parent));
                }
                else if (elem.ElementEquals("buBlip", "http://schemas.openxmlformats.org/drawingml/2006/main"))
                {
                    IElement blip = elem.First("blip", "http://schemas.openxmlformats.org/drawingml/2006/main");
                    if (blip?.GetAttribute("embed", "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
                        != null)
                        pictures.Add(new DrawingPicture(this, blip));
                }
            });

            return doc;
        }
    }
}
