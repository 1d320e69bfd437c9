using System;
using System.Windows.Threading;

namespace OptiOpenXML
{
    /// <summary>
    /// Runs work on the UI thread, whose dispatcher the start hands over. With no dispatcher, or
    /// on its own thread, the action runs at once.
    /// </summary>
    static class DispatcherInvoker
    {
        public static Dispatcher Dispatcher { get; set; }

        /// <summary>Runs the action and waits for it.</summary>
        public static void Invoke(Action action)
        {
            if (RunsAtOnce(out var dispatcher))
            {
                action();
            }
            else
            {
                dispatcher.Invoke(DispatcherPriority.Normal, action);
            }
        }

        /// <summary>Queues the action without waiting.</summary>
        public static void BeginInvoke(Action action)
        {
            if (RunsAtOnce(out var dispatcher))
            {
                action();
            }
            else
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            }
        }

        private static bool RunsAtOnce(out Dispatcher dispatcher)
        {
            dispatcher = Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess();
        }
    }
}
