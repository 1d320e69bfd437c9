/*
 * Holds three EMF-related option values in public fields, each mirrored by a property whose setter
 * stores the value and then calls RaisePropertyChanged with the property's name. The fields carry
 * XmlIgnore, so XmlSerializer writes each value once, under its property name. Copy and CopyTo
 * assign the fields directly, so they never call RaisePropertyChanged on the destination.
 */
namespace OptiOpenXML
{
    public class EmfParam : ViewModelBase
    {
        [System.Xml.Serialization.XmlIgnore] public bool toPngEnable;
        [System.Xml.Serialization.XmlIgnore] public int toPngSizeKB = 32;
        [System.Xml.Serialization.XmlIgnore] public int antiAliasing = 1;

        public EmfParam()
        {}

        /// <summary>
        /// Overwrites all three initializer defaults, such as toPngSizeKB 32, with the given
        /// values.
        /// </summary>
        public EmfParam(bool toPngEnable, int toPngSizeKB, int antiAliasing)
        {
            this.toPngEnable = toPngEnable;
            this.toPngSizeKB = toPngSizeKB;
            this.antiAliasing = antiAliasing;
        }

        public EmfParam Copy()
        {
            var dst = new EmfParam();
            CopyTo(dst);
            return dst;
        }

        public void CopyTo(EmfParam dst)
        {
            dst.toPngEnable = this.toPngEnable;
            dst.toPngSizeKB = this.toPngSizeKB;
            dst.antiAliasing = this.antiAliasing;
        }

        public bool ToPngEnable
        {
            get { return toPngEnable; }

            set
            {
                toPngEnable = value;
                RaisePropertyChanged("ToPngEnable");
            }
        }

        public int ToPngSizeKB
        {
            get { return toPngSizeKB; }

            set
            {
                toPngSizeKB = value;
                RaisePropertyChanged("ToPngSizeKB");
            }
        }

        public int AntiAliasing
        {
            get { return antiAliasing; }

            set
            {
                antiAliasing = value;
                RaisePropertyChanged("AntiAliasing");
            }
        }
    }
}
