/*
 * Parses the workbook part and keeps its workbook root and its fileSharing child.
 * SetReadOnlyRecommended relies on those fields, so parsing must come first. If fileSharing is
 * absent, it inserts one after fileVersion. It then sets readOnlyRecommended to "1" and records
 * that the XML was edited.
 */
using XMLEditor;
using System;
using System.Collections.Generic;

namespace OptiOpenXML.OXMLFile.Xlsx
{
    internal class WorkbookFile : XmlRelsFile
    {
        IElement workbook = null;
        IElement fileSharing = null;

        public WorkbookFile(OpenXMLFile oXmlFile, String xmlFileName, String relsFileName)
            : base(oXmlFile, xmlFileName, relsFileName)
        { }

        override protected DocumentEditor ParseXmlFile(String filename, List<OXMLPicture> pictures, List<OLEObject> objects)
        {
            DocumentEditor xmlEditor = new DocumentEditor(filename);
            xmlEditor.Parse();
            workbook = xmlEditor.GetFirstElementByName("workbook", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            // fileSharing stays null when the workbook has none. SetReadOnlyRecommended checks for
            // that case.
            fileSharing = workbook.First("fileSharing", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            return xmlEditor;
        }

        public void SetReadOnlyRecommended()
        {
            // fileSharingがなければ追加
            if (fileSharing == null)
            {
                var fileVersion = xmlEditor.GetFirstElementByName("fileVersion", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                // The new element is stored back in the field, so later calls reuse it instead of
                // inserting a second one.
                fileSharing = workbook.InsertAfter("fileSharing", "http://schemas.openxmlformats.org/spreadsheetml/2006/main", fileVersion);
            }

            fileSharing.SetAttribute("readOnlyRecommended", "1");
            // Records that this part's XML has changed.
            isXmlEdit = true;
        }
    }
}
