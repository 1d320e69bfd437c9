/*
 * Scans a diagram drawing part for embedded images. It uses the same walk as the diagram data
 * part: parse, visit each element, and wrap every DrawingML blipFill or buBlip whose blip carries
 * r:embed. The wrappers are appended to the caller's picture list and hold elements of the
 * returned tree. OLE objects are not collected from this part.
 */
using System.Collections.Generic;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Diagram
{
    internal class DiagramDrawingFile : XmlRelsFile
    {
        public DiagramDrawingFile(OpenXMLFile oXmlFile, string xmlFileName, string relsFileName)
            : base(oXmlFile, xmlFileName, relsFileName)
        {
        }

        protected override DocumentEditor ParseXmlFile(string filename, List<OXMLPicture> pictures, List<OLEObject> objects)
        {
            var doc = new DocumentEditor(filename);
            doc.Parse();

            // A blipFill is wrapped through its parent, the shape that holds it, and a buBlip
            // through its blip child. Elements without a blip, or whose blip has no r:embed, add
            // nothing to the list.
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
