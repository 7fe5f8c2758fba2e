/*
 * Extends AsyncResult with what a datastore browse completion needs: the task reference given at
 * construction, plus a settable TaskInfo and string set filled in later by code outside this
 * class.
 */
using System;
using VimApi60;
using System.Collections.Generic;

namespace ixtaNex.CmdServer
{
    /// <summary>
    /// Async result for the datastore files browse task.
    /// </summary>
    internal sealed class BrowseDatastoreAsyncResult : AsyncResult
    {
        private ManagedObjectReference _taskRef;

        public BrowseDatastoreAsyncResult(AsyncCallback asyncCallback, object state, ManagedObjectReference taskRef)
            : base(asyncCallback, state)
        {
            this._taskRef = taskRef;
        }

        internal ManagedObjectReference TaskRef
        {
            get
            {
                return _taskRef;
            }
        }

        internal TaskInfo TaskInfo
        {
            get;
            set;
        }

        internal HashSet<string> ValidFilesSet
        {
            get;
            set;
        }
    }
}
