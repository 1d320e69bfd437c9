/*
 * Starts the application. It loads settings from an OptiOpenXML folder under the user's roaming
 * application data and points OpenXMLFile at the configured temp folder, or at the system temp
 * path when none is set. It then shows the main window over a MainWindowModel. On exit, the
 * model's current MaxThreads is copied into the setting before the model saves and is disposed.
 */
using System;
using System.IO;
using System.Windows;

namespace OptiOpenXML
{
    /// <summary>
    /// 起動: 設定を読み込み、一時フォルダとUIのディスパッチャを渡して、メインウィンドウを表示する
    /// </summary>
    public partial class App : Application
    {
        private OptiSetting setting;
        private MainWindowModel model;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string settingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OptiOpenXML", "OptiSetting.xml");
            setting = OptiSetting.Load(settingPath);
            OXMLFile.OpenXMLFile.Initialize(string.IsNullOrEmpty(setting.TempDirectory) ? Path.GetTempPath() : setting.TempDirectory);
            // Assigned before the model and window exist, so any work they start reaches this UI
            // thread through DispatcherInvoker.
            DispatcherInvoker.Dispatcher = Dispatcher;

            model = new MainWindowModel(setting);
            MainWindow = new MainWindow { DataContext = model };
            MainWindow.Show();
        }

        /// <summary>
        /// 最大スレッド数を設定に残して保存し、一時フォルダを削除する
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            setting.MaxThreads = model.MaxThreads;
            model.SaveSetting();
            model.Dispose();
            base.OnExit(e);
        }
    }
}
