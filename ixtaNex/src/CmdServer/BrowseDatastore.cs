/*
 * Browses one datastore asynchronously and turns the result into a filtered, sorted text report.
 * BeginInvoke reads the datastore's summary, browser and virtual machines, collects the file names
 * listed in those machines' file layouts, starts a recursive datastore search task and hands a
 * polling enumerator to the scheduler. EnumProgress polls the task, yields its progress and, once
 * the task leaves the queued or running state or polling fails, stores the final TaskInfo and
 * completes the async result. EndInvoke then builds a DatastoreBrowseReport from the collected
 * names and the exclusion filters and renders it with the parsed sort comparisons. Dispose closes
 * the pipe and disconnects the client, after which BeginInvoke and EndInvoke throw
 * ObjectDisposedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

using ixtaNex.Collectors;
using ixtaNex.CmdServer.Tasks;
using ixtaNex.Ipc;

using VimApi60;

namespace ixtaNex.CmdServer {
    sealed class BrowseDatastore : IAsyncTask<String>, IDisposable {
        /// <summary>
        /// Turns a sort string into a chain of comparisons by exact lookup in a fixed table, not by
        /// general parsing.
        /// </summary>
        sealed class SortOptionParser {
            // Custom parsing for speedup.
            private static readonly String[] PossibleSortingOptions = {
                "S+", "S-", "N+", "N-", "S-N-", "S+N-", "S-N+", "S+N+",
                "N-S-", "N-S+", "N+S-", "N+S+"
            };

            /// <summary>
            /// Each row belongs to the string at the same index in PossibleSortingOptions, so the
            /// two arrays must stay aligned; for example "S-N+" sits at index 6 and maps to
            /// descending size, then ascending file name.
            /// </summary>
            private static Comparison<GarbageFileInfo>[][] ComparisonValues = {
                new [] { GarbageFileInfo.AscSizeComparison },
                new [] { GarbageFileInfo.DescSizeComparison },
                new [] { GarbageFileInfo.AscFileNameComparison },
                new [] { GarbageFileInfo.DescFileNameComparison },
                new [] { GarbageFileInfo.DescSizeComparison,    GarbageFileInfo.DescFileNameComparison },
                new [] { GarbageFileInfo.AscSizeComparison,     GarbageFileInfo.DescFileNameComparison },
                new [] { GarbageFileInfo.DescSizeComparison,    GarbageFileInfo.AscFileNameComparison },
                new [] { GarbageFileInfo.AscSizeComparison,     GarbageFileInfo.AscFileNameComparison },
                new [] { GarbageFileInfo.DescFileNameComparison,GarbageFileInfo.DescSizeComparison },
                new [] { GarbageFileInfo.DescFileNameComparison,GarbageFileInfo.AscSizeComparison },
                new [] { GarbageFileInfo.AscFileNameComparison, GarbageFileInfo.DescSizeComparison },
                new [] { GarbageFileInfo.AscFileNameComparison, GarbageFileInfo.AscSizeComparison },
            };

            /// <summary>
            /// Succeeds only on an exact match after normalisation; on failure sortOptions stays
            /// null and the method returns false.
            /// </summary>
            public static bool Parse(String sortOptStr, out Comparison<GarbageFileInfo>[] sortOptions) {
                sortOptions = null;
                // Only the outer whitespace is trimmed, so " name-size+ " becomes "N-S+" and
                // matches index 9, while "SIZE+ NAME-" becomes "S+ N-" and matches nothing because
                // of the inner space.
                sortOptStr = sortOptStr.ToUpperInvariant().Replace("SIZE", "S").Replace("NAME", "N").Trim();
                for (int i = 0; i < PossibleSortingOptions.Length; i++) {
                    if (PossibleSortingOptions[i].Equals(sortOptStr)) {
                        sortOptions = ComparisonValues[i];
                        return true;
                    }
                }
                return false;
            }
        }

        private VimClient _client;
        private IpcPipe _pipe;
        private CmdPacket _cmd;

        private TopologyNode _taskingObject;
        /// <summary>
        /// Holds one of the shared static rows of ComparisonValues, so it must not be modified.
        /// </summary>
        private Comparison<GarbageFileInfo>[] _sortOprions;
        private String[] _wcExcludeByFileNameFilter;
        private String[] _wcExcludeByFolderPathFilter;

        private bool _disposed;

        /// <summary>
        /// Tag passed to every trace message that this class posts.
        /// </summary>
        private readonly String TID = "DSB";

        public BrowseDatastore(TopologyNode      taskingObject,
                               VimClient         client,
                               CmdPacket         cmd,
                               IpcPipe           pipe,
                               String[]          wcExcludeByFileNameFilter,
                               String[]          wcExcludeByFolderPathFilter,
                               String            sortOprions) {
            if (taskingObject == null) {
                throw new ArgumentNullException("taskingObject");
            }
            if (client == null) {
                throw new ArgumentNullException("client");
            }
            if (cmd == null) {
                throw new ArgumentNullException("cmd");
            }
            if (pipe == null) {
                throw new ArgumentNullException("pipe");
            }
            if (sortOprions == null) {
                throw new ArgumentNullException("sortOprions");
            }
            // A sort string that does not parse stops construction before any field is assigned.
            if (!SortOptionParser.Parse(sortOprions, out _sortOprions)) {
                throw new ArgumentException("Incorrect sorting options.");
            }
            _taskingObject = taskingObject;
            _client = client;
            _cmd = cmd;
            _pipe = pipe;
            // Null filters are replaced with empty arrays, so the report never receives null.
            _wcExcludeByFileNameFilter = wcExcludeByFileNameFilter ?? EmptyArray<String>.Instance;
            _wcExcludeByFolderPathFilter = wcExcludeByFolderPathFilter ?? EmptyArray<String>.Instance;
        }

        public IpcPipe Pipe {
            get {
                return _pipe;
            }
        }

        public CmdPacket CmdPacket {
            get {
                return _cmd;
            }
        }

        /// <summary>
        /// The task always produces a string result through EndInvoke.
        /// </summary>
        public bool HasResult {
            get {
                return true;
            }
        }

        public IAsyncResult BeginInvoke(AsyncCallback taskDoneCallback, Object state) {
            CheckNotDisposed();

            BrowseDatastoreAsyncResult datastoreSearchAr = null; // In case of failure, we will abort before leaving this method.
            try {
                // Matches every file name, lists folders first, and asks for size, type and
                // modification time but not the owner.
                HostDatastoreBrowserSearchSpec searchSpec =
                    new HostDatastoreBrowserSearchSpec {
                        matchPattern = MatchPatternAny,
                        sortFoldersFirst = true,
                        details = new FileQueryFlags {
                            fileOwner = false,
                            fileSize = true,
                            fileType = true,
                            fileOwnerSpecified = true,
                            modification = true
                        }
                    };

                HashSet<String> validPaths = new HashSet<String>();
                // The result maps each object's path string to a Hashtable of property name to
                // value.
                Hashtable rts = _client.getObjectProperties(String.Empty,
                                                            new[] { (ManagedObjectReference)_taskingObject.Payload },
                                                            new[] { "summary", "browser", "vm" });

                // Actually, we have only one loop iteration.
                List<ManagedObjectReference> morVmList = new List<ManagedObjectReference>(0);
                foreach (String pathStr in rts.Keys) {
                    Hashtable dsProps = (Hashtable)rts[pathStr];
                    morVmList.AddRange((ManagedObjectReference[])dsProps["vm"]);
                    // Fetches the file layout of every virtual machine on the datastore in a
                    // single call; a machine with no returned properties is skipped with a
                    // warning.
                    Hashtable vmProps = _client.getObjectProperties(String.Empty, morVmList.ToArray(), VmLayoutExProp);
                    foreach (String morVmStr in vmProps.Keys) {
                        Hashtable properties = (Hashtable)vmProps[morVmStr];
                        if (properties == null) {
                            NTrace.post(TraceLevel.Warning, TID, String.Format("No properties found for specified virtual machine '{0}'. Continue to next.", morVmStr));
                            continue;
                        }
                        VirtualMachineFileLayoutExFileInfo[] fileList = EmptyArray<VirtualMachineFileLayoutExFileInfo>.Instance;
                        VirtualMachineFileLayoutEx layoutEx = (VirtualMachineFileLayoutEx)properties["layoutEx"];
                        if (layoutEx != null && layoutEx.file != null) {
                            fileList = layoutEx.file;
                        }
                        for (int i = 0; i < fileList.Length; i++) {
                            // Null names are stored as empty strings, so the set never contains
                            // null.
                            validPaths.Add(fileList[i].name ?? String.Empty);
                        }
                    }

                    ManagedObjectReference dsBrowser = (ManagedObjectReference)dsProps["browser"];
                    DatastoreSummary summary = (DatastoreSummary)dsProps["summary"];

                    // The datastore path uses the bracket form, so a summary name of "ds1"
                    // searches "[ds1]", which is the datastore root and all its subfolders.
                    ManagedObjectReference taskRef = _client.getService().SearchDatastoreSubFolders_Task(dsBrowser, "[" + summary.name + "]", searchSpec);
                    // The set of machine files travels with the async result, so EndInvoke can
                    // give it to the report.
                    datastoreSearchAr = new BrowseDatastoreAsyncResult(taskDoneCallback, state, taskRef) { ValidFilesSet = validPaths };

                    break;
                }
            } catch (Exception e) {
                // Failures are traced and rethrown, so no polling is scheduled and no async result
                // is returned.
                NTrace.post(TraceLevel.Error, TID, e.ToString());
                throw;
            }

            // Polling is scheduled only after the search task reference exists; from then on the
            // scheduler drives EnumProgress and thereby decides when the result completes.
            TaskEnumProcessScheduler.ScheduleAsyncTaskEnum<String>(EnumProgress(datastoreSearchAr).GetEnumerator());
            return datastoreSearchAr;
        }

        public String EndInvoke(IAsyncResult result) {
            CheckNotDisposed();

            BrowseDatastoreAsyncResult datastoreSearchAr = (BrowseDatastoreAsyncResult)result;
            datastoreSearchAr.EndInvoke(); // Throws if ended not due to success.

            TaskInfo taskInfo = datastoreSearchAr.TaskInfo;
            // The report is named after the tasking object's Name, not the datastore summary name
            // used for the search path.
            String dsName = _taskingObject.Name;
            DatastoreBrowseReport reportObject = new DatastoreBrowseReport(dsName,
                                                                           datastoreSearchAr.ValidFilesSet,
                                                                           _wcExcludeByFileNameFilter,
                                                                           _wcExcludeByFolderPathFilter);

            // Polling stops only outside the queued and running states, so any state other than
            // success or error is reported as unexpected.
            switch (taskInfo.state) {
                case TaskInfoState.success:
                    return reportObject.ToString(taskInfo, _sortOprions);
                case TaskInfoState.error:
                    throw new Exception(taskInfo.error.localizedMessage);
                default:
                    throw new Exception("Unexpected task state: " + taskInfo.state);
            }
        }
        

        // Spin loop.
        public IEnumerable<Int32> EnumProgress(BrowseDatastoreAsyncResult ar) {
            // Each step queries the task once and yields its progress, or 0 when the server does
            // not specify it; the scheduler controls the pause between steps.
            ManagedObjectReference[] taskRefArr = { ar.TaskRef };
            TaskInfo taskInfo = null;
            Exception error = null;
            try {
                do {
                    try {
                        taskInfo = QueryTaskState(taskRefArr);
                    } catch (Exception e) {
                        error = e;
                        // A failed query ends the loop without yielding, and its exception becomes
                        // the completion error.
                        break;
                    }
                    Int32 progress = 0;
                    if (taskInfo.progressSpecified) {
                        progress = taskInfo.progress;
                    }
                    yield return progress;
                } while (taskInfo.state == TaskInfoState.running || taskInfo.state == TaskInfoState.queued);
            } finally {
                // The finally block runs on a normal end, on a query failure, and when the
                // scheduler disposes the enumerator early; TaskInfo is stored before completion so
                // EndInvoke can read it.
                ar.TaskInfo = taskInfo;
                ar.SetCompletedHelper(error);
            }
        }
        
        /// <summary>
        /// Reads the "info" property of the first returned task and throws when none comes back, so
        /// callers never receive null.
        /// </summary>
        private TaskInfo QueryTaskState(ManagedObjectReference[] taskRefArr) {
            TaskInfo taskInfo = null;
            Hashtable rts = _client.getObjectProperties(String.Empty, taskRefArr, TaskPropSpec);
            foreach (String pathStr in rts.Keys) {
                Hashtable properties = (Hashtable)rts[pathStr];
                taskInfo = (TaskInfo)properties["info"];
                break;
            }
            if (taskInfo == null) {
                throw new ApplicationException("Failed to get datastore object properties.");
            }
            return taskInfo;
        }

        #region Dispose pattern

        private void CheckNotDisposed() {
            if (_disposed) {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// The finalizer only clears references; it does not close the pipe or disconnect the
        /// client, because those objects may already have been finalized.
        /// </summary>
        ~BrowseDatastore() {
            Dispose(false);
        }

        private void Dispose(bool disposing) {
            if (!_disposed) {
                // The flag is set first, so repeated or concurrent-finalizer calls do nothing.
                _disposed = true;
                if (disposing) {
                    GC.SuppressFinalize(this);
                }
                _cmd = null;
                // The field is cleared before Close, so the object no longer points to the pipe
                // even if Close throws; in that case the client is neither disconnected nor
                // cleared.
                IpcPipe toDispose = _pipe;
                _pipe = null;
                if (disposing && toDispose != null) {
                    toDispose.Close();
                }
                VimClient vimClient = _client;
                _client = null;
                if (disposing && vimClient != null) {
                    vimClient.disconnect(true);
                }
            }
        }

        public void Dispose() {
            try {
                // Exceptions from Close or disconnect are traced rather than propagated to the
                // caller.
                Dispose(true /*disposing*/);
            } catch (Exception e) {
                NTrace.post(TraceLevel.Error, TID, e.ToString());
            }
        }

        private static readonly String[] TaskPropSpec = { "info" };
        private static readonly String[] VmLayoutExProp = { "layoutEx" };
        /// <summary>
        /// A single "*" pattern, so the search returns every file name.
        /// </summary>
        private static readonly String[] MatchPatternAny = { "*" };

        #endregion
    }
}
