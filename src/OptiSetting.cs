/*
 * Loads, resets and saves the application settings as one XML document: temp folder, thread limit,
 * immediate mode, the preset list, the index of the last preset and the options being edited. Load
 * deserializes the file and replaces any preset whose identifier matches a built-in one with a
 * fresh built-in instance. It falls back to the five built-in presets when the file is missing,
 * unreadable or has no presets. CurrentOptions is a separate copy of a preset, and Save writes
 * everything back to the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml.Serialization;
using log4net;

namespace OptiOpenXML
{
  public class OptiSetting
  {
    /// <summary>
    /// Logger named after OptiSetting, used for Load and Save failures.
    /// </summary>
    static readonly ILog log = LogManager.GetLogger( MethodInfo.GetCurrentMethod().DeclaringType );

    /// <summary>
    /// Not part of the XML; Load assigns it after deserializing, and Save needs it set.
    /// </summary>
    [XmlIgnore]
    private string filePath;
    
    public OptiSetting() : this(null) { }
    
    public OptiSetting(string filePath)
    {
      this.filePath = filePath;
      OptionsSet = new ObservableList<OptiOptions>();
    }

    public string TempDirectory
    {
      get;
      set;
    }

    public int MaxThreads
    {
      get;
      set;
    }

    public bool ImmediateMode
    {
      get;
      set;
    }
    
    public OptiOptions CurrentOptions
    {
      get;
      set;
    }
    
    public int LastOptionIndex
    {
      get;
      set;
    }

    public ObservableList<OptiOptions> OptionsSet
    {
      get;
      set;
    }

    public static OptiSetting Load(string filePath)
    {
      OptiSetting setting = null;

      if (File.Exists(filePath))
      {
        try
        {
          using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
          {
            var serializer = new XmlSerializer(typeof(OptiSetting));
            setting = (OptiSetting)serializer.Deserialize(fs);

            // An empty preset list is treated like a failed load and falls through to the
            // defaults.
            if (setting.OptionsSet.Count > 0)
            {
              setting.filePath = filePath;

              // デフォルトの最適化オプションを取得
              var optionsDefaults = CreateDefaultOptions().ToDictionary((op) => { return op.SId; });
              // 設定ファイルの最適化オプションを上書きする
              for (int i = 0; i < setting.OptionsSet.Count; i++)
              {
                // Only entries whose sid names a built-in preset are replaced with the code
                // default, so stored changes to built-in presets are lost on every load. Example:
                // a stored "email" entry becomes the default again, while an entry with a null sid
                // keeps its loaded values.
                if (setting.OptionsSet[i].sid != null && optionsDefaults.TryGetValue(setting.OptionsSet[i].sid, out var options) )
                {
                  setting.OptionsSet[i] = options;
                }
              }

              // A CurrentOptions read from the file is kept as is; only a missing one is rebuilt
              // from the preset at LastOptionIndex.
              if (setting.CurrentOptions == null)
              {
                setting.CurrentOptions = new OptiOptions();
                if (setting.LastOptionIndex < 0 || setting.LastOptionIndex >= setting.OptionsSet.Count)
                {
                  // An out-of-range index, such as 7 with five presets or -1, falls back to 1, the
                  // same preset the fallback path uses.
                  setting.LastOptionIndex = 1;
                }
                // Copied rather than shared, so edits to CurrentOptions leave the listed preset
                // unchanged.
                setting.OptionsSet[setting.LastOptionIndex].CopyTo(setting.CurrentOptions);
              }
              return setting;
            }
          }
        }
        catch (Exception ex)
        {
          // Read and parse errors are logged and swallowed, and the method continues with the
          // defaults.
          log.Error(ex);
        }
      }

      // ファイルからインポートできなかった場合
      setting = new OptiSetting(filePath);
      setting.OptionsSet.AddRange(CreateDefaultOptions());
      // Index 1 is the "print" preset; CurrentOptions gets its own copy of it.
      setting.CurrentOptions = setting.OptionsSet[1].Copy();
      setting.LastOptionIndex = 1;
      return setting;
    }

    public void ResetDefaultOptions()
    {
      // Presets with no SId are skipped because they cannot be keys; two presets with the same SId
      // would make ToDictionary throw.
      var optionsCurrent = OptionsSet.Where((op) => op.SId != null).ToDictionary((op) => { return op.SId; });

      foreach (var opDef in CreateDefaultOptions())
      {
        // A match is overwritten in place, so existing references to that preset stay valid.
        // Presets with other SIds and CurrentOptions are left unchanged.
        if ( optionsCurrent.TryGetValue ( opDef.SId, out var opCurrent ) )
        {
          // 既存のオプションを初期化
          opDef.CopyTo(opCurrent);
        }
        else
        {
          // 新たに追加
          OptionsSet.Add(opDef);
        }
      }
    }

    /// <summary>
    /// Builds new instances on every call, so callers may keep and change them. The order matters
    /// because index 1 is the default preset.
    /// </summary>
    private static List<OptiOptions> CreateDefaultOptions()
    {
      // デフォルト最適化オプション
      return new List<OptiOptions>()
      {
        // 画質劣化無し
        new OptiOptions
        (
          "optimize",
          "画質劣化無し",
          new InputFileParam(false, null, null, "最適化前"),
          new OutputFileParam(null, "（最適化）", null, false, 9),
          new ImageCommonParam(false, false, 220, false, false, false, false, false, true, false, false, 30, 80, false, 0x00ffffff, false, 256),
          new JpegParam(true, false, 80),
          new JpegXrParam(false, 80),
          new PngParam(true, 2),
          new EmfParam(false, 16, 4),
          new OleParam(false, false),
          new ExcelParam(false, false, true, false, false, false, false, false, false)
        ),
        // 印刷用
        new OptiOptions
        (
          "print",
          "印刷用（サイズ大）",
          new InputFileParam(false, null, null, "最適化前"),
          new OutputFileParam(null, "（印刷用）", null, false, 7),
          new ImageCommonParam(false, true, 220, false, true, true, true, true, true, true, true, 30, 80, false, 0x00ffffff, false, 256),
          new JpegParam(true, true, 80),
          new JpegXrParam(true, 80),
          new PngParam(true, 2),
          new EmfParam(true, 16, 4),
          new OleParam(true, false),
          new ExcelParam(false, true, true, false, false, false, false, false, false)
        ),
        // 画面用
        new OptiOptions
        (
          "screen",
          "画面用（サイズ中）",
          new InputFileParam(false, null, null, "最適化前"),
          new OutputFileParam(null, "（画面用）", null, false, 7),
          new ImageCommonParam(false, true, 150, false, true, true, true, true, true, true, true, 30, 80, false, 0x00ffffff, false, 256),
          new JpegParam(true, true, 80),
          new JpegXrParam(true, 80),
          new PngParam(true, 2),
          new EmfParam(true, 16, 4),
          new OleParam(true, false),
          new ExcelParam(false, true, true, false, false, false, false, false, false)
        ),
        // 電子メール用
        new OptiOptions
        (
          "email",
          "電子メール用（サイズ小）",
          new InputFileParam(false, null, null, "最適化前"),
          new OutputFileParam(null, "（電子メール用）", null, false, 7),
          new ImageCommonParam(false, true, 96, false, true, true, true, true, true, true, true, 20, 80, false, 0x00ffffff, true, 256),
          new JpegParam(true, true, 80),
          new JpegXrParam(true, 80),
          new PngParam(true, 12),
          new EmfParam(true, 8, 2),
          new OleParam(true, true),
          new ExcelParam(false, true, true, false, false, false, false, false, true)
        ),
        // 配布用
        new OptiOptions
        (
          "distribut",
          "配布用（サイズ小）",
          new InputFileParam(false, null, null, "最適化前"),
          new OutputFileParam(null, "（配布用）", null, true, 7),
          new ImageCommonParam(false, true, 96, false, true, true, true, true, true, true, true, 20, 80, false, 0x00ffffff, true, 256),
          new JpegParam(true, true, 80),
          new JpegXrParam(true, 80),
          new PngParam(true, 12),
          new EmfParam(true, 8, 2),
          new OleParam(true, true),
          new ExcelParam(true, true, true, false, true, true, true, true, true)
        )
      };
    }

    /// <summary>
    /// Requires filePath, as set by Load. A missing folder is created first, and FileMode.Create
    /// replaces any existing file.
    /// </summary>
    public void Save()
    {
      string folder = Path.GetDirectoryName(filePath);
      if ( !Directory.Exists(folder) )
      {
        Directory.CreateDirectory(folder);
      }

      try
      {
        using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
        {
          var serializer = new XmlSerializer(typeof(OptiSetting));
          serializer.Serialize(fs, this);
        }
      }
      catch ( Exception ex )
      {
        // The error is shown, logged and then rethrown, so the caller still sees the failure.
        MessageBox.Show(ex.Message + ex.StackTrace);
        log.Error(ex);
        throw;
      }
    }
  }
}
