/*
 * Collects images and embedded OLE objects from a WordprocessingML header part. A single pass over
 * the parsed tree sorts each element into one of six cases. These are a picture-namespace
 * blipFill, a main-namespace blipFill, a bullet blip, VML imagedata, VML fill and an Office
 * OLEObject. Each case has its own wrapper, and the wrappers are added to the caller's lists. The
 * returned document is the tree that those wrappers point into.
 */
using System.Collections.Generic;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Docx
{
    internal class DocHeaderFile : XmlRelsFile
    {
        public DocHeaderFile(OpenXMLFile oXmlFile, string xmlFileName, string relsFileName)
            : base(oXmlFile, xmlFileName, relsFileName)
        {
        }

        protected override DocumentEditor ParseXmlFile(string filename, List<OXMLPicture> pictures, List<OLEObject> objects)
        {
            var doc = new DocumentEditor(filename);
            doc.Parse();

            // The two blipFill cases differ only by namespace. A pic:blipFill becomes a
            // DocxShapePicture, and its size logic expects the parent to be a picture with spPr. A
            // DrawingML a:blipFill becomes a shape background instead.
            doc.ForEachElement(elem =>
            {
                if (elem.ElementEquals("blipFill", "http://schemas.openxmlformats.org/drawingml/2006/picture"))
                {
                    if (elem.First("blip", "http://schemas.openxmlformats.org/drawingml/2006/main")?
                            .GetAttribute("embed", "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
                        != null)
                        pictures.Add(new DocxShapePicture(this, elem.Parent));
                }
                else if (elem.ElementEquals("blipFill", "http://schemas.openxmlformats.org/drawingml/2006/main"))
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
                else if (elem.ElementEquals("imagedata", "urn:schemas-microsoft-com:vml"))
                {
                    if (elem.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
                        != null)
                        pictures.Add(new Vml.InlineVmlImageDataPicture(this, elem));
                }
                else if (elem.ElementEquals("fill", "urn:schemas-microsoft-com:vml"))
                {
                    if (elem.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
                        != null)
                        pictures.Add(new Vml.InlineVmlFillPicture(this, elem));
                }
                else if (elem.ElementEquals("OLEObject", "urn:schemas-microsoft-com:office:office"))
                {
                    // Both tests must pass. The compare with "Embed" is exact and case-sensitive,
                    // so an object with Type="Link", or with no Type at all, is left out even when
                    // it has an r:id.
                    if (elem.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships") != null
                        && elem.GetAttribute("Type") == "Embed")
                        objects.Add(new DocxOLEObject(this, elem));
                }
            });

            return doc;
        }
    }
}
