/*
 * Runs a task's steps in a fixed order on the calling thread and lets another thread stop it.
 * Execute calls the steps, then signals finished; Cancel sets the volatile stop flag and waits on
 * that signal. Subclasses poll the flag, for example through BlockingThread.
 */
using System;
using System.Threading;

namespace EvmeTor.Market.Core.Task
{
    /// <summary>
    /// A background task in the manner of Android's AsyncTask:
    /// ReloadConfiguration, OnPreExecute, DoInBackground (until stopped), OnPostExecute.
    /// </summary>
    public abstract class AsyncTaskOfAndroid<TParams, TProgress, TResult>
    {
        protected MGConfig config;
        protected volatile bool stop;
        private readonly ManualResetEventSlim finished = new ManualResetEventSlim(false);

        public virtual void ReloadConfiguration(MGConfig cfg)
        {
            this.config = cfg;
        }

        public virtual void OnPreExecute()
        {
        }

        public abstract TResult DoInBackground();

        public virtual void OnPostExecute()
        {
        }

        public TResult Execute(MGConfig cfg)
        {
            try
            {
                ReloadConfiguration(cfg);
                OnPreExecute();
                var result = DoInBackground();
                OnPostExecute();
                return result;
            }
            finally
            {
                // Set even when a step throws, so Cancel does not wait out its timeout after a
                // failure; OnPostExecute is skipped in that case.
                finished.Set();
            }
        }

        /// <summary>
        /// Asks DoInBackground to end and waits until the task has finished.
        /// </summary>
        public bool Cancel(int millisecondsTimeout)
        {
            stop = true;
            // False if Execute has not finished within the timeout; finished is never reset, so
            // once set, every later call returns true at once.
            return finished.Wait(millisecondsTimeout);
        }

        /// <summary>
        /// Sleeps in 50 ms steps for up to interval ms and leaves early once stopped() is true;
        /// interval 200 gives about four naps, and 0 or less returns at once.
        /// </summary>
        protected void BlockingThread(int interval, Func<bool> stopped)
        {
            var until = DateTime.Now.AddMilliseconds(interval);
            while (!stopped() && DateTime.Now < until)
            {
                Thread.Sleep(50);
            }
        }
    }
}
