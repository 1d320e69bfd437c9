/*
 * Code-behind of the main window, which reads its MainWindowModel from DataContext. Button and
 * drop handlers pass work to the model: files are filtered to OpenXML ones and handed to
 * BeginPrepare, and optimization goes to BeginOptimize with a result list. Each run gets a fresh
 * L2ProgressCallback whose handlers push file progress into the model on the UI thread, collect
 * errors in a locked list and ask about retries with a blocking dialog. When a run completes or is
 * cancelled, its results and errors are shown in one message box, and in immediate mode a finished
 * load starts optimization at once.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using OptiOpenXML.OXMLFile;

namespace OptiOpenXML
{
    /// <summary>
    /// メインウィンドウ。DataContext は MainWindowModel
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private MainWindowModel Model => (MainWindowModel)DataContext;

        #region オプション

        private void AddOptions_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only name adds nothing and leaves the text box as typed.
            if (string.IsNullOrWhiteSpace(NewOptionsName.Text))
            {
                return;
            }
            // 設定ファイル上の識別子は組み込みのオプションだけが持つ
            var options = Model.OptiOptions.Copy();
            options.SId = null;
            options.Name = NewOptionsName.Text;
            Model.AddNewOptions(options);
            NewOptionsName.Clear();
        }

        private void DeleteOptions_Click(object sender, RoutedEventArgs e)
        {
            // A negative index is skipped, so DeleteOptions is only called with a non-negative
            // index.
            if (Model.OptionsIndex >= 0)
            {
                Model.DeleteOptions(Model.OptionsIndex);
            }
        }

        private void ResetOptions_Click(object sender, RoutedEventArgs e)
        {
            Model.ResetDefaultOptions();
        }

        #endregion

        #region ファイル

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Word/Excel/PowerPoint|*.docx;*.docm;*.dotx;*.dotm;*.xlsx;*.xlsm;*.xltx;*.xltm;*.xlam;*.pptx;*.pptm;*.potx;*.potm;*.ppam;*.ppsx;*.ppsm"
            };
            if (dialog.ShowDialog(this) == true)
            {
                Prepare(dialog.FileNames);
            }
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // Drags that carry no file list give something other than a string array here and are
            // ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                Prepare(files);
            }
        }

        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            Model.RemoveFile(Model.DisplayFile);
        }

        /// <summary>
        /// 対応するファイルだけを読み込む。即時モードなら読み込み後に最適化する
        /// </summary>
        private void Prepare(IEnumerable<string> paths)
        {
            // Unsupported paths are dropped silently; if none remain or the model refuses more
            // files, nothing is loaded and no message appears.
            var files = paths.Where(OpenXMLFile.IsOpenXMLFile).ToList();
            if (files.Count == 0 || !Model.CanFileAppend)
            {
                return;
            }
            var errors = new List<string>();
            var callback = CreateCallback(errors);
            // The completion notice may arrive on a worker thread, so its work is queued to the UI
            // thread; the empty StringBuilder means only errors are shown, and no box appears when
            // there are none.
            callback.OnComplete += () => DispatcherInvoker.BeginInvoke(() =>
            {
                ShowMessage(new StringBuilder(), errors);
                if (Model.Setting.ImmediateMode)
                {
                    Optimize();
                }
            });
            Model.BeginPrepare(files, callback);
        }

        #endregion

        #region 最適化

        private void Optimize_Click(object sender, RoutedEventArgs e)
        {
            Optimize();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Model.CancelOptimize();
        }

        private void Optimize()
        {
            var errors = new List<string>();
            var results = new List<OptimizeResult>();
            var callback = CreateCallback(errors);
            // Started before BeginOptimize, so the time in the final message spans the run up to
            // the completion or cancel notice.
            var watch = Stopwatch.StartNew();
            MainWindowModel.OptimizeEndEventHandler end = OptimizeEnd;
            // Both handlers share the results list passed to BeginOptimize below and the same
            // error list; they differ only in the cancel flag.
            callback.OnComplete += () => DispatcherInvoker.BeginInvoke(() => end(results, watch.ElapsedMilliseconds, false, errors));
            callback.OnCancel += () => DispatcherInvoker.BeginInvoke(() => end(results, watch.ElapsedMilliseconds, true, errors));
            Model.BeginOptimize(callback, results);
        }

        /// <summary>
        /// 最適化した各ファイルのサイズとエラーを表示する
        /// </summary>
        private void OptimizeEnd(List<OptimizeResult> results, long time, bool isCancel, List<string> errors)
        {
            var text = new StringBuilder();
            // time is in milliseconds; e.g. 12345 becomes 12.345 seconds and is shown as 12.3 with
            // N1.
            text.AppendLine(string.Format(isCancel ? "最適化を中断しました。({0:N1}秒)" : "最適化が完了しました。({0:N1}秒)", time / 1000.0));
            foreach (var result in results)
            {
                text.AppendLine(string.Format("{0}: {1:N0} バイト → {2:N0} バイト", result.OutputFilePath, result.SizeBefore, result.SizeAfter));
            }
            ShowMessage(text, errors);
        }

        private void ShowMessage(StringBuilder text, List<string> errors)
        {
            // The OnError handler locks the same list and can run on worker threads while this
            // reads it.
            lock (errors)
            {
                foreach (var error in errors)
                {
                    text.AppendLine(error);
                }
            }
            // A successful load with no errors leaves the text empty, so nothing is shown.
            if (text.Length > 0)
            {
                MessageBox.Show(this, text.ToString(), Title);
            }
        }

        #endregion

        /// <summary>
        /// 読み込みまたは最適化1回分の進捗報告。ファイル単位の進捗をモデルに渡し、エラーを集め、再試行を尋ねる
        /// </summary>
        private L2ProgressCallback CreateCallback(List<string> errors)
        {
            var callback = new L2ProgressCallback();
            callback.L1.OnProgress += (text, total, processed) => DispatcherInvoker.BeginInvoke(() =>
            {
                // A null text keeps the file name already shown.
                if (text != null)
                {
                    Model.ProgressFileText = text;
                }
                // A zero total is never passed to the model; e.g. total 0 and processed 0 are
                // shown as 0 of 1.
                Model.TotalFileCount = total == 0 ? 1 : total;
                Model.ProcessedFileCount = processed;
            });
            // Added without going to the UI thread, so the list is shared across threads and
            // guarded by its own lock.
            callback.OnError += error =>
            {
                lock (errors)
                {
                    errors.Add(error);
                }
            };
            callback.OnConfirmRetry += message =>
            {
                bool retry = false;
                // Invoke rather than BeginInvoke, because the calling worker must wait for the
                // answer; retry is set inside the UI-thread delegate and read after Invoke
                // returns.
                DispatcherInvoker.Invoke(() => retry = MessageBox.Show(this, message, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);
                return retry;
            };
            return callback;
        }
    }
}
