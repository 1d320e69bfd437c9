/*
 * Groups one named optimization preset: an identifier, a display name and one parameter object per
 * area (input and output file, common image settings, JPEG, JPEG XR, PNG, EMF, OLE, Excel). The
 * parameterless constructor fills every area with a new object. CopyTo relies on that, copying
 * each area into the destination's existing objects instead of swapping references. Properties
 * carry the serialized form and raise change notifications, while the public backing fields are
 * excluded from the XML so that each value is written once.
 */
using System.Xml.Serialization;

namespace OptiOpenXML
{
  /// <summary>
  /// 最適化オプション
  /// </summary>
  public class OptiOptions : ViewModelBase
  {
    /// <summary>
    /// OptiSetting matches this value against its built-in presets when loading and resetting; null
    /// never matches.
    /// </summary>
    [XmlIgnore]
    public string sid; // 設定ファイル上の識別子

    [XmlIgnore]
    public string name; // Ex. 低画質（サイズ小）

    [XmlIgnore]
    public InputFileParam inputFile;
    [XmlIgnore]
    public OutputFileParam outputFile;
    [XmlIgnore]
    public ImageCommonParam imageCommon;
    [XmlIgnore]
    public JpegParam jpeg;
    [XmlIgnore]
    public JpegXrParam jpegXr;
    [XmlIgnore]
    public PngParam png;
    [XmlIgnore]
    public EmfParam emf;
    [XmlIgnore]
    public OleParam ole;
    [XmlIgnore]
    public ExcelParam excel;

    /// <summary>
    /// Every area must be non-null here because CopyTo writes into the destination's area objects
    /// in place.
    /// </summary>
    public OptiOptions()
    {
      inputFile = new InputFileParam();
      outputFile = new OutputFileParam();
      imageCommon = new ImageCommonParam();
      jpeg = new JpegParam();
      jpegXr = new JpegXrParam();
      png = new PngParam();
      emf = new EmfParam();
      ole = new OleParam();
      excel = new ExcelParam();
    }

    /// <summary>
    /// Keeps the given objects by reference without copying them, so a preset built here shares its
    /// area objects with the caller.
    /// </summary>
    public OptiOptions(string sid, string name, InputFileParam ip, OutputFileParam op, ImageCommonParam image, JpegParam jpg, JpegXrParam xr, PngParam png, EmfParam emf, OleParam ole, ExcelParam excel)
    {
      this.sid = sid;
      this.name = name;
      this.inputFile = ip;
      this.outputFile = op;
      this.imageCommon = image;
      this.jpeg = jpg;
      this.jpegXr = xr;
      this.png = png;
      this.emf = emf;
      this.ole = ole;
      this.excel = excel;
    }

    public OptiOptions Copy()
    {
      OptiOptions copy = new OptiOptions();
      CopyTo(copy);
      return copy;
    }

    /// <summary>
    /// Each area is copied through its own CopyTo, so dst keeps the area objects it already had.
    /// sid and name are set through fields, so dst raises no change notification for them.
    /// </summary>
    public void CopyTo(OptiOptions dst)
    {
      dst.sid = sid;
      dst.name = name;
      inputFile.CopyTo(dst.inputFile);
      outputFile.CopyTo(dst.outputFile);
      imageCommon.CopyTo(dst.imageCommon);
      jpeg.CopyTo(dst.jpeg);
      jpegXr.CopyTo(dst.jpegXr);
      png.CopyTo(dst.png);
      emf.CopyTo(dst.emf);
      ole.CopyTo(dst.ole);
      excel.CopyTo(dst.excel);
    }

    /// <summary>
    /// 設定ファイル上の識別子
    /// </summary>
    [XmlAttribute]
    public string SId
    {
      // Written as an XML attribute of the options element rather than as a child element, per the
      // XmlAttribute above.
      get => sid;
      set
      {
        sid = value;
        RaisePropertyChanged(nameof(SId) );
      }
    }
    public string Name
    {
      get => name;
      set
      {
        name = value;
        RaisePropertyChanged(nameof(Name));
      }
    }
    public InputFileParam InputFile
    {
      get => inputFile;
      set
      {
        inputFile = value;
        RaisePropertyChanged(nameof(InputFile));
      }
    }
    public OutputFileParam OutputFile
    {
      get => outputFile;
      set
      {
        outputFile = value;
        RaisePropertyChanged(nameof(OutputFile));
      }
    }
    public ImageCommonParam ImageCommon
    {
      get => imageCommon;
      set
      {
        imageCommon = value;
        RaisePropertyChanged(nameof(ImageCommon));
      }
    }
    public JpegParam Jpeg
    {
      get => jpeg;
      set
      {
        jpeg = value;
        RaisePropertyChanged(nameof(Jpeg));
      }
    }

    public JpegXrParam JpegXr
    {
      get => jpegXr;
      set
      {
        jpegXr = value;
        RaisePropertyChanged(nameof(JpegXr));
      }
    }

    public PngParam Png
    {
      get => png;
      set
      {
        png = value;
        RaisePropertyChanged(nameof(Png));
      }
    }
    public EmfParam Emf
    {
      get => emf;
      set
      {
        emf = value;
        RaisePropertyChanged(nameof(Emf));
      }
    }
    public OleParam Ole
    {
      get => ole;
      set
      {
        ole = value;
        RaisePropertyChanged(nameof(Ole));
      }
    }
    public ExcelParam Excel
    {
      get => excel;
      set
      {
        excel = value;
        RaisePropertyChanged(nameof(Excel));
      }
    }    
  }
}
