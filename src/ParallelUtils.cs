using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OptiOpenXML
{
    static class ParallelUtils
    {
        /// <summary>
        /// Parallel.ForEach: failures come out as one AggregateException, a cancelled token as
        /// OperationCanceledException.
        /// </summary>
        public static ParallelLoopResult ForEachEx<T>(IEnumerable<T> source, ParallelOptions options, Action<T> body)
        {
            return Parallel.ForEach(source, options, body);
        }

        public static ParallelLoopResult ForEachEx<T>(IEnumerable<T> source, ParallelOptions options, Action<T, ParallelLoopState> body)
        {
            return Parallel.ForEach(source, options, body);
        }
    }
}
