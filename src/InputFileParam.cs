/*
 * Holds one preset's settings for the source file of an optimization: whether it is moved, a
 * prefix, a suffix and a target folder. Each value sits in a public field marked XmlIgnore and is
 * exposed through a property that raises a change notification. XML serialization and data binding
 * both go through the properties. Copy and CopyTo read and write the fields directly.
 */
namespace OptiOpenXML
{
  /// <summary>
  /// 入力ファイルの最適化前と最適化後の設定
  /// </summary>
  public class InputFileParam : ViewModelBase
  {
    /// <summary>
    /// Skipped by XmlSerializer, so the value is written once, through IsMove, rather than twice;
    /// the same holds for the three fields below.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public bool isMove;
    [System.Xml.Serialization.XmlIgnore]
    public string prefix;
    [System.Xml.Serialization.XmlIgnore]
    public string suffix;
    [System.Xml.Serialization.XmlIgnore]
    public string moveFolder;

    public InputFileParam()
    {
    }

    public InputFileParam(bool isMove, string prefix, string suffix, string moveFolder)
    {
      this.isMove = isMove;
      this.prefix = prefix;
      this.suffix = suffix;
      this.moveFolder = moveFolder;
    }

    public InputFileParam Copy()
    {
      InputFileParam copy = new InputFileParam();
      CopyTo(copy);
      return copy;
    }

    /// <summary>
    /// Assigns fields, not properties, so dst raises no property-change notifications and bindings
    /// on dst are not refreshed by this call.
    /// </summary>
    public void CopyTo(InputFileParam dst)
    {
      dst.isMove = this.isMove;
      dst.prefix = this.prefix;
      dst.suffix = this.suffix;
      dst.moveFolder = this.moveFolder;
    }

    /// <summary>
    /// 最適化前のファイルを移動するか
    /// </summary>
    public bool IsMove
    {
      get => isMove;
      set
      {
        isMove = value;
        RaisePropertyChanged(nameof(IsMove));
      }
    }
    /// <summary>
    /// 最適化前ファイル名の接頭辞
    /// </summary>
    public string Prefix
    {
      get => prefix;
      set
      {
        prefix = value;
        RaisePropertyChanged(nameof(Prefix));
      }
    }
    /// <summary>
    /// 最適化前ファイル名の接尾辞
    /// </summary>
    public string Suffix
    {
      get => suffix;
      set
      {
        suffix = value;
        RaisePropertyChanged(nameof(Suffix));
      }
    }
    /// <summary>
    /// 最適化前の移動先フォルダ
    /// </summary>
    public string MoveFolder
    {
      get => moveFolder;
      set
      {
        moveFolder = value;
        RaisePropertyChanged(nameof(MoveFolder));
      }
    }
  }
}
