/*
 * Runs a remote log-export job and downloads the resulting archive into a local folder. Collectors
 * added first select the collector connector's static "ExportLogs" method with those collectors as
 * its argument; with none, the manager connector's method is used. ExportTo blocks the caller
 * while a thread-pool thread polls the job, raises ExportProgress for each progress entry, and
 * then downloads the file. Cancel only sets a flag that an internal handler copies into each
 * event's Cancel; the poll loop then cancels or terminates the job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using Cyleno.EMS.ClientAPI;
using System.Threading;
using System.Security.Principal;

namespace Cyleno.EMS.ClientAPI
{
    public sealed class ExportLogWorker
    {
        #region constants

        private const string ExportLogsMethod = "ExportLogs";

        #endregion

        public ExportLogWorker(ConnectionSession session):
            this(session, session.GetConnector<CollectorDataContract>(), session.GetConnector<ManagerDataContract>())
        {
        }
        public void AddCollector(string collectorUUID)
        {
            // A UUID containing a single quote is handed to ThrowHelper without querying, because
            // the value is spliced into a quoted filter string below.
            if (collectorUUID != null && collectorUUID.IndexOf('\'') >= 0)
            {
                ThrowHelper.ThrowClApiCollectorInstanceNotFound(collectorUUID);
                return;
            }
            // Only the first matching record is used; if the filter yields nothing, control falls
            // through to the not-found call.
            foreach (CollectorDataContract response in m_collectorStore.Enumerate("Id='" + collectorUUID + "'"))
            {
                CollectorDataWrapper collector = new CollectorDataWrapper(m_session, response);
                AddCollector(collector);
                return;
            }
            ThrowHelper.ThrowClApiCollectorInstanceNotFound(collectorUUID);
        }
        public void AddCollector(CollectorDataWrapper collector)
        {
            if (collector == null)
                throw new ArgumentNullException("collector");

            // Duplicates are detected with List.Contains, i.e. by the wrapper's equality, and
            // raise ArgumentException.
            if(_collectors.Contains(collector))
                throw new ArgumentException();

            _collectors.Add(collector);
        }
        #region Event signaling 
        public event EventHandler<ExportLogProgressEventArgs> ExportProgress;

        private void NotifyProgressChanged(ExportLogProgressEventArgs args)
        {
            var handler = ExportProgress;
            if (handler != null) handler(this, args);
        }
        #endregion

        /// <summary>
        /// ExportTo blocks its thread, so this is meant to be called from another thread or from an
        /// ExportProgress handler.
        /// </summary>
        public void Cancel()
        {
            _cancelPressed = true;
        }

        #region Retrieve logs file
        public string ExportTo(string folder)
        {
            if (folder == null) throw new ArgumentNullException("folder");

			// Get provider
            bool useCollectors = _collectors.Count > 0;
            // GetMethodByName throws ArgumentException when the selected connector exposes no
            // static method with this name.
            ProviderMethodClientWrapper method = 
                  useCollectors ? GetMethodByName(m_collectorStore, ExportLogsMethod) :
                                  GetMethodByName(m_managerDataConnector, ExportLogsMethod);
            
            if (useCollectors) {
                // The collectors go to the provider as one named argument holding an array of
                // their management instances.
                var parm = new KeyValuePair<string, object>("collectors",
                _collectors.ConvertAll<ManagementClass>(c => c.DataInstance).ToArray());

                _exportJob = new ClApiJobWrapper(method.Invoke<IClApiJob>(null, parm));
            }
            else {
                _exportJob = new ClApiJobWrapper(method.Invoke<IClApiJob>(null));
            }
            Exception error = null;
            string file = string.Empty;
            try
            {
                // Subscribed after any caller handlers, so it runs last and ORs the Cancel() flag
                // into the args after they have had their say.
                ExportProgress += ProgressInternal;
                using (ManualResetEvent ev = new ManualResetEvent(false))
                {
                    // The export runs on a pool thread while this thread waits; ExportProgress
                    // handlers therefore run on the pool thread.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            var job = (ClApiJobWrapper)state;
                            file = DoExport(job, folder);
                            ev.Set();
                        }
                        catch (Exception e)
                        {
                            // Any failure is captured and raised again on the calling thread after
                            // the wait ends.
                            error = e;
                            ev.Set();
                        }
                    }, _exportJob);
                    ev.WaitOne();
                }
            }
            finally
            {
                ExportProgress -= ProgressInternal;
            }
            if (error != null) throw error;
            // Cleared only on success; when an error is rethrown the field keeps the job wrapper.
            _exportJob = null;
            return file;
        }
        private string DoExport(ClApiJobWrapper job, string folder)
        {
            string saveFile = string.Empty;
            using (job)
            {
                ExportLogProgressEventArgs eventArgs = new ExportLogProgressEventArgs();
                ClApiJobStatus jobStatus;
                // Polls every 300 ms until the job leaves RUNNING or a cancel is seen.
                while (IterateJobProgress(job, eventArgs, out jobStatus))
                {
                    Thread.Sleep(300);
                }
                // After a cancel, jobStatus still holds RUNNING from the last poll, so neither
                // case matches and an empty string is returned.
                switch (jobStatus)
                {
                    case ClApiJobStatus.COMPLETED_NOERROR:
                        {
                            WindowsIdentity winIdentity = m_session.ImpersonateAs;
                            // The file handle's remote calls are intercepted with the session's
                            // impersonation identity, or with IdentityInjection.Dummy when the
                            // session has none.
                            IRemoteMethodInjection identity = winIdentity != null ? new IdentityInjection(winIdentity) : IdentityInjection.Dummy;
                            RemoteMethodInterceptor interceptor = new RemoteMethodInterceptor(identity);
                            IFileHandle hfile = new RealProxyWrapper<IFileHandle>((IFileHandle)job.GetResult(), interceptor).TransparentProxy;
                            saveFile = DownloadFile(hfile, folder, eventArgs);
                        }
                        break;
                    case ClApiJobStatus.COMPLETED_ERROR:
                        throw job.GetError();
                }
            }//using job 

            return saveFile;
        }

        private string DownloadFile(IFileHandle hfile, string folder, ExportLogProgressEventArgs evargs)
        {
            string saveFile = string.Empty;
            // The returned path is the handle's Name, read before the download starts.
            saveFile = hfile.Name;
            FileDownloader fileDownload = new FileDownloader(hfile);

            // Switching to COPY_ARCHIVE makes ProgressPercentage map into the upper half (50-100)
            // of TotalProgress.
            evargs.Stage = ExportLogStage.COPY_ARCHIVE;

            EventHandler<DownloadFileProgressEventArgs> progress = (sender, eventArgs) =>
            {
                evargs.Description = "Copy file ";
                evargs.ProgressPercentage = eventArgs.CompletePercent;
                NotifyProgressChanged(evargs);
            };
            try
            {
                fileDownload.DownloadProgress += progress;
                fileDownload.SaveTo(folder);

            }
            finally
            {
                // Detached in finally so the downloader does not keep invoking this closure after
                // SaveTo returns or throws.
                fileDownload.DownloadProgress -= progress;
            }
            return saveFile;
        }

        private void ProgressInternal(object sender, ExportLogProgressEventArgs args)
        {
            // Never clears a cancel already requested by another handler.
            args.Cancel = args.Cancel || _cancelPressed;
        }
        private bool IterateJobProgress(ClApiJobWrapper job, ExportLogProgressEventArgs evargs, out ClApiJobStatus jobStatus)
        {
            // A null progress array is treated as empty.
            JobProgressInfo[] jobProgress = job.GetProgressInfo(out jobStatus) ?? (EmptyJobProgress);

            if (jobStatus != ClApiJobStatus.RUNNING) { return false; }

            // Cancellation is only observed through these args; with no progress entries in a
            // poll, a pending Cancel() call is not noticed until a later poll raises an event.
            bool isCancelPressed = evargs.Cancel;
            // evargs.Cancel is re-read after each notification, so the loop stops right after the
            // first handler that sets it.
            for (int i = 0; i < jobProgress.Length && !isCancelPressed; isCancelPressed = evargs.Cancel, ++i)
            {
                evargs.Description = jobProgress[i].Description ?? string.Empty;
                evargs.ProgressPercentage = jobProgress[i].CompletePercentage;
                NotifyProgressChanged(evargs);
            }
            // Job.Cancel(5000) is tried first, and Terminate is used only when that call returns
            // false.
            if (isCancelPressed && !job.Cancel(5000))
            {
                job.Terminate();
            }
            return !isCancelPressed;
        }
        #endregion Eof "Retrieve logs file"

        #region Fileds

		// Singal that user request job cancel.
        private bool _cancelPressed;

		// CL Job object. Nullified if job complete.
        private IClApiJob _exportJob;
		
        /// <summary>
        /// Required by the private constructor, which rejects a null value.
        /// </summary>
        private readonly ProviderConnector<CollectorDataContract> m_collectorStore;
		
        private readonly ProviderConnector<ManagerDataContract> m_managerDataConnector;
		
        private readonly ConnectionSession m_session;
		
        /// <summary>
        /// Order of addition is kept and passed to the provider as given.
        /// </summary>
        private List<CollectorDataWrapper> _collectors = new List<CollectorDataWrapper>();

        #endregion 

        #region Private stuff

        private ExportLogWorker(ConnectionSession session, 
            ProviderConnector<CollectorDataContract> collectorStore,
            ProviderConnector<ManagerDataContract> managerDataConnector)
        {
            // The manager connector is stored as is; only the session and the collector connector
            // are checked.
            if (session == null)
                throw new ArgumentNullException("session");

            if (collectorStore == null)
                throw new ArgumentNullException("collectorStore");

            m_session = session;
            m_collectorStore = collectorStore;
            m_managerDataConnector = managerDataConnector;
        }
        /// <summary>
        /// Linear, case-sensitive search of the connector's static provider methods; the first name
        /// match wins.
        /// </summary>
        private static ProviderMethodClientWrapper GetMethodByName<T>(ProviderConnector<T> connector, string methodName) where T : class, IContract
        {
            foreach( ProviderMethodClientWrapper itm in connector.ProviderStaticMethods())
            {
                if (methodName == itm.Name)
                    return itm;
            }
            throw new ArgumentException(methodName);
        }
        private static readonly JobProgressInfo[] EmptyJobProgress = new JobProgressInfo[0];
        #endregion //Eof "Private stuff"
    }
    /// <summary>
    /// Reused across all notifications of one export, so Cancel and Stage persist from one event to
    /// the next.
    /// </summary>
    public sealed class ExportLogProgressEventArgs : EventArgs
    {
        public ExportLogProgressEventArgs()
        {
        }
        public ExportLogStage Stage
        {
            get { return _stage; }
            internal set { _stage = value; }
        }

        private ExportLogStage _stage;
        /// <summary>
        /// Set by ExportProgress handlers to request that the running job be cancelled.
        /// </summary>
        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }
        /// <summary>
        /// Combined 0-100 figure derived in the ProgressPercentage setter.
        /// </summary>
        public int TotalProgress
        {
            get { return _totalProgressBar; }
        }
         
        #region Private fields
        private int _totalProgressBar;
        private int _progressPercent;
        private bool _cancel;

        #endregion
        /// <summary>
        /// Set Stage before this, since the stage decides the mapping.
        /// </summary>
        public int ProgressPercentage
        {
            get { return _progressPercent; }
            internal set { 
                _progressPercent = value;
                // ARCHIVE_LOGS fills 0-50 and any other stage fills 50-100, with integer division:
                // 75 gives 37 while archiving and 87 otherwise.
                switch (Stage ) 
                {
                    case ExportLogStage.ARCHIVE_LOGS:
                        _totalProgressBar = value / 2;
                        break;
                    default:
                        _totalProgressBar = 50 +  value / 2;
                        break;
                }
            }
        }

        private string _description = string.Empty;
        public string Description {
            get { return _description; }
            internal set { _description = value; }
        }
    }

}
