/*
 * Holds the W3C namespace URI that is reserved for xmlns declarations.
 */
namespace XMLEditor
{
    static class XMLConst
    {
        public const string NS_XMLNS = "http://www.w3.org/2000/xmlns/";
    }
}
