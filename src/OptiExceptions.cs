/*
 * A small exception hierarchy rooted at OptiException, so a single catch of that type handles
 * every subclass here; one subclass also carries a tool's exit code and error text.
 */
using System;

namespace OptiOpenXML
{
    class OptiException : Exception
    {
        public OptiException() { }

        public OptiException(string message) : base(message) { }

        public OptiException(string message, Exception innerException) : base(message, innerException) { }
    }

    class OptiFileNotFoundException : OptiException
    {
        public OptiFileNotFoundException() { }
    }

    class OptiNoSupportOfficeFileExcption : OptiException
    {
        /// <summary>
        /// With a null message, Exception.Message falls back to the framework's default text; the
        /// cause is kept as InnerException.
        /// </summary>
        public OptiNoSupportOfficeFileExcption(Exception innerException) : base(null, innerException) { }
    }

    /// <summary>
    /// A command-line tool that failed; keeps its exit code and error output.
    /// </summary>
    class OptiProcessException : OptiException
    {
        public OptiProcessException(string message, Tools.BackgroundProcess process) : base(message)
        {
            ExitCode = process.ExitCode;
            StdErrorText = process.StdErrorText;
        }

        public int ExitCode { get; private set; }
        public string StdErrorText { get; private set; }
    }
}
