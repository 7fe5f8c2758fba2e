/*
 * Implements IAsyncResult for work that finishes later. SetCompletedHelper stores any failure,
 * marks the result completed and queues the caller's callback on the thread pool. The caller then
 * calls EndInvoke, which rethrows the stored exception so the failure reaches its thread.
 * CompletedSynchronously is always false.
 */
using System;
using System.Threading;
using VimApi60;

namespace ixtaNex.CmdServer
{
    internal class AsyncResult : IAsyncResult
    {
        private readonly string TID = "ASR";

        public AsyncResult(AsyncCallback asyncCallback, object state)
        {
            this.m_exception = null;

            m_asyncCallback = asyncCallback;
            m_asyncState = state;
        }

        public object AsyncState
        {
            get 
            {
                return m_asyncState;
            }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public bool CompletedSynchronously
        {
            get 
            {
                return false;
            }
        }

        public bool IsCompleted
        {
            get;
            private set;
        }

        internal AsyncCallback Callback
        {
            get
            {
                return m_asyncCallback;
            }
        }

        /// <summary>
        /// Pass null for success. The callback runs on a pool thread after IsCompleted is already
        /// true, so a callback that calls EndInvoke sees the final state.
        /// </summary>
        internal void SetCompletedHelper(Exception ex)
        {
            this.m_exception = ex;
            this.IsCompleted = true;
            ThreadPool.QueueUserWorkItem(s => CallbackInternal((IAsyncResult)s), (object)this);
        }

        /// <summary>
        /// Returns normally when the operation succeeded and throws the exception recorded by
        /// SetCompletedHelper when it failed.
        /// </summary>
        internal void EndInvoke()
        {
            if (m_exception != null)
            {
                throw m_exception;
            }
        }

        /// <summary>
        /// Exceptions from the user callback are caught and traced, because an unhandled exception
        /// on a thread-pool work item would end the process.
        /// </summary>
        private void CallbackInternal(IAsyncResult ar)
        {
            try
            {
                if (m_asyncCallback != null)
                {
                    m_asyncCallback(ar);
                }
            }
            catch (Exception ex)
            {
                NTrace.post(1, TID, ex.ToString());
            }
        }

        private Exception m_exception;

        private AsyncCallback m_asyncCallback;
        private object m_asyncState;
	}
}
