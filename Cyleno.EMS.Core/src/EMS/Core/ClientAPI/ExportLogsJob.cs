/*
 * Runs as a background job that gathers the product's log files, a copy of the configuration
 * database and a registry dump in its working directory, packs them into one zip archive and
 * shares that archive as the job result. JobPayloadRoutine chains the three steps so a false
 * return, which only cancellation produces, stops the rest and leaves no result. I/O errors inside
 * the copy and dump steps are logged and skipped rather than failing the job.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core.ClientAPI;

namespace Cyleno.EMS.Core.ClientAPI
{
    sealed class ExportLogsJob : ClApiJobBase
    {
        private static readonly Tid TID = new Tid(typeof(ExportLogsJob), "JOBEL");

        FileSharingService m_fileSharingService;
        string m_archivePath;

        int m_progressCurrentPos;
        int m_progressTotalLength;

        public ExportLogsJob()
        {}

        /// <summary>
        /// Must be called before the job runs, since the payload uses the service at the end; null
        /// is rejected.
        /// </summary>
        public void SetArguments(FileSharingService fileSharingService)
        {
            if (fileSharingService == null)
            {
                throw new ArgumentNullException("fileSharingService");
            }
            m_fileSharingService = fileSharingService;
        }

        protected override void JobPayloadRoutine()
        {
            var transferedFiles = new List<KeyValuePair<string, FileInfo>>();
            var ok = CopyFiles(transferedFiles)
                && DumpRegistry(transferedFiles)
                && CreateZip(transferedFiles);

            if (ok)
            {
                // Reached only when every step finished without cancellation; the share result
                // becomes what GetResult returns.
                ReportProgress(100, "Done");

                // Share zip archive file.
                SetResult(m_fileSharingService.ShareFile(m_archivePath, new SharedFileOptions(FileExportType.DeleteAfterDownload), true));
            }
        }

        private bool CopyFiles(List<KeyValuePair<string, FileInfo>> transferedFiles)
        {
            ReportProgress("Copy files...");

            try
            {
                var cdp = new DirectoryInfo(Path.Combine(WorkingDirectory, "VemLogs"));
                if (!cdp.Exists) cdp.Create();

                var src = Path.Combine(Branding.Instance.ProductRootFolder, "Log");
                var srcVemLogFiles = new DirectoryInfo(src).GetFiles();
                // The extra one counts the database copy; the registry dump is not counted, so
                // progress can reach 100 before the last entry (see CreateZip).
                m_progressTotalLength = srcVemLogFiles.Length + 1 /* + config DB file */;

                foreach (var srcFile in srcVemLogFiles)
                {
                    var dst = Path.Combine(cdp.FullName, srcFile.Name);
                    NTrace.post(NTrace.SEVERITY_TURBO, TID, "Copy file: " + dst);

                    // Checked before each file, so files already copied stay in the folder but
                    // nothing is archived.
                    if (CancellationPending)
                    {
                        ReportProgress("Copy files. Canceled");
                        return false;
                    }

                    try
                    {
                        var dstFile = new FileInfo(dst);
                        // The source is opened with FileShare.ReadWrite so logs still held open
                        // for writing can be read; the destination is overwritten.
                        using (FileStream fs = dstFile.Open(FileMode.Create, FileAccess.Write, FileShare.None))
                        using (FileStream srcStream = srcFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            srcStream.Forwarding64KBuffer(fs);
                        }
                        transferedFiles.Add(new KeyValuePair<string, FileInfo>("ZentaRia", dstFile));
                    }
                    catch (Exception ex)
                    {
                        // A failed file is logged and left out of the archive; the loop goes on
                        // with the next one.
                        NTrace.post(1, TID, "Error: " + ex.ToString());
                    }
                }

                // Dump config Db.
                var confgDb = new FileInfo(Branding.Instance.GetDbFileFullPath());
                // The database is stored under a fixed name; a failure here is only logged, and
                // the files copied so far still go into the archive.
                transferedFiles.Add(new KeyValuePair<string, FileInfo>("ZentaRia", confgDb.CopyTo(Path.Combine(cdp.FullName, "vemState.db.xml"), true)));
            }
            catch (Exception ex)
            {
                // If the Log folder is missing, GetFiles throws here, nothing is copied and the
                // step still returns true.
                NTrace.post(1, TID, "Error: " + ex.ToString());
            }

            ReportProgress("Copy files. Done");
            return true;
        }

        private bool DumpRegistry(List<KeyValuePair<string, FileInfo>> transferedFiles)
        {
            ReportProgress("Dump Registry ...");
            if (CancellationPending)
            {
                ReportProgress("Dump Registry... Canceled");
                return false;
            }

            try
            {
                var regPath = Branding.Instance.RegPathRoot;
                NTrace.post(NTrace.SEVERITY_TURBO, TID, "Dump Registry; Path: " + regPath);

                var regdumper = new RegistryDump();
                var dumpFile = new FileInfo(Path.Combine(WorkingDirectory, "zentaria_" + Environment.MachineName + ".reg.txt"));
                using (var s = dumpFile.Open(FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    regdumper.Write(s, regPath);
                }

                NTrace.post(NTrace.SEVERITY_TURBO, TID, "Registry dump success.");
                // Added only after the dump was written, so a failed dump leaves its file out of
                // the archive.
                transferedFiles.Add(new KeyValuePair<string, FileInfo>("RegDump", dumpFile));
            }
            catch (Exception ex)
            {
                NTrace.post(1, TID, "Reg dump error: " + ex.ToString());
            }

            ReportProgress("Dump Registry... Done");
            return true;
        }
        private bool CreateZip(List<KeyValuePair<string, FileInfo>> transferedFiles)
        {
            ReportProgress("Creating zip archive...");

            // The name holds the local date as day, full month name and year, so a second export
            // on the same day replaces the first archive; File.Delete does nothing when no file
            // exists.
            var zipFile = Path.Combine(WorkingDirectory, string.Format("{0}_{1}.zip", "Logs", DateTime.Now.ToString("d_MMMM_yyyy")));
            File.Delete(zipFile);
            using (ZipFile zip = new ZipFile(zipFile))
            {
                EventHandler<SaveProgressEventArgs> onSaveProgress = (object sender, SaveProgressEventArgs arg) =>
                {
                    if (CancellationPending)
                    {
                        // Cancelling from the progress event stops Save; the check after Save then
                        // returns false and m_archivePath stays unset.
                        arg.Cancel = true;
                    }
                    else if (arg.EventType == ZipProgressEventType.Saving_AfterWriteEntry && arg.CurrentEntry != null)
                    {
                        var s = "Compressing: " + Path.GetFileName(arg.CurrentEntry.FileName);
                        NTrace.post(NTrace.SEVERITY_RELEASE, TID, s);
                        ++m_progressCurrentPos;
                        // Math.Max keeps the value at or below 100 and avoids division by zero.
                        // Example: 4 log files give a total of 5; with the registry dump there are
                        // 6 entries, so entry 2 reports 40 and entries 5 and 6 both report 100.
                        ReportProgress(m_progressCurrentPos * 100 / Math.Max(m_progressTotalLength, m_progressCurrentPos), s);
                    }
                };

                zip.SaveProgress += onSaveProgress;
                try
                {
                    foreach (var transferedFile in transferedFiles)
                    {
                        // The key becomes the folder inside the archive, so logs and the database
                        // share one folder and the dump sits in another.
                        zip.AddFile(transferedFile.Value.FullName, transferedFile.Key);
                    }

                    zip.Save();

                    if (CancellationPending)
                    {
                        ReportProgress("Creating zip archive... Canceled");
                        return false;
                    }
                }
                finally
                {
                    // Detached in finally so the handler does not outlive this call; an exception
                    // from Save still propagates and fails the job.
                    zip.SaveProgress -= onSaveProgress;
                }
            }

            ReportProgress("Creating zip archive... Done");

            m_archivePath = zipFile;
            return true;
        }

        /// <summary>
        /// Every message, including those from the base one-argument overload, is traced before
        /// being queued for GetProgressInfo.
        /// </summary>
        protected override void ReportProgress(int progress, string messsage)
        {
            NTrace.post(NTrace.SEVERITY_TURBO, TID, messsage);
            base.ReportProgress(progress, messsage);
        }
    }
}
