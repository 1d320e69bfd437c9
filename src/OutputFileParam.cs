/*
 * Stores the output settings of an options set: name prefix and suffix, target folder,
 * read-only-recommended flag and compression level. Each value is a public field marked XmlIgnore,
 * together with a property that raises a change notification. Only the properties are serialized,
 * so each value appears in the XML once.
 */
using System.Xml.Serialization;

namespace OptiOpenXML
{
    /// <summary>
    /// 出力ファイルの設定用に保持するパラメータ
    /// </summary>
    public class OutputFileParam : ViewModelBase
    {
        /// <summary>出力ファイルの接頭文字</summary>
        [XmlIgnore]
        public string prefix;

        /// <summary>出力ファイルの接尾文字</summary>
        [XmlIgnore]
        public string suffix;

        /// <summary>出力先のフォルダパス</summary>
        [XmlIgnore]
        public string outFolder;

        /// <summary>読み取り専用推奨にするか</summary>
        [XmlIgnore]
        public bool readOnlyRecommended;

        /// <summary>
        /// 出力ファイルの圧縮率
        /// </summary>
        [XmlIgnore]
        public int compressionLevel = 7; //元に戻した時など補正が入らない箇所を想定しデフォルト値を設定する

        /// <summary>
        /// 引数無しコンストラクタ
        /// </summary>
        public OutputFileParam()
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="prefix">出力ファイルの接頭文字</param>
        /// <param name="suffix">出力ファイルの接尾文字</param>
        /// <param name="outFolder">出力先フォルダ</param>
        /// <param name="readOnlyRecommended">読み取り専用推奨にするかどうか</param>
        /// <param name="compressionLevel">出力ファイルの圧縮率</param>
        public OutputFileParam(string prefix, string suffix, string outFolder, bool readOnlyRecommended, int compressionLevel)
        {
            // Fields are assigned directly, so construction raises no notifications.
            this.prefix = prefix;
            this.suffix = suffix;
            this.outFolder = outFolder;
            this.readOnlyRecommended = readOnlyRecommended;
            this.compressionLevel = compressionLevel;
        }

        /// <summary>
        /// クローンを作成する
        /// </summary>
        /// <returns>クローン</returns>
        public OutputFileParam Copy()
        {
            // Copy starts from the default constructor, then CopyTo overwrites every field,
            // including compressionLevel.
            var clone = new OutputFileParam();
            CopyTo(clone);
            return clone;
        }

        /// <summary>
        /// クローンを作成する
        /// </summary>
        /// <param name="dst">クローンの送信先</param>
        public void CopyTo(OutputFileParam dst)
        {
            // Writes the target's fields, not its properties, so the target raises no
            // PropertyChanged. Bound UI must be refreshed separately, as the OptionsIndex setter
            // does with a null-name notification.
            dst.prefix = this.prefix;
            dst.suffix = this.suffix;
            dst.outFolder = this.outFolder;
            dst.readOnlyRecommended = this.readOnlyRecommended;
            dst.compressionLevel = this.compressionLevel;
        }

        /// <summary>出力ファイルの接頭文字</summary>
        public string Prefix
        {
            get { return prefix; }
            set
            {
                prefix = value;
                RaisePropertyChanged("Prefix");
            }
        }

        /// <summary>出力ファイルの接尾文字</summary>
        public string Suffix
        {
            get { return suffix; }
            set
            {
                suffix = value;
                RaisePropertyChanged("Suffix");
            }
        }

        /// <summary>出力先のフォルダパス</summary>
        public string OutFolder
        {
            get { return outFolder; }
            set
            {
                outFolder = value;
                RaisePropertyChanged("OutFolder");
            }
        }

        /// <summary>読み取り専用推奨にするか</summary>
        public bool ReadOnlyRecommended
        {
            get { return readOnlyRecommended; }
            set
            {
                readOnlyRecommended = value;
                RaisePropertyChanged("ReadOnlyRecommended");
            }
        }

        /// <summary>出力ファイルの圧縮率</summary>
        public int CompressionLevel
        {
            get { return compressionLevel; }
            set
            {
                // No range check is made here; the value is stored as given.
                compressionLevel = value;
                RaisePropertyChanged("CompressionLevel");
            }
        }
    }
}
