/*
 * Collects XML namespace URIs and relationship type strings for Open XML packages as compile-time
 * constants, so parts, elements and relationships can be matched by exact string comparison.
 */
using System;

namespace OptiOpenXML.OXMLFile
{
    internal class OXMLConst
    {
        /// <summary>
        /// The W3C namespace that xmlns declaration attributes themselves belong to.
        /// </summary>
        public const String NS_XMLNS = "http://www.w3.org/2000/xmlns/";
        public const String NS_PACKAGE_RELATIONSHIPS = "http://schemas.openxmlformats.org/package/2006/relationships";
        public const String NS_PACKAGE_CONTENT_TYPES = "http://schemas.openxmlformats.org/package/2006/content-types";
        /// <summary>
        /// Holds the same string as NS_PACKAGE_CONTENT_TYPES, so either name matches the
        /// content-types namespace.
        /// </summary>
        public const String NS_CONTENT_TYPES = "http://schemas.openxmlformats.org/package/2006/content-types";
        public const String NS_RELATIONSHIPS = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        public const String NS_EXTENDED_PROPERTIES = "http://schemas.openxmlformats.org/officeDocument/2006/extended-properties";
        public const String NS_SPREADSHEET = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        public const String NS_WORDPROCESSING = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        public const String NS_PRESENTATION = "http://schemas.openxmlformats.org/presentationml/2006/main";
        public const String NS_DRAWING_MAIN = "http://schemas.openxmlformats.org/drawingml/2006/main";
        public const String NS_DRAWING_CHART = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        public const String NS_DRAWING_DIAGRAM = "http://schemas.openxmlformats.org/drawingml/2006/diagram";
        public const String NS_DRAWING_PICTURE = "http://schemas.openxmlformats.org/drawingml/2006/picture";
        public const String NS_SPREADSHEET_DRAWING = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        /// <summary>
        /// This and the next three namespaces are Microsoft-specific rather than openxmlformats
        /// schemas.
        /// </summary>
        public const String NS_DRAWING_MAIN_2010 = "http://schemas.microsoft.com/office/drawing/2010/main";
        public const String NS_DRAWING_DIAGRAM_2008 = "http://schemas.microsoft.com/office/drawing/2008/diagram";
        public const String NS_MS_OFFICE = "urn:schemas-microsoft-com:office:office";
        public const String NS_VML = "urn:schemas-microsoft-com:vml";

        /// <summary>
        /// Joining two constants yields a constant, so this is the officeDocument relationships
        /// namespace followed by "/image".
        /// </summary>
        public const String RELATIONSHIPS_TYPE_IMAGE = NS_RELATIONSHIPS + "/image";
        /// <summary>
        /// Unlike its neighbours, this is not derived from NS_RELATIONSHIPS, because it lives under
        /// a Microsoft namespace.
        /// </summary>
        public const String RELATIONSHIPS_TYPE_HDPHOTO = "http://schemas.microsoft.com/office/2007/relationships/hdphoto";
        public const String RELATIONSHIPS_TYPE_PACKAGE = NS_RELATIONSHIPS + "/package";
        public const String RELATIONSHIPS_TYPE_OLEOBJECT = NS_RELATIONSHIPS + "/oleObject";
        /// <summary>
        /// Built on the package-level relationships namespace rather than the officeDocument one.
        /// </summary>
        public const String RELATIONSHIPS_TYPE_THUMBNAIL = NS_PACKAGE_RELATIONSHIPS + "/metadata/thumbnail";
        public const String RELATIONSHIPS_TYPE_CALCCHAIN = NS_RELATIONSHIPS + "/calcChain";
    }
}
