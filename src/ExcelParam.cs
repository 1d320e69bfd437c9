/*
 * Holds nine boolean options for Excel workbooks in public fields, each mirrored by a property
 * whose setter stores the value and then calls RaisePropertyChanged with the property's name.
 * Because the fields are marked XmlIgnore, XmlSerializer output names only the properties. Copy
 * builds a fresh instance and CopyTo overwrites every field, so a copy equals its source field by
 * field. Writes to the fields, including those in the constructors and CopyTo, bypass
 * RaisePropertyChanged.
 */
namespace OptiOpenXML
{
    public class ExcelParam : ViewModelBase
    {
        [System.Xml.Serialization.XmlIgnore] public bool clearActiveCell;
        [System.Xml.Serialization.XmlIgnore] public bool removeBlankCellAtEnd;
        /// <summary>
        /// leaveBorderdCell is the only field initialized to true; the other eight start false.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore] public bool leaveBorderdCell = true;
        [System.Xml.Serialization.XmlIgnore] public bool optimizeFormula;
        [System.Xml.Serialization.XmlIgnore] public bool removeFormula;
        [System.Xml.Serialization.XmlIgnore] public bool removeSizeZeroShape;
        [System.Xml.Serialization.XmlIgnore] public bool removeInvisibleShape;
        [System.Xml.Serialization.XmlIgnore] public bool removeDuplicateShape;
        [System.Xml.Serialization.XmlIgnore] public bool removePrinterSettings;

        /// <summary>
        /// Keeps the initializer defaults; XmlSerializer needs a public parameterless constructor
        /// like this one to create instances.
        /// </summary>
        public ExcelParam()
        {}

        /// <summary>
        /// Takes all nine flags by position in field order; since every parameter is a bool,
        /// swapping two arguments still compiles, so callers must match this order exactly.
        /// </summary>
        public ExcelParam(bool clearActiveCell, bool removeBlankCellAtEnd, bool leaveBorderdCell, bool optimizeFormula,
                          bool removeFormula, bool removeSizeZeroShape, bool removeInvisibleShape, bool removeDuplicateShape,
                          bool removePrinterSettings)
        {
            this.clearActiveCell = clearActiveCell;
            this.removeBlankCellAtEnd = removeBlankCellAtEnd;
            this.leaveBorderdCell = leaveBorderdCell;
            this.optimizeFormula = optimizeFormula;
            this.removeFormula = removeFormula;
            this.removeSizeZeroShape = removeSizeZeroShape;
            this.removeInvisibleShape = removeInvisibleShape;
            this.removeDuplicateShape = removeDuplicateShape;
            this.removePrinterSettings = removePrinterSettings;
        }

        /// <summary>
        /// Starts from a default instance and lets CopyTo overwrite all nine fields, so the result
        /// is a separate object with the same values.
        /// </summary>
        public ExcelParam Copy()
        {
            var dst = new ExcelParam();
            CopyTo(dst);
            return dst;
        }

        /// <summary>
        /// Writes every field of dst directly; a field added to the class must be added here too,
        /// or copies will silently keep its default.
        /// </summary>
        public void CopyTo(ExcelParam dst)
        {
            dst.clearActiveCell = this.clearActiveCell;
            dst.removeBlankCellAtEnd = this.removeBlankCellAtEnd;
            dst.leaveBorderdCell = this.leaveBorderdCell;
            dst.optimizeFormula = this.optimizeFormula;
            dst.removeFormula = this.removeFormula;
            dst.removeSizeZeroShape = this.removeSizeZeroShape;
            dst.removeInvisibleShape = this.removeInvisibleShape;
            dst.removeDuplicateShape = this.removeDuplicateShape;
            dst.removePrinterSettings = this.removePrinterSettings;
        }

        /// <summary>
        /// Every property below follows one pattern: the getter returns the backing field and the
        /// setter assigns it without comparing it to the old value, so RaisePropertyChanged runs
        /// even when the value is unchanged.
        /// </summary>
        public bool ClearActiveCell
        {
            get { return clearActiveCell; }

            set
            {
                clearActiveCell = value;
                RaisePropertyChanged("ClearActiveCell");
            }
        }

        public bool RemoveBlankCellAtEnd
        {
            get { return removeBlankCellAtEnd; }

            set
            {
                removeBlankCellAtEnd = value;
                RaisePropertyChanged("RemoveBlankCellAtEnd");
            }
        }

        public bool LeaveBorderdCell
        {
            get { return leaveBorderdCell; }

            set
            {
                leaveBorderdCell = value;
                RaisePropertyChanged("LeaveBorderdCell");
            }
        }

        public bool OptimizeFormula
        {
            get { return optimizeFormula; }

            set
            {
                optimizeFormula = value;
                RaisePropertyChanged("OptimizeFormula");
            }
        }

        public bool RemoveFormula
        {
            get { return removeFormula; }

            set
            {
                removeFormula = value;
                RaisePropertyChanged("RemoveFormula");
            }
        }

        public bool RemoveSizeZeroShape
        {
            get { return removeSizeZeroShape; }

            set
            {
                removeSizeZeroShape = value;
                RaisePropertyChanged("RemoveSizeZeroShape");
            }
        }

        public bool RemoveInvisibleShape
        {
            get { return removeInvisibleShape; }

            set
            {
                removeInvisibleShape = value;
                RaisePropertyChanged("RemoveInvisibleShape");
            }
        }

        public bool RemoveDuplicateShape
        {
            get { return removeDuplicateShape; }

            set
            {
                removeDuplicateShape = value;
                RaisePropertyChanged("RemoveDuplicateShape");
            }
        }

        public bool RemovePrinterSettings
        {
            get { return removePrinterSettings; }

            set
            {
                removePrinterSettings = value;
                RaisePropertyChanged("RemovePrinterSettings");
            }
        }
    }
}
