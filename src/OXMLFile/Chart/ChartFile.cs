/*
 * Reads a chart part's XML and collects the pictures it embeds into the caller's list. It visits
 * every element once. A DrawingML blipFill whose blip has an r:embed attribute adds a
 * ShapeBackgroundPicture. A buBlip with such a blip adds a DrawingPicture. A blip with only a link
 * and no embed is skipped. The objects list is left untouched, and the parsed editor is returned.
 */
using XMLEditor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace OptiOpenXML.OXMLFile.Chart
{
    internal class ChartFile : XmlRelsFile
    {
        public ChartFile(OpenXMLFile oXmlFile, String xmlFileName, String relsFileName)
            : base(oXmlFile, xmlFileName, relsFileName)
        { }

        override protected DocumentEditor ParseXmlFile(String filename, List<OXMLPicture> pictures, List<OLEObject> objects)
        {
            DocumentEditor xmlEditor = new DocumentEditor(filename);
            xmlEditor.Parse();

            xmlEditor.ForEachElement(delegate (IElement elem)
            {
                if (elem.ElementEquals("blipFill", "http://schemas.openxmlformats.org/drawingml/2006/main"))
                {
                    var blip = elem.First("blip", "http://schemas.openxmlformats.org/drawingml/2006/main");
                    // The null-conditional makes a blipFill without a blip fail the test instead
                    // of throwing.
                    if (blip?.GetAttribute("embed", "http://schemas.openxmlformats.org/officeDocument/2006/relationships") != null)
                    {
                        // The picture is built on the element that holds the fill (the blipFill's
                        // parent), not on the blipFill itself.
                        pictures.Add(new ShapeBackgroundPicture(this, elem.Parent));
                    }
                }
                else if (elem.ElementEquals("buBlip", "http://schemas.openxmlformats.org/drawingml/2006/main"))
                {
                    var blip = elem.First("blip", "http://schemas.openxmlformats.org/drawingml/2006/main");
                    if (blip != null && blip.GetAttribute("embed", "http://schemas.openxmlformats.org/officeDocument/2006/relationships") != null)
                    {
                        // For bullet pictures the blip element itself is handed over.
                        pictures.Add(new DrawingPicture(this, blip));
                    }
                }
            });

            return xmlEditor;
        }
    }
}
