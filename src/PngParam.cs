/*
 * Holds a PNG optimize switch and an optimization level in XmlIgnore fields mirrored by properties
 * whose setters store the value and then call RaisePropertyChanged with the property's name.
 */
namespace OptiOpenXML
{
    public class PngParam : ViewModelBase
    {
        [System.Xml.Serialization.XmlIgnore] public bool optimize;
        /// <summary>
        /// optimizeLevel defaults to 2 and is stored without range checking, separately from
        /// optimize.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public int optimizeLevel = 2;

        public PngParam()
        {}

        public PngParam(bool optimize, int optimizeLevel)
        {
            this.optimize = optimize;
            this.optimizeLevel = optimizeLevel;
        }

        /// <summary>
        /// CopyTo overwrites both fields of the new instance directly, so the copy matches the
        /// source and nothing is raised.
        /// </summary>
        public PngParam Copy()
        {
            var dst = new PngParam();
            CopyTo(dst);
            return dst;
        }

        public void CopyTo(PngParam dst)
        {
            dst.optimize = this.optimize;
            dst.optimizeLevel = this.optimizeLevel;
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

        public int OptimizeLevel
        {
            get { return optimizeLevel; }

            set
            {
                optimizeLevel = value;
                RaisePropertyChanged("OptimizeLevel");
            }
        }
    }
}
