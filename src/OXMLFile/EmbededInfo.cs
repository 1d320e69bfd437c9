/*
 * Plain property bag grouping an IsUnknown flag, two MaxSrcRect variants, MaxSizeEmu and a
 * RefCount, all set by callers.
 */
namespace OptiOpenXML.OXMLFile
{
    internal class EmbededInfo
    {
        public bool IsUnknown { get; set; }
        public OXMLRect MaxSrcRect { get; set; }
        public System.Drawing.Rectangle MaxSrcRect2 { get; set; }
        public SizeD MaxSizeEmu { get; set; }
        public int RefCount { get; set; }
    }
}
