using System;
using System.Diagnostics;

namespace OptiOpenXML.Tools
{
    /// <summary>
    /// A command-line tool run to its end with no window and no shell, with its output kept.
    /// </summary>
    class BackgroundProcess : IDisposable
    {
        private readonly Process process;

        private BackgroundProcess(Process process, string stdOutText, string stdErrorText)
        {
            this.process = process;
            StdOutText = stdOutText;
            StdErrorText = stdErrorText;
        }

        public int ExitCode => process.ExitCode;
        public string StdOutText { get; private set; }
        public string StdErrorText { get; private set; }

        /// <summary>
        /// Both outputs are read at once, so that neither pipe fills and blocks the tool.
        /// </summary>
        public static BackgroundProcess RunWait(string exePath, string arguments)
        {
            var info = new ProcessStartInfo(exePath, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            var process = Process.Start(info);
            var stdError = process.StandardError.ReadToEndAsync();
            string stdOut = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new BackgroundProcess(process, stdOut, stdError.Result);
        }

        public void Dispose()
        {
            process.Dispose();
        }
    }
}
