/*
 * Tracks one background operation for a Begin/End pair: a manual-reset event records completion,
 * Complete signals it and then calls the caller's callback, and Dispose closes the event and drops
 * the state, after which Validate rejects the object.
 */
using System;
using System.Threading;
using PortablePersonality.Protocol;

namespace ppYouTubeService
{
    class AsyncResult : IDisposable, IAsyncResult
    {
        private AsyncCallback callback;
        private object state;
        private ManualResetEvent waitHandle;

        public AsyncResult(AsyncCallback callback, object state)
        {
            this.callback = callback;
            this.state = state;
            waitHandle = new ManualResetEvent(false);
        }

        /// <summary>
        /// Sets the event before calling back, so an End method called from inside the callback
        /// finds the operation already done and does not block; any exception thrown by the
        /// callback is swallowed here.
        /// </summary>
        public void Complete()
        {
            try
            {
                waitHandle.Set();
                if (callback != null)
                {
                    callback(this);
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// The null check makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (waitHandle != null)
            {
                waitHandle.Close();
                waitHandle = null;
                state = null;
                callback = null;
            }
        }

        public void Validate()
        {
            if (waitHandle == null)
            {
                throw new InvalidOperationException();
            }
        }

        public object AsyncState
        {
            get { return state; }
        }

        public ManualResetEvent AsyncWaitHandle
        {
            get { return waitHandle; }
        }

        WaitHandle IAsyncResult.AsyncWaitHandle
        {
            get { return AsyncWaitHandle; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return waitHandle.WaitOne(0, false); }
        }
    }
}
