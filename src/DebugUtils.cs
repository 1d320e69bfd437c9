using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using log4net;

namespace OptiOpenXML
{
    static class DebugUtils
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DebugUtils));

        [ThreadStatic]
        private static Stopwatch watch;

        /// <summary>
        /// Logs at debug level the calling member and the time since the previous call on this
        /// thread.
        /// </summary>
        public static void Measuring([CallerMemberName] string member = null, [CallerFilePath] string file = null)
        {
            if (watch == null)
            {
                watch = Stopwatch.StartNew();
            }
            log.DebugFormat("{0}.{1}: {2} ms", System.IO.Path.GetFileNameWithoutExtension(file), member, watch.ElapsedMilliseconds);
            watch.Restart();
        }
    }
}
