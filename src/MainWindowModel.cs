/*
 * Holds the state behind the main window: the open documents, the option presets and current
 * options, the thread limit, and the file and step progress bars. Work runs in two background
 * phases. PrepareFile opens, deduplicates and loads the given paths into LoadedFiles, and Optimize
 * then processes each loaded file in order with a copy of the current options. OptiState guards
 * these phases: a phase refuses to start or resets the files depending on the previous state, and
 * every state change is applied on the dispatcher. Progress from the background task reaches the
 * bound properties through the callback's events, also marshalled via DispatcherInvoker.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace OptiOpenXML
{
    /// <summary>
    /// メインウィンドウの代理ビュー兼モデル
    /// </summary>
    class MainWindowModel : ViewModelBase, IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(
            System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>最適化終了イベントのデリゲート定義</summary>
        public delegate void OptimizeEndEventHandler(List<OptimizeResult> results, long time, bool isCancel, List<string> errors);

        /// <summary>
        /// Shared settings object; its CurrentOptions sections are watched so that any edit clears
        /// the selected preset.
        /// </summary>
        private OptiSetting setting;
        private OptimizeState optiState;
        /// <summary>
        /// Owned documents: each is disposed when removed, when the list is reset, or when the
        /// model is disposed.
        /// </summary>
        private ObservableCollection<OXMLFile.OpenXMLFile> loadedFiles;
        private OXMLFile.OpenXMLFile displayFile;
        /// <summary>
        /// Upper bound on parallelism passed both to per-file optimization and to loading files
        /// into memory.
        /// </summary>
        private int maxThreads;
        private CancellationTokenSource cts;
        private bool disposed = false;

        #region 最適化の進捗状況表示用プロパティ

        private string progressFileText;    //ファイル単位の進捗 テキスト
        private double totalFileCount = 1;  //ファイル単位の進捗 最大値
        private double processedFileCount;  //ファイル単位の進捗 現在値
        private string progressStepText;    //ステップ単位の進捗 テキスト
        private double totalStepCount = 1;  //ステップ単位の進捗 最大値
        private double processedStepCount;  //ステップ単位の進捗 現在値

        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="setting">設定内を保持するオブジェクト</param>
        public MainWindowModel(OptiSetting setting)
            :this(setting, setting.MaxThreads)
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="setting">設定内を保持するオブジェクト</param>
        /// <param name="maxThreads">最大スレッド数</param>
        public MainWindowModel(OptiSetting setting, int maxThreads)
        {
            //Modelの設定
            this.setting = setting;

            //最大スレッド数の設定
            if (maxThreads == 0)
            {
                // Zero means no limit, so every processor may be used.
                this.maxThreads = System.Environment.ProcessorCount;
            }
            else
            {
                // Other values are clamped to the range 1 to ProcessorCount. For example, with 8
                // processors, -3 gives 1, 12 gives 8 and 4 stays 4.
                this.maxThreads = Math.Min(Math.Max(1, maxThreads), System.Environment.ProcessorCount);
            }

            //各オプション値を変更した状態を記憶する
            setting.CurrentOptions.InputFile.PropertyChanged += OptiOptionsChanged;
            // The same handler watches all nine option sections, the same set the OptionsIndex
            // setter refreshes.
            setting.CurrentOptions.OutputFile.PropertyChanged += OptiOptionsChanged;
            setting.CurrentOptions.ImageCommon.PropertyChanged += OptiOptionsChanged;
            setting.CurrentOptions.Jpeg.PropertyChanged += OptiOptionsChanged;
            setting.CurrentOptions.JpegXr.PropertyChanged += OptiOptionsChanged;
            setting.CurrentOptions.Png.PropertyChanged += OptiOptionsChanged;
            setting.CurrentOptions.Emf.PropertyChanged += OptiOptionsChanged;
            setting.CurrentOptions.Ole.PropertyChanged += OptiOptionsChanged;
            setting.CurrentOptions.Excel.PropertyChanged += OptiOptionsChanged;

            //readonly propの初期設定
            optiState = OptimizeState.Init;
            loadedFiles = new ObservableCollection<OXMLFile.OpenXMLFile>();
            // The handler also runs for Clear and RemoveAt, so a removal that empties the list
            // leaves DisplayFile null, and the first added file becomes the shown file.
            loadedFiles.CollectionChanged += (s, e) =>
            {
                if (loadedFiles.Count == 0)
                {
                    //開いているファイルが無いときだけ表示を初期化
                    DisplayFile = null;
                    return;
                }

                if (DisplayFile == null)
                {
                    //表示中のファイルが無かったらとりあえず1つ目を表示するようにする
                    DisplayFile = loadedFiles.FirstOrDefault();
                }
            };
        }

        /// <summary>
        /// 最適化時オプションの変更を検知
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OptiOptionsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The OptionsIndex setter refreshes each section with a notification that has no
            // property name after copying a preset. This check ignores those notifications, so
            // selecting a preset does not immediately deselect it.
            if (e.PropertyName != null)
            {
                //前回適用された設定解除の為に-1を設定
                setting.LastOptionIndex = -1;
                //SIDをクリア
                setting.CurrentOptions.sid = null;
                // With the index at -1 and the identity cleared, the edited options no longer
                // claim to be the stored preset.
                setting.CurrentOptions.Name = null;
                //UIで設定解除を視覚的に示すために通知
                RaisePropertyChanged("OptionsIndex");
            }
        }

        #endregion

        #region デストラクタ

        ~MainWindowModel()
        {
            // From the finalizer only the flag is set; managed objects such as the loaded files
            // are not touched on the finalizer thread.
            Dispose(false);
        }

        #endregion

        #region Dispose実装

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second Dispose, or the finalizer after an explicit Dispose, do
            // nothing.
            if (this.disposed)
            {
                return;
            }

            this.disposed = true;

            //開いたファイル資源を開放
            if (disposing)
            {
                DisposeLoadedFiles();
            }
        }

        /// <summary>
        /// Returns the model to its initial state: the files are disposed and removed, and both
        /// progress bars are reset. It is called on the dispatcher when a new batch replaces files
        /// that were already optimized.
        /// </summary>
        public void DisposeLoadedFiles()
        {
            foreach (var file in loadedFiles)
            {
                file.Dispose();
            }

            // Clearing fires the collection handler, which sets DisplayFile to null.
            loadedFiles.Clear();

            OptiState = OptimizeState.Init;
            ProgressFileText = null;
            TotalFileCount = 1;
            ProcessedFileCount = 0;
            ProgressStepText = null;
            TotalStepCount = 1;   //0の場合、ProgressBarでとある動作状態で負荷増大(原因不明)
            ProcessedStepCount = 0;
        }

        public void RemoveFile(OXMLFile.OpenXMLFile openXMLFile)
        {
            int removeIndex = loadedFiles.IndexOf(openXMLFile);
            if (removeIndex < 0)
            {
                return;
            }

            // The file is disposed before removal, so the model never keeps a reference to a
            // released file.
            loadedFiles[removeIndex].Dispose();
            loadedFiles.RemoveAt(removeIndex);

            // The shown file becomes the item that slid into the removed slot, then the previous
            // one, then none. For example, with [A,B,C], removing B shows C; removing C from [A,B]
            // shows B; removing the only file shows nothing.
            if (removeIndex < loadedFiles.Count)
            {
                DisplayFile = loadedFiles[removeIndex];
            }
            else if (removeIndex > 0)
            {
                DisplayFile = loadedFiles[removeIndex - 1];
            }
            else
            {
                DisplayFile = null;
            }
        }

        #endregion

        #region バインドプロパティ

        /// <summary>Titleバー文字列</summary>
        public string Title
        {
            get
            {
                // Shows only the major, minor and build parts of the executing assembly's version.
                var ver = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("Word/Excel/PowerPointファイル最適化ツール  Ver. {0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);
            }
        }

        /// <summary>
        /// Index of the selected preset in OptionsSet; -1 means the current options match no
        /// preset.
        /// </summary>
        public int OptionsIndex
        {
            get { return setting.LastOptionIndex; }
            set
            {
                setting.LastOptionIndex = value;
                RaisePropertyChanged("OptionsIndex");
                // A negative index only deselects and leaves CurrentOptions untouched.
                if (setting.LastOptionIndex < 0)
                {
                    return;
                }
                // The preset's values are copied into the existing CurrentOptions object, so the
                // bindings and the handlers attached in the constructor stay attached.
                setting.OptionsSet[setting.LastOptionIndex].CopyTo(setting.CurrentOptions);
                // A null property name tells bindings that all values of the section changed,
                // since the copy itself raises nothing.
                setting.CurrentOptions.InputFile.RaisePropertyChanged(null);
                setting.CurrentOptions.OutputFile.RaisePropertyChanged(null);
                setting.CurrentOptions.ImageCommon.RaisePropertyChanged(null);
                setting.CurrentOptions.Jpeg.RaisePropertyChanged(null);
                setting.CurrentOptions.JpegXr.RaisePropertyChanged(null);
                setting.CurrentOptions.Png.RaisePropertyChanged(null);
                setting.CurrentOptions.Emf.RaisePropertyChanged(null);
                setting.CurrentOptions.Ole.RaisePropertyChanged(null);
                setting.CurrentOptions.Excel.RaisePropertyChanged(null);
            }
        }

        public void ResetDefaultOptions()
        {
            setting.ResetDefaultOptions();
            // Reassigning the same index reruns the setter, so the reset preset values are copied
            // again into CurrentOptions and the UI refreshes.
            OptionsIndex = OptionsIndex;

            //保存する
            SaveSetting();
        }

        public void SaveSetting()
        {
            setting.Save();
        }

        /// <summary>OptiSettingオブジェクト</summary>
        public OptiSetting Setting
        {
            get { return setting; }
        }

        /// <summary>OptiOptionsセット</summary>
        public ObservableList<OptiOptions> OptionsSet
        {
            get { return setting.OptionsSet; }
        }

        /// <summary>設定値</summary>
        public OptiOptions OptiOptions
        {
            get { return setting.CurrentOptions; }
            set
            {
                setting.CurrentOptions = value;
                RaisePropertyChanged("OptiOptions");
            }
        }

        /// <summary>最適化の状態</summary>
        public OptimizeState OptiState
        {
            get { return optiState; }
            set
            {
                optiState = value;
                RaisePropertyChanged("OptiState");
                // CanFileAppend is derived from the state, so it is announced with every state
                // change.
                RaisePropertyChanged("CanFileAppend");
            }
        }

        /// <summary>読み込んだファイル</summary>
        public ObservableCollection<OXMLFile.OpenXMLFile> LoadedFiles
        {
            get { return loadedFiles; }
        }

        /// <summary>表示しているファイル</summary>
        public OXMLFile.OpenXMLFile DisplayFile
        {
            get { return displayFile; }
            set
            {
                displayFile = value;
                RaisePropertyChanged("DisplayFile");
            }
        }

        /// <summary>CPUの最大スレッド数の設定制限</summary>
        public int MaxThreadsLimit
        {
            // Upper limit for the thread setting in the UI; the constructor clamps to the same
            // value.
            get { return System.Environment.ProcessorCount; }
        }

        /// <summary>CPUの最大スレッド数</summary>
        public int MaxThreads
        {
            get { return maxThreads; }
            set
            {
                // Unlike the constructor, the setter stores the value as given, without clamping.
                maxThreads = value;
                RaisePropertyChanged("MaxThreads");
            }
        }

        /// <summary>最適化開始可否</summary>
        public bool CanFileAppend
        {
            get
            {
                // Files may be added while idle, after preparing or after an optimization has
                // finished. They may not be added while Preparing, Running or Cancelling.
                return optiState == OptimizeState.Init
                    || optiState == OptimizeState.Prepared
                    || optiState == OptimizeState.End;
            }
        }

        /// <summary>進捗状況のファイルテキスト</summary>
        public string ProgressFileText
        {
            get { return progressFileText; }
            set
            {
                progressFileText = value;
                RaisePropertyChanged("ProgressFileText");
            }
        }

        /// <summary>進捗状況のファイル合計</summary>
        public double TotalFileCount
        {
            get { return totalFileCount; }
            set
            {
                totalFileCount = value;
                RaisePropertyChanged("TotalFileCount");
            }
        }

        /// <summary>進捗状況のファイル完了数</summary>
        public double ProcessedFileCount
        {
            get { return processedFileCount; }
            set
            {
                processedFileCount = value;
                RaisePropertyChanged("ProcessedFileCount");
            }
        }

        /// <summary>進捗状況のステップテキスト</summary>
        public string ProgressStepText
        {
            get { return progressStepText; }
            set
            {
                progressStepText = value;
                RaisePropertyChanged("ProgressStepText");
            }
        }

        /// <summary>進捗状況のステップ合計</summary>
        public double TotalStepCount
        {
            get { return totalStepCount; }
            set
            {
                totalStepCount = value;
                RaisePropertyChanged("TotalStepCount");
            }
        }

        /// <summary>進捗状況のステップ完了数</summary>
        public double ProcessedStepCount
        {
            get { return processedStepCount; }
            set
            {
                processedStepCount = value;
                RaisePropertyChanged("ProcessedStepCount");
            }
        }

        #endregion

        #region 最適化メソッド

        /// <summary>
        /// 最適化を別タスクで開始する
        /// </summary>
        /// <param name="callback">進捗報告コールバック</param>
        /// <param name="results">処理した結果を格納するリスト</param>
        public void BeginOptimize(L2ProgressCallback callback, List<OptimizeResult> results)
        {
            // Returns at once; the outcome is reported only through the callback's NotifyComplete
            // or NotifyCancel, and results is filled from the background task.
            Task.Factory.StartNew(() => Optimize(callback, results));
        }

        /// <summary>
        /// 最適化を開始する
        /// </summary>
        /// <param name="callback">進捗報告コールバック</param>
        /// <param name="results">処理した結果を格納するリスト</param>
        private void Optimize(L2ProgressCallback callback, List<OptimizeResult> results)
        {
            //もし最適化済みだったらファイルを閉じて最新化する
            bool isEnded;
            // The previous state is read before it is overwritten with Running, so file.Optimize
            // can be told whether these files were already processed once.
            lock (this)
            {
                isEnded = this.optiState == OptimizeState.End;
                DispatcherInvoker.Invoke(() => OptiState = OptimizeState.Running);
            }

            //現在の設定をコピー
            var opt = this.setting.CurrentOptions.Copy();

            //CancellationTokenSource作成
            this.cts = new CancellationTokenSource();

            //処理カウンタ
            int processedFileCount = 0;

            //通知元を設定
            callback.OnProgress2 += (text, total, processed) =>
            {
                // BeginInvoke queues the update without waiting, so the worker is not held up by
                // the UI thread.
                DispatcherInvoker.BeginInvoke(() =>
                {
                    // A null text updates only the counts and keeps the previous step label.
                    if (text != null)
                    {
                        ProgressStepText = text;
                    }

                    // A zero total is shown as 1, in line with the reset values in
                    // DisposeLoadedFiles.
                    TotalStepCount = total == 0 ? 1 : total;
                    ProcessedStepCount = processed;
                });
            };

            callback.NotifyStart("最適化の準備中...");
            bool isCancel = false;

            //ファイルを順次最適化
            foreach (var file in this.loadedFiles)
            {
                // Cancellation is checked between files; within a file it is carried by the token
                // in ParallelOptions.
                if (cts.IsCancellationRequested)
                {
                    //キャンセルされた時はループを抜ける
                    isCancel = true;
                    break;
                }

                // The counter is one ahead in the label so it reads as the file in progress. For
                // example, the second of three files shows (2/3) while the bar shows 1 of 3 done.
                callback.L1.NotifyProgress(string.Format("({1}/{0}) {2}を最適化中...", this.loadedFiles.Count, processedFileCount + 1, file.FileName),
                    this.loadedFiles.Count, processedFileCount);

                ParallelOptions popt = new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxThreads,
                    CancellationToken = cts.Token
                };

                //ファイルを最適化する
                OptimizeResult result;
                // A false result stops the remaining files. A cancel that landed inside the file is
                // reported as a cancel, any other failure as completion.
                bool res = file.Optimize(isEnded, opt, callback, popt, out result);

                //結果を返す
                if (!res)
                {
                    isCancel = cts.IsCancellationRequested;
                    break;
                }
                // Only successful files add a result, so results.Count equals processedFileCount.
                results.Add(result);
                processedFileCount++;
            }

            // End is set even after a cancel or failure, because the files stay open and the next
            // PrepareFile must dispose them first.
            lock (this)
            {
                //ファイルが開いたままなのでフラグを記録しておく
                DispatcherInvoker.Invoke(() => OptiState = OptimizeState.End);
            }

            // The summary counts only successful files. For example, a cancel during the second of
            // three files reports 1 of 3.
            callback.L1.CompleteProgress(string.Format("{0}ファイル中 {1}ファイル 完了", this.loadedFiles.Count, processedFileCount));

            //コールバックを通知する
            if (isCancel)
            {
                callback.NotifyCancel();
            }
            else
            {
                callback.NotifyComplete();
            }
        }

        /// <summary>
        /// 最適化を中断する
        /// </summary>
        public void CancelOptimize()
        {
            // Cancelling only works while Running. The state changes first so the UI shows
            // cancelling before the worker notices the token.
            if (OptiState == OptimizeState.Running)
            {
                OptiState = OptimizeState.Cancelling;
                cts.Cancel();
            }
        }

        #endregion

        /// <summary>
        /// 処理対象のファイルを開く
        /// </summary>
        /// <param name="files">処理対象のファイル一覧</param>
        /// <param name="callback">進捗報告にコールバック</param>
        public void BeginPrepare(List<string> files, L2ProgressCallback callback)
        {
            // Returns at once; completion is reported only through the callback.
            Task.Factory.StartNew(() => PrepareFile(files, callback));
        }

        /// <summary>
        /// 処理対象のファイルを開く
        /// </summary>
        /// <param name="files">処理対象のファイル一覧</param>
        /// <param name="callback">進捗報告にコールバック</param>
        public void PrepareFile(List<string> files, L2ProgressCallback callback)
        {
            //Prepare中の場合は抜ける
            lock (this)
            {
                // Prepared and Init append to the files already loaded; End first discards them.
                switch (optiState)
                {
                    case OptimizeState.Prepared:
                        break;
                    case OptimizeState.Preparing:
                    case OptimizeState.Running:
                    case OptimizeState.Cancelling:
                        // Returns without any callback notification while another phase is active.
                        return;
                    case OptimizeState.End:
                        DispatcherInvoker.Invoke(() => DisposeLoadedFiles());
                        break;
                    case OptimizeState.Init:
                    default:
                        break;
                }
                DispatcherInvoker.Invoke(() => OptiState = OptimizeState.Preparing);
            }

            //処理カウンタ
            int processedFileCount = 0;

            // Runs in two passes: first every new path is opened, then each opened file is
            // extracted and loaded into memory.
            callback.NotifyStart("ファイルをチェック中");

            //すでに開いているファイルは弾く
            var addFilesList = new List<OXMLFile.OpenXMLFile>();
            foreach (var file in files)
            {
                // Duplicates are found by a case-insensitive comparison of the path text with
                // already loaded files and those opened earlier in this call. Different spellings
                // of the same path are not matched.
                String fPath = file.ToLowerInvariant();
                bool isOpened = false;
                foreach (var opened in loadedFiles.Concat(addFilesList))
                {
                    if (fPath == opened.OrgFilePath.ToLowerInvariant())
                    {
                        //開いているファイルが見つかったらループ終了
                        isOpened = true;
                        break;
                    }
                }

                if (!isOpened)
                {
                    //まだ開いていないファイルは開いてみる
                    try
                    {
                        var openedFile = OXMLFile.OpenXMLFile.Open(file);
                        addFilesList.Add(openedFile);
                    }
                    catch (Exception ex)
                    {
                        log.Debug(ex);
                        // A file that cannot be opened still counts as processed, so the bar
                        // advances past it. Skipped duplicates are not counted.
                        processedFileCount++;
                        callback.NotifyError(string.Format("{0} が使用中の為、読み込むことができませんでした。", file));
                    }
                }
            }

            //ファイルをリストに追加する
            foreach (var oxf in addFilesList)
            {
                try
                {
                    // Progress is measured against all requested paths, including those skipped or
                    // failed.
                    callback.L1.NotifyProgress(string.Format("{0} を読み込み中", oxf.FileName), files.Count, processedFileCount);

                    // The step bar is rebuilt for each file with two sub-stages of equal weight:
                    // extraction, then loading into memory.
                    callback.L2.Reset();
                    callback.L2.RegisterSubProgress("Extract", 100);
                    callback.L2.RegisterSubProgress("LoadToMemory", 100);

                    var extProg = new ProgressCallback();
                    callback.L2.AttachSubProgress("Extract", extProg);
                    oxf.ExtractToTemp(extProg);

                    var loadProg = new ProgressCallback();
                    callback.L2.AttachSubProgress("LoadToMemory", loadProg);
                    oxf.LoadToMemory(maxThreads, loadProg);
                    processedFileCount++;

                    // Only a loaded file is added. The add goes through the dispatcher because
                    // LoadedFiles is bound to the UI and its handler sets DisplayFile.
                    DispatcherInvoker.Invoke(() => loadedFiles.Add(oxf));
                    // Skips the Dispose below, which is reached only after one of the handlers.
                    continue;
                }
                catch (OptiFileNotFoundException fex)
                {
                    log.Error(fex);
                    processedFileCount++;
                    callback.NotifyError(string.Format("{0} ファイルが存在しません。", oxf.OrgFilePath));
                }
                catch (OptiNoSupportOfficeFileExcption nex)
                {
                    log.Error(nex);
                    processedFileCount++;
                    callback.NotifyError(string.Format("{0} は対応していないファイル形式です。", oxf.OrgFilePath));
                }
                catch (AggregateException aex)
                {
                    log.Error(aex);
                    processedFileCount++;
                    // Loading can fail with several inner exceptions. Out-of-memory gets its own
                    // message if it is among them.
                    if (aex.InnerExceptions.Where(inner => inner is OutOfMemoryException).Any())
                    {
                        callback.NotifyError(string.Format("メモリ不足の為、{0} の読み込みに失敗しました。", oxf.OrgFilePath));
                    }
                    else
                    {
                        callback.NotifyError(string.Format("{0} の読み込みに失敗しました。", oxf.OrgFilePath));
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    processedFileCount++;
                    callback.NotifyError(string.Format("{0} の読み込みに失敗しました。", oxf.OrgFilePath));
                }

                // A file whose load failed is released and not added.
                oxf.Dispose();
            }

            // Prepared is set even when every file failed, so further files can still be added.
            lock (this)
            {
                DispatcherInvoker.Invoke(() => OptiState = OptimizeState.Prepared);
            }

            callback.L1.CompleteProgress("完了");

            callback.NotifyComplete();
        }

        internal void AddNewOptions(OptiOptions newOptions)
        {
            OptionsSet.Add(newOptions);
            // Selecting the new last entry copies it into CurrentOptions through the OptionsIndex
            // setter.
            OptionsIndex = setting.OptionsSet.Count - 1;
        }

        internal void DeleteOptions(int index)
        {
            OptionsSet.RemoveAt(index);
            // After the removal, the entry that moved into the slot is selected, else the previous
            // one. For example, deleting index 2 of three selects 1. Deleting the only preset
            // gives -1, which leaves CurrentOptions unchanged.
            if (index < OptionsSet.Count)
            {
                OptionsIndex = index;
            }
            else
            {
                OptionsIndex = index - 1;
            }
        }
    }
}
