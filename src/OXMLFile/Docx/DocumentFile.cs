/*
 * Collects images and embedded OLE objects from the main WordprocessingML document part, with the
 * same rules as the header part. Each element matches at most one branch. Picture-namespace
 * blipFill becomes a shape picture and main-namespace blipFill a background. A buBlip becomes a
 * drawing picture, VML imagedata and fill become inline VML pictures, and an OLEObject becomes a
 * DocxOLEObject. The caller owns both lists and receives the parsed document, and every wrapper
 * refers into that document.
 */
using System.Collections.Generic;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Docx
{
    internal class DocumentFile : XmlRelsFile
    {
        public DocumentFile(OpenXMLFile oXmlFile, string xmlFileName, string relsFileName)
            : base(oXmlFile, xmlFileName, relsFileName)
        {
        }

        protected override DocumentEditor ParseXmlFile(string filename, List<OXMLPicture> pictures, List<OLEObject> objects)
        {
            var doc = new DocumentEditor(filename);
            doc.Parse();

            // For the blipFill cases the wrapper is given elem.Parent, the enclosing picture
            // element, not the blipFill. This lets DocxShapePicture find the sibling spPr that
            // holds the size.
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
                    // Only embedded objects are collected. Type must be exactly "Embed", so a
                    // "Link" object is skipped, and so is one missing r:id.
                    if (elem.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships") != null
                        && elem.GetAttribute("Type") == "Embed")
                        objects.Add(new DocxOLEObject(this, elem));
                }
            });

            return doc;
        }
    }
}
