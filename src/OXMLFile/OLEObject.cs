/*
 * Abstract base that keeps the XmlRelsFile an OLE object was found in; subclasses supply its rId,
 * ProgId, removal state and Remove.
 */
namespace OptiOpenXML.OXMLFile
{
    abstract class OLEObject
    {
        public XmlRelsFile File { get; private set; }
        public abstract string rId { get;}
        public abstract string ProgId { get; }
        public abstract bool IsRemoved { get; }
        public abstract void Remove();

        public OLEObject(XmlRelsFile file)
        { 
            this.File = file;
        }
    }
}
