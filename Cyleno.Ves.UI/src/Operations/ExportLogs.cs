/*
 * Exports the logs of chosen collectors into a per-session folder under the application's
 * ExportLogs directory. The export runs on a background thread so the page can poll it. ExportFrom
 * prepares the folders on the request thread; the thread then gets a worker from the repository,
 * adds each collector and subscribes to progress. Callers read progress, error and file path while
 * it runs. Cancel sets a flag the thread checks and also forwards to the worker once it exists.
 */
using Cyleno.EMS.ClientAPI;
using System;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.IO;
using log4net;
using Cyleno.EMS.ClientApi.Ext.View;

namespace Cyleno.Ves.UI.Operations
{
    public class ExportLogs : WebServerOperations
    {
        public const string TEMP_FOLDER_NAME = "ExportLogs";


        private string _error = "";
        /// <summary>
        /// Volatile because the background thread assigns these while request threads read them.
        /// </summary>
        private volatile ExportLogWorker _exporter;
        private volatile bool _cancelled;
        private int _progress;
        private string _filePath;

        private string GetVirtualDirectoryPath()
        {
            // Virtual counterpart of GetPhysicalDirectory, for example "ExportLogs/abc123", used
            // to build the returned file path.
            return string.Format("{0}/{1}", TEMP_FOLDER_NAME, HttpContext.Current.Session.SessionID);
        }

        private ExportLogWorker Exporter
        {
            get{
                if (_exporter != null)
                    return _exporter;

                // Throws until the worker thread has created the exporter.
                throw new Exception("ExportLogs._exporter is null");
            }
            set{_exporter = value;}
        }

        private void SetError(Exception ex)
        {
            _error = ex.Message;
            ILog _log = LogManager.GetLogger(this.GetType());
            _log.Error("ExportLogs failed.", ex);
        }

        public int GetCurrentProgress()
		{
			return _progress;
		}

        public string GetFilePath()
        {
            return _filePath;
        }

        public string GetError()
        {
            return _error;
        }

        public bool IsError()
        {
            // An empty string means no error; SetError stores the exception message.
            return _error != "";
        }

        public void Cancel()
        {
                _cancelled = true;
                // Copied to a local so the null check and the call use the same reference while
                // the worker thread may be assigning it.
                ExportLogWorker exporter = _exporter;
                if (exporter != null)
                    exporter.Cancel();
        }

        public static string GetPhysicalDirectory(HttpSessionState session)
        {
            return GetTempFolderPath() + @"\" + session.SessionID;
        }

        public static string GetTempFolderPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory + TEMP_FOLDER_NAME;
        }

		public void ExportFrom(string[] collectorGUIDs)
		{
            string folderPhysicalPath = null;
            string folderVirtualPath = null;
            try
            {
                // The ExportLogs base folder must already exist; only the per-session subfolder is
                // created here.
                if (!Directory.Exists(GetTempFolderPath()))
                    throw new Exception(string.Format("Cannot find \"{0}\" folder.", GetTempFolderPath()));

                folderPhysicalPath = GetPhysicalDirectory(HttpContext.Current.Session);
                if (!Directory.Exists(folderPhysicalPath))
                    Directory.CreateDirectory(folderPhysicalPath);

                folderVirtualPath = GetVirtualDirectoryPath();
            }
            catch (Exception ex)
            {
                // Setup failures are recorded, and no thread is started.
                SetError(ex);
                return;
            }

            // The client session is captured into a local so the thread does not read it from this
            // object.
            VemClientSession session = this.VemClientSession;
            ThreadStart initFunction = delegate()
            {
                try
                {
                    // fill data
                    CollectorClassRepository repo = new CollectorClassRepository(session);
                    Exporter = repo.ExportLog();
                    foreach (string guid in collectorGUIDs)
                        Exporter.AddCollector(guid);
                    Exporter.ExportProgress += new EventHandler<ExportLogProgressEventArgs>(exporter_ExportProgress);

                    // Applies a cancel that arrived before the worker existed.
                    if (_cancelled)
                        Exporter.Cancel();

                    // make report
                    _filePath = folderVirtualPath + @"/" + Exporter.ExportTo(folderPhysicalPath);
                }
                catch (Exception ex)
                {
                    SetError(ex);
                }
                finally
                {
                    // A new delegate instance still unsubscribes, because delegate equality
                    // compares target and method.
                    if (_exporter != null)
                        _exporter.ExportProgress -= new EventHandler<ExportLogProgressEventArgs>(exporter_ExportProgress);
                }
            };

          // generate the report async
          Thread docGenWorker = new Thread(initFunction);
          docGenWorker.Start();
		}

        void exporter_ExportProgress(object sender, ExportLogProgressEventArgs e)
        {
            _progress = e.TotalProgress;
        }
	
    }
}
