/*
 * Holds image-processing options in seventeen public fields: a force switch, a pixel-per-inch
 * pair, several on/off switches, a toLossy set and a reducedColors pair, each exposed through a
 * property. Each setter stores the value and then calls RaisePropertyChanged with the property's
 * name, while direct writes to the fields, as in the constructors and CopyTo, skip that call.
 * XmlIgnore on the fields leaves XmlSerializer to write each value once, under its property name.
 * No setter or constructor checks ranges, so any int is accepted.
 */
namespace OptiOpenXML
{
    public class ImageCommonParam : ViewModelBase
    {
        [System.Xml.Serialization.XmlIgnore] public bool force;

        /// <summary>
        /// The enable flag and the value are independent fields; changing one never alters the
        /// other, so pixelPerInch keeps its value (default 220) while pixelPerInchEnable is false.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public bool pixelPerInchEnable;
        [System.Xml.Serialization.XmlIgnore] public int pixelPerInch = 220;

        [System.Xml.Serialization.XmlIgnore] public bool keepAspectRate;
        [System.Xml.Serialization.XmlIgnore] public bool trimEnable;
        [System.Xml.Serialization.XmlIgnore] public bool firstFrameOnly;
        [System.Xml.Serialization.XmlIgnore] public bool removeEditSrc;
        /// <summary>
        /// convThumbEnable, toPngEnable and toJpegEnable start true; keepAspectRate, trimEnable,
        /// firstFrameOnly and removeEditSrc start false.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public bool convThumbEnable = true;
        [System.Xml.Serialization.XmlIgnore] public bool toPngEnable = true;
        [System.Xml.Serialization.XmlIgnore] public bool toJpegEnable = true;

        /// <summary>
        /// This class does not tie toLossyEnable to the four values after it: toLossyRate starts at
        /// 0, toLossyQuality at 80 and toLossyBackground at 0xFFFFFF, and each is stored on its
        /// own.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public bool toLossyEnable;
        [System.Xml.Serialization.XmlIgnore] public int toLossyRate;
        [System.Xml.Serialization.XmlIgnore] public int toLossyQuality = 80;
        [System.Xml.Serialization.XmlIgnore] public bool toLossyIgnoreAlpha;
        [System.Xml.Serialization.XmlIgnore] public int toLossyBackground = 0xFFFFFF;

        /// <summary>
        /// reducedColorsCount defaults to 256 and, like the other values, is checked neither
        /// against reducedColorsEnable nor against any range.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public bool reducedColorsEnable;
        [System.Xml.Serialization.XmlIgnore] public int reducedColorsCount = 256;

        /// <summary>
        /// Leaves every field at its initializer default; XmlSerializer needs this public
        /// parameterless constructor to create instances.
        /// </summary>
        public ImageCommonParam()
        {}

        /// <summary>
        /// Takes all seventeen values by position; adjacent bool and int parameters mean a swapped
        /// argument still compiles, so callers must follow this exact order.
        /// </summary>
        public ImageCommonParam(bool force,
                                bool pixelPerInchEnable, int pixelPerInch,
                                bool keepAspectRate, bool trimEnable, bool firstFrameOnly, bool removeEditSrc,
                                bool convThumbEnable, bool toPngEnable, bool toJpegEnable,
                                bool toLossyEnable, int toLossyRate, int toLossyQuality, bool toLossyIgnoreAlpha, int toLossyBackground,
                                bool reducedColorsEnable, int reducedColorsCount)
        {
            // The assignments run in a slightly different order from the parameter list
            // (firstFrameOnly before trimEnable), which has no effect because each field is set
            // from its own parameter.
            this.force = force;
            this.pixelPerInchEnable = pixelPerInchEnable;
            this.pixelPerInch = pixelPerInch;
            this.keepAspectRate = keepAspectRate;
            this.firstFrameOnly = firstFrameOnly;
            this.trimEnable = trimEnable;
            this.removeEditSrc = removeEditSrc;
            this.convThumbEnable = convThumbEnable;
            this.toPngEnable = toPngEnable;
            this.toJpegEnable = toJpegEnable;
            this.toLossyEnable = toLossyEnable;
            this.toLossyRate = toLossyRate;
            this.toLossyQuality = toLossyQuality;
            this.toLossyIgnoreAlpha = toLossyIgnoreAlpha;
            this.toLossyBackground = toLossyBackground;
            this.reducedColorsEnable = reducedColorsEnable;
            this.reducedColorsCount = reducedColorsCount;
        }

        /// <summary>
        /// Starts from a default instance and lets CopyTo overwrite all seventeen fields, giving a
        /// separate object with equal values.
        /// </summary>
        public ImageCommonParam Copy()
        {
            var dst = new ImageCommonParam();
            CopyTo(dst);
            return dst;
        }

        /// <summary>
        /// Copies field by field without calling RaisePropertyChanged on dst; a new field must be
        /// added here as well as to the constructor, or copies will keep its default.
        /// </summary>
        public void CopyTo(ImageCommonParam dst)
        {
            dst.force = this.force;
            dst.pixelPerInchEnable = this.pixelPerInchEnable;
            dst.pixelPerInch = this.pixelPerInch;
            dst.keepAspectRate = this.keepAspectRate;
            dst.trimEnable = this.trimEnable;
            dst.firstFrameOnly = this.firstFrameOnly;
            dst.removeEditSrc = this.removeEditSrc;
            dst.convThumbEnable = this.convThumbEnable;
            dst.toPngEnable = this.toPngEnable;
            dst.toJpegEnable = this.toJpegEnable;
            dst.toLossyEnable = this.toLossyEnable;
            dst.toLossyRate = this.toLossyRate;
            dst.toLossyQuality = this.toLossyQuality;
            dst.toLossyIgnoreAlpha = this.toLossyIgnoreAlpha;
            dst.toLossyBackground = this.toLossyBackground;
            dst.reducedColorsEnable = this.reducedColorsEnable;
            dst.reducedColorsCount = this.reducedColorsCount;
        }

        /// <summary>
        /// The properties follow one pattern: the getter returns the backing field and the setter
        /// assigns it unconditionally, so RaisePropertyChanged is called even when the new value
        /// equals the old one.
        /// </summary>
        public bool Force
        {
            get { return force; }

            set
            {
                force = value;
                RaisePropertyChanged("Force");
            }
        }

        public bool PixelPerInchEnable
        {
            get { return pixelPerInchEnable; }

            set
            {
                pixelPerInchEnable = value;
                RaisePropertyChanged("PixelPerInchEnable");
            }
        }

        public int PixelPerInch
        {
            get { return pixelPerInch; }

            set
            {
                pixelPerInch = value;
                RaisePropertyChanged("PixelPerInch");
            }
        }

        public bool KeepAspectRate
        {
            get { return keepAspectRate; }

            set
            {
                keepAspectRate = value;
                RaisePropertyChanged("KeepAspectRate");
            }
        }

        public bool TrimEnable
        {
            get { return trimEnable; }

            set
            {
                trimEnable = value;
                RaisePropertyChanged("TrimEnable");
            }
        }

        public bool FirstFrameOnly
        {
            get { return firstFrameOnly; }

            set
            {
                firstFrameOnly = value;
                RaisePropertyChanged("FirstFrameOnly");
            }
        }

        public bool RemoveEditSrc
        {
            get { return removeEditSrc; }

            set
            {
                removeEditSrc = value;
                RaisePropertyChanged("RemoveEditSrc");
            }
        }

        public bool ConvThumbEnable
        {
            get { return convThumbEnable; }

            set
            {
                convThumbEnable = value;
                RaisePropertyChanged("ConvThumbEnable");
            }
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

        public bool ToJpegEnable
        {
            get { return toJpegEnable; }

            set
            {
                toJpegEnable = value;
                RaisePropertyChanged("ToJpegEnable");
            }
        }

        public bool ToLossyEnable
        {
            get { return toLossyEnable; }

            set
            {
                toLossyEnable = value;
                RaisePropertyChanged("ToLossyEnable");
            }
        }

        public int ToLossyRate
        {
            get { return toLossyRate; }

            set
            {
                toLossyRate = value;
                RaisePropertyChanged("ToLossyRate");
            }
        }

        /// <summary>
        /// Accepts any int; this class applies no clamp to a quality range.
        /// </summary>
        public int ToLossyQuality
        {
            get { return toLossyQuality; }

            set
            {
                toLossyQuality = value;
                RaisePropertyChanged("ToLossyQuality");
            }
        }

        public bool ToLossyIgnoreAlpha
        {
            get { return toLossyIgnoreAlpha; }

            set
            {
                toLossyIgnoreAlpha = value;
                RaisePropertyChanged("ToLossyIgnoreAlpha");
            }
        }

        public int ToLossyBackground
        {
            get { return toLossyBackground; }

            set
            {
                toLossyBackground = value;
                RaisePropertyChanged("ToLossyBackground");
            }
        }

        public bool ReducedColorsEnable
        {
            get { return reducedColorsEnable; }

            set
            {
                reducedColorsEnable = value;
                RaisePropertyChanged("ReducedColorsEnable");
            }
        }

        /// <summary>
        /// Any int is stored, including zero or negative counts; callers that need a positive count
        /// must check it themselves.
        /// </summary>
        public int ReducedColorsCount
        {
            get { return reducedColorsCount; }

            set
            {
                reducedColorsCount = value;
                RaisePropertyChanged("ReducedColorsCount");
            }
        }
    }
}
