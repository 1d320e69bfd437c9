/*
 * Scans one slide, slide layout or slide master for embedded images and OLE objects. The parsed
 * tree is walked once, and each element matches at most one of four cases. A p:blipFill becomes a
 * shape picture based on its parent, an a:blipFill becomes a shape background, a buBlip becomes a
 * drawing picture, and a p:oleObj becomes an OLE object. Results go into the caller's lists, and
 * the returned document is the tree the wrappers reference.
 */
using System.Collections.Generic;
using XMLEditor;

namespace OptiOpenXML.OXMLFile.Pptx
{
    internal class SlideFile : XmlRelsFile
    {
        public SlideFile(OpenXMLFile oXmlFile, string xmlFileName, string relsFileName)
            : base(oXmlFile, xmlFileName, relsFileName)
        {
        }

        protected override DocumentEditor ParseXmlFile(string filename, List<OXMLPicture> pictures, List<OLEObject> objects)
        {
            var doc = new DocumentEditor(filename);
            doc.Parse();

            doc.ForEachElement(elem =>
            {
                // Both blipFill cases need a blip with r:embed. The namespace alone decides
                // whether the parent is treated as a picture shape or as a filled shape.
                if (elem.ElementEquals("blipFill", "http://schemas.openxmlformats.org/presentationml/2006/main"))
                {
                    if (elem.First("blip", "http://schemas.openxmlformats.org/drawingml/2006/main")?
                            .GetAttribute("embed", "http://schemas.openxmlformats.org/officeDocument/2006/relationships")
                        != null)
                        pictures.Add(new PptxShapePicture(this, elem.Parent));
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
                else if (elem.ElementEquals("oleObj", "http://schemas.openxmlformats.org/presentationml/2006/main"))
                {
                    // An oleObj must have r:id and a p:embed child. An object without an embed
                    // child is not collected, even when it has an r:id.
                    if (elem.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships") != null
                        && elem.First("embed", "http://schemas.openxmlformats.org/presentationml/2006/main") != null)
                        objects.Add(new PptxOLEObject(this, elem));
                }
            });

            return doc;
        }
    }
}
