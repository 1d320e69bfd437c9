/*
 * Holds two boolean OLE options in XmlIgnore fields mirrored by properties whose setters store the
 * value and then call RaisePropertyChanged with the property's name; both default to false.
 */
namespace OptiOpenXML
{
    public class OleParam : ViewModelBase
    {
        [System.Xml.Serialization.XmlIgnore] public bool olePictureToImage;
        [System.Xml.Serialization.XmlIgnore] public bool oleOtherToImage;

        public OleParam()
        {}

        public OleParam(bool olePictureToImage, bool oleOtherToImage)
        {
            this.olePictureToImage = olePictureToImage;
            this.oleOtherToImage = oleOtherToImage;
        }

        /// <summary>
        /// Copy creates a default instance and CopyTo overwrites both fields directly, so the copy
        /// equals the source and no RaisePropertyChanged call is made on it.
        /// </summary>
        public OleParam Copy()
        {
            var dst = new OleParam();
            CopyTo(dst);
            return dst;
        }

        public void CopyTo(OleParam dst)
        {
            dst.olePictureToImage = this.olePictureToImage;
            dst.oleOtherToImage = this.oleOtherToImage;
        }

        public bool OlePictureToImage
        {
            get { return olePictureToImage; }

            set
            {
                olePictureToImage = value;
                RaisePropertyChanged("OlePictureToImage");
            }
        }

        public bool OleOtherToImage
        {
            get { return oleOtherToImage; }

            set
            {
                oleOtherToImage = value;
                RaisePropertyChanged("OleOtherToImage");
            }
        }
    }
}
