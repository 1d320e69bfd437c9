using System.Collections.Generic;

namespace OptiOpenXML
{
    /// <summary>
    /// Progress of one step. A null text means "keep the text shown".
    /// </summary>
    public class ProgressCallback : IProgressCallback
    {
        private int total = 1;

        public event ProgressHandler OnProgress;

        public void NotifyProgress(string text, int total, int processed)
        {
            this.total = total;
            OnProgress?.Invoke(text, total, processed);
        }

        /// <summary>
        /// Reports the step as done: processed equals the last total.
        /// </summary>
        public void CompleteProgress(string text)
        {
            OnProgress?.Invoke(text, total, total);
        }
    }

    /// <summary>
    /// Two-level progress of a load or a run: L1 over the files, L2 over the weighted steps of the
    /// current file, with the start, error, retry, cancel and completion notices.
    /// </summary>
    public class L2ProgressCallback
    {
        public event StartEventHandler OnStart;
        public event ProgressHandler OnProgress2;
        public event ErrorHandler OnError;
        public event ConfirmRetryHandler OnConfirmRetry;
        public event CancelEventHandler OnCancel;
        public event CompleteEventHandler OnComplete;

        public L2ProgressCallback()
        {
            L1 = new ProgressCallback();
            L2 = new StepProgress(this);
        }

        public ProgressCallback L1 { get; private set; }

        public StepProgress L2 { get; private set; }

        public void NotifyStart(string text)
        {
            OnStart?.Invoke();
            L1.NotifyProgress(text, 1, 0);
        }

        public void NotifyError(string text)
        {
            OnError?.Invoke(text);
        }

        /// <summary>
        /// Asks the user through OnConfirmRetry; with no handler nothing is retried.
        /// </summary>
        public bool ConfirmRetry(string message)
        {
            var handler = OnConfirmRetry;
            return handler != null && handler(message);
        }

        public void NotifyCancel()
        {
            OnCancel?.Invoke();
        }

        public void NotifyComplete()
        {
            OnComplete?.Invoke();
        }

        /// <summary>
        /// Steps of the current file, each with a weight and the share of it done. Every change
        /// raises OnProgress2 with the sum of the weights and the weighted part done.
        /// </summary>
        public class StepProgress
        {
            private readonly L2ProgressCallback owner;
            private readonly Dictionary<string, int> weights = new Dictionary<string, int>();
            private readonly Dictionary<string, double> done = new Dictionary<string, double>();

            internal StepProgress(L2ProgressCallback owner)
            {
                this.owner = owner;
            }

            public void Reset()
            {
                lock (weights)
                {
                    weights.Clear();
                    done.Clear();
                }
                Raise(null);
            }

            /// <summary>
            /// A key registered again keeps its share done and takes the new weight.
            /// </summary>
            public void RegisterSubProgress(string key, int weight)
            {
                lock (weights)
                {
                    weights[key] = weight;
                    if (!done.ContainsKey(key))
                    {
                        done[key] = 0;
                    }
                }
                Raise(null);
            }

            /// <summary>
            /// The callback's reports fill the key's share.
            /// </summary>
            public void AttachSubProgress(string key, ProgressCallback callback)
            {
                callback.OnProgress += (text, total, processed) => NotifyProgress(key, text, total, processed);
            }

            public void NotifyProgress(string key, string text, int total, int processed)
            {
                lock (weights)
                {
                    done[key] = total == 0 ? 0 : (double)processed / total;
                }
                Raise(text);
            }

            public void CompleteProgress(string key, string text)
            {
                lock (weights)
                {
                    done[key] = 1;
                }
                Raise(text);
            }

            private void Raise(string text)
            {
                int total = 0;
                double processed = 0;
                lock (weights)
                {
                    foreach (var step in weights)
                    {
                        total += step.Value;
                        processed += step.Value * done[step.Key];
                    }
                }
                owner.OnProgress2?.Invoke(text, total, (int)processed);
            }
        }
    }
}
