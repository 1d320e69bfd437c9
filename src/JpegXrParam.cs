/*
 * Holds a JPEG XR quality switch and value in XmlIgnore fields exposed through properties whose
 * setters store the value and then call RaisePropertyChanged with the property's name.
 */
namespace OptiOpenXML
{
    public class JpegXrParam : ViewModelBase
    {
        [System.Xml.Serialization.XmlIgnore] public bool qualityEnable;
        /// <summary>
        /// quality defaults to 80 and accepts any int.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public int quality = 80;

        public JpegXrParam()
        {}

        public JpegXrParam(bool qualityEnable, int quality)
        {
            this.qualityEnable = qualityEnable;
            this.quality = quality;
        }

        /// <summary>
        /// Copy returns a new instance whose two fields CopyTo overwrites; those field writes skip
        /// RaisePropertyChanged.
        /// </summary>
        public JpegXrParam Copy()
        {
            var dst = new JpegXrParam();
            CopyTo(dst);
            return dst;
        }

        public void CopyTo(JpegXrParam dst)
        {
            dst.qualityEnable = this.qualityEnable;
            dst.quality = this.quality;
        }

        public bool QualityEnable
        {
            get { return qualityEnable; }

            set
            {
                qualityEnable = value;
                RaisePropertyChanged("QualityEnable");
            }
        }

        public int Quality
        {
            get { return quality; }

            set
            {
                quality = value;
                RaisePropertyChanged("Quality");
            }
        }
    }
}
