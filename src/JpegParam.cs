/*
 * Holds three JPEG options (an optimize switch, a quality switch and the quality value) in
 * XmlIgnore fields, mirrored by properties whose setters store the value and then call
 * RaisePropertyChanged with the property's name.
 */
namespace OptiOpenXML
{
    public class JpegParam : ViewModelBase
    {
        [System.Xml.Serialization.XmlIgnore] public bool optimize;
        [System.Xml.Serialization.XmlIgnore] public bool qualityEnable;
        /// <summary>
        /// quality defaults to 80 and is kept separately from qualityEnable; neither the
        /// constructor nor the setter checks its range.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public int quality = 80;

        public JpegParam()
        {}

        public JpegParam(bool optimize, bool qualityEnable, int quality)
        {
            this.optimize = optimize;
            this.qualityEnable = qualityEnable;
            this.quality = quality;
        }

        /// <summary>
        /// CopyTo overwrites all three fields of a new default instance, so the copy matches the
        /// source; CopyTo writes the fields directly and calls nothing on dst.
        /// </summary>
        public JpegParam Copy()
        {
            var dst = new JpegParam();
            CopyTo(dst);
            return dst;
        }

        public void CopyTo(JpegParam dst)
        {
            dst.optimize = this.optimize;
            dst.qualityEnable = this.qualityEnable;
            dst.quality = this.quality;
        }

        public bool Optimize
        {
            get { return optimize; }

            set
            {
                optimize = value;
                RaisePropertyChanged("Optimize");
            }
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
