/*
 * Gathers diagnostic files into a working directory, zips them and shares the archive as a
 * one-time file. The files are each selected collector's install folders, the local log folder and
 * state database, and registry dumps. SetArguments must run first: it deduplicates the collectors
 * and builds the copy queue that the payload routine walks. The payload runs four steps in order,
 * and each adds (archive folder, file) pairs to one shared list that the last step turns into zip
 * entries. A step returns false only on cancellation, which skips the later steps and the share;
 * per-file and per-key failures are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Ionic.Zip;


namespace Cyleno.EMS.Core.ClientAPI
{
   internal sealed class ExportCollectorsLogJob : ClApiJobBase
   {
      private readonly static Tid TID = new Tid(typeof(ExportCollectorsLogJob), "JOBEL");

      /// <summary>
      /// Subfolders of each collector's InstallDir whose files are queued; a missing folder is only
      /// traced.
      /// </summary>
      private readonly static string[] ExportFolders = new string[] { @"Log", @"Data", @"Resources", @"xsl" };
      /// <summary>
      /// Registry paths tried in this order for each collector; the first one that dumps without an
      /// exception is kept and the rest are skipped.
      /// </summary>
      private readonly static string[] RegKeyList = new string[] {
         @"HKEY_LOCAL_MACHINE\Software\Cyleno\Cyleno Virtualization Extensions for VMware\Collector" ,
         @"HKEY_LOCAL_MACHINE\Software\lorbetia\Management Center",
         @"HKEY_LOCAL_MACHINE\Software\lorbetia\VIC"
      };

      /// <summary>
      /// A source file and the destination it is copied to under the working directory.
      /// </summary>
      private struct ExportFileData
      {
         public FileInfo SFile;
         public FileInfo DFile;
      }

      private List<ExportFileData> m_filesToExport;
      private CollectorDataContract[] m_collectors;
      private FileSharingService m_fileSharingService;
      private string m_archivePath;

      private int m_progressCurrentPos;   //progres [0..m_progressTotalLength]
      private int m_progressTotalLength;  //total progress operations

      public ExportCollectorsLogJob() : base() { }

      public void SetArguments(CollectorDataContract[] collectors, FileSharingService fileSharingService)
      {
         if (collectors == null) throw new ArgumentNullException(nameof(collectors));
         if (fileSharingService == null) throw new ArgumentNullException(nameof(fileSharingService));

         // Deduplicating first stops two entries for the same collector name from queueing the
         // same destination files twice and dumping the same registry file twice.
         collectors = RemoveDuplicate(collectors);
         NTrace.post(3, TID, $@"Preparing to start job.");
         List<ExportFileData> copyQueue = new List<ExportFileData>(collectors.Length * ExportFolders.Length);
         for (int i = 0; i< collectors.Length; i++)
         {
            CollectorDataContract c = collectors[i];
            NTrace.post(3, TID, $@"Collector {c.Name} GUID [{c.Guid}] Version: {c.Version}");
            for (int j = 0; j < ExportFolders.Length; j++)
            {
               string folderName = ExportFolders[j];
               var eFolder = new DirectoryInfo(Path.Combine(c.InstallDir, folderName));
               // The destination is WorkingDirectory\<name>\<folder>, with trailing backslashes
               // trimmed as in the deduplication key; this relative path later becomes the folder
               // inside the zip.
               string dFolderName = Path.GetFullPath(Path.Combine(WorkingDirectory, $@"{c.Name.TrimEnd('\\')}\{folderName}"));
               if (eFolder.Exists)
               {
                  try
                  {
                     // Only files directly in the folder are queued; subdirectories are not
                     // walked.
                     var files = eFolder.GetFiles();
                     for (int n = 0; n < files.Length; n++)
                     {
                        FileInfo file = files[n];
                        copyQueue.Add(new ExportFileData { SFile = file, DFile = new FileInfo(Path.Combine(dFolderName, file.Name)) });
                     }
                  }
                  catch (System.Security.SecurityException se)
                  {
                     // A security error while listing a folder is logged and that folder is
                     // skipped; other exceptions are not caught here.
                     NTrace.post(1, TID, se.Message);
                  }
               }
               else
               {
                  NTrace.post(3, TID, $@"Export directory not exist. {eFolder.FullName}");
               }
            }
         }
         
         // The fields are set only after the whole queue is built, so an exception above leaves
         // the job without arguments.
         m_fileSharingService = fileSharingService;
         m_collectors = collectors;
         m_filesToExport = copyQueue;
      }

      protected override void JobPayloadRoutine()
      {
         bool success = true;

         // Two units per queued file plus one; with 10 files the total is 21, and the first copied
         // file reports 1*100/21 = 4 percent by integer division.
         m_progressTotalLength = (m_filesToExport.Count * 2) + 1;   //total progress operations *2 and last create zip

         List<KeyValuePair<string, FileInfo>> transferedFiles = null;
         // && short-circuits, so once a step returns false the later steps and the sharing below
         // are skipped; the first step creates transferedFiles and every step adds to it.
         success = success && TransferedFiles(out transferedFiles);
         success = success && CopyVemFiles(transferedFiles);
         success = success && DumpRegistry(transferedFiles);
         success = success && CreateZip(transferedFiles);
         if (success)
         {
            ReportProgress(100, "Done");

            // m_archivePath is set by CreateZip, the last step, which is reached only when the
            // earlier steps succeed.
            FileDescriptor result = m_fileSharingService.ShareFile(m_archivePath, new SharedFileOptions(FileShareType.OneTime), true);
            SetResult(result);
         }
      }

      private CollectorDataContract[] RemoveDuplicate(CollectorDataContract[] collectors)
      {
         List<CollectorDataContract> withoutDuplicate = new List<CollectorDataContract>(collectors.Length);
         for (int i = 0; i < collectors.Length; i++)
         {
            // Names compare ignoring case, with trailing backslashes trimmed; the first occurrence
            // wins and the original order is kept.
            if (withoutDuplicate.FindIndex(c => c.Name.TrimEnd('\\').Equals(collectors[i].Name.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) < 0)
            {
               withoutDuplicate.Add(collectors[i]);
            }
         }

         return withoutDuplicate.ToArray();
      }

      //
      // Copy collector files
      //
      private bool TransferedFiles(out List<KeyValuePair<string, FileInfo>> transferedFiles)
      {
         ReportProgress("Copy collector files...");
         transferedFiles = new List<KeyValuePair<string, FileInfo>>(m_filesToExport.Count);
         foreach (var entry in m_filesToExport)
         {
            var sFile = entry.SFile;
            var dFile = entry.DFile;

            var dFolder = dFile.Directory;
            if (!dFolder.Exists) dFolder.Create();

            try
            {
               // Create overwrites a file left by an earlier export; ReadWrite sharing on the
               // source lets files that are still open for writing be read.
               using (FileStream fs = dFile.Open(FileMode.Create, FileAccess.Write, FileShare.None))
               using (FileStream src = sFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
               {
                  // Cancellation is checked for each file after both streams are open; returning
                  // from inside the using blocks still disposes them.
                  if (CancellationPending)
                  {
                     ReportProgress("Copy collector files... Canceled");
                     return false;
                  }

                  ReportProgress(++m_progressCurrentPos * 100 / m_progressTotalLength, "Copy file: " + sFile.FullName);
                  src.Forwarding64KBuffer(fs);
               }

               // Stripping the working directory prefix leaves the relative folder, e.g.
               // "<name>\Log", which becomes the directory inside the archive.
               var folder = dFile.Directory.FullName.Replace(WorkingDirectory, string.Empty).Trim(Path.DirectorySeparatorChar);
               transferedFiles.Add(new KeyValuePair<string, FileInfo>(folder, dFile));
            }
            catch (Exception ex)
            {
               // A failed file still advances progress so the percentage keeps moving, but it is
               // left out of the archive.
               ReportProgress(++m_progressCurrentPos * 100 / m_progressTotalLength, ex.Message);
            }
         }

         ReportProgress("Copy collector files... Done");
         return true;
      }

      //
      // Copy logs from VEM/Log folder to {WorkingDirectory}/VemLogs/
      //
      private bool CopyVemFiles(List<KeyValuePair<string, FileInfo>> transferedFiles)
      {
         ReportProgress("Copy VEM files...");
         try
         {
            // Files go to WorkingDirectory\VemLogs but are added under the "Vem" folder in the
            // archive.
            var folder = new DirectoryInfo(Path.Combine(WorkingDirectory, "VemLogs"));
            if (!folder.Exists) folder.Create();

            // This relative path resolves against the process's current directory, not against the
            // working directory.
            var logFolder = new DirectoryInfo(Path.GetFullPath("Log"));
            foreach (var file in logFolder.GetFiles())
            {
               string dPath = Path.Combine(folder.FullName, file.Name);
               NTrace.post(3, TID, "Copy file: " + dPath);

               if (CancellationPending)
               {
                  ReportProgress("Copy VEM files... Canceled");
                  return false;
               }

               try
               {
                  var dFile = new FileInfo(dPath);
                  using (FileStream fs = dFile.Open(FileMode.Create, FileAccess.Write, FileShare.None))
                  using (FileStream src = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                  {
                     src.Forwarding64KBuffer(fs);
                  }
                  transferedFiles.Add(new KeyValuePair<string, FileInfo>("Vem", dFile));
               }
               catch (Exception ex)
               {
                  NTrace.post(1, TID, "Error: " + ex.ToString());
               }
            }

            //State db
            var db = new FileInfo(Branding.Instance.GetDbFileFullPath());
            // The state database is copied under a fixed name with overwrite; CopyTo returns the
            // new file, and that copy is what gets archived.
            transferedFiles.Add(new KeyValuePair<string, FileInfo>("Vem", db.CopyTo(Path.Combine(folder.FullName, "vemState.db.xml"), true)));
         }
         catch (Exception ex)
         {
             // Any error outside the per-file copy, such as failing to list the log folder or to
             // copy the database, ends this step early but still reports success.
             NTrace.post(1, TID, "Error: " + ex.ToString());
         }

         ReportProgress("Copy VEM files... Done");
         return true;
      }

      //
      // Dump LORBETIA registry keys. 
      // Collectors - write root path key to <collector_name>.reg.txt file
      // VEM - write to vem_<machine_name>.reg.txt
      //
      private bool DumpRegistry(List<KeyValuePair<string, FileInfo>> transferedFiles)
      {
         ReportProgress("Dump Registry ...");

         //Dump of collector registry key
         foreach (var c in m_collectors)
         {
            // On failure, continue tries the next path; the break after a success stops at the
            // first path that dumped.
            foreach (var regKey in RegKeyList)
            {
               ReportProgress($"Dump key on {c.Name}; Path {regKey}");
               try
               {
                  var keyDump = new RegistryDump(c.Name);
                  // Every attempt for a collector writes the same <name>.reg.txt with
                  // FileMode.Create, so a later attempt replaces whatever an earlier one left.
                  var file = new FileInfo(Path.Combine(WorkingDirectory, c.Name + ".reg.txt"));
                  using (var fs = file.Open(FileMode.Create, FileAccess.Write, FileShare.None))
                  {
                     keyDump.Write(fs, regKey);
                  }

                  NTrace.post(3, TID, "Dump operation success.");
                  transferedFiles.Add(new KeyValuePair<string, FileInfo>("RegDump", file));
               }
               catch(Exception ex)
               {
                  //reading of reg dump not admin rights.
                  NTrace.post(1, TID, "Reg dump error: " + ex.ToString());
                  continue;
               }
               break;
            }
         }

         // Cancellation is checked only after all collector dumps, not between them.
         if (CancellationPending)
         {
            ReportProgress("Dump Registry... Canceled");
            return false;
         }

         //Dump of VEM registry key
         {
            try
            {
               var regKey = Branding.Instance.RegPathRoot;
               NTrace.post(3, TID, @"Dump VEM Registry; Path: " + regKey);
               var keyDump = new RegistryDump();
               // The machine name in the file name keeps this dump apart from the per-collector
               // dumps.
               var file = new FileInfo(Path.Combine(WorkingDirectory, "vem_" + Environment.MachineName + ".reg.txt"));
               using (var fs = file.Open(FileMode.Create, FileAccess.Write, FileShare.None))
               {
                  keyDump.Write(fs, regKey);
               }

               NTrace.post(3, TID, "VEM Registry dump success.");

               transferedFiles.Add(new KeyValuePair<string, FileInfo>("RegDump", file));
            }
            catch (Exception ex)
            {
               //reading of reg dump not admin rights.
               NTrace.post(1, TID, "Reg dump error: " + ex.ToString());
            }
         }


         ReportProgress("Dump Registry... Done");
         return true;
      }

      //
      // Create archive file {WorkingDirectory}/Logs_{CurrentDay_say_June_2018}.zip
      //
      private bool CreateZip(List<KeyValuePair<string, FileInfo>> transferedFiles)
      {
         ReportProgress("Creating zip archive...");
         // The name holds the current day, full month name and year, so a second export on the
         // same day replaces the first through the delete below; File.Delete does not throw when
         // the file is absent.
         string archivePath = Path.Combine(WorkingDirectory, $@"Logs_{DateTime.Now.ToString("d_MMMM_yyyy")}.zip");
         File.Delete(archivePath);

         // Runs during Save: on cancellation it sets Cancel to stop writing, and otherwise each
         // entry about to be written advances progress by one unit.
         EventHandler<SaveProgressEventArgs> saveProgress = (object sender, SaveProgressEventArgs arg) =>
         {
            if (CancellationPending)
            {
               arg.Cancel = true;
               return;
            }

            if (arg.EventType == ZipProgressEventType.Saving_BeforeWriteEntry)
            {
               if(arg.CurrentEntry != null)
               {
                  string msg = $"Compressing: {Path.GetFileName(arg.CurrentEntry.FileName)}";
                  NTrace.post(4, TID, msg);
                  ReportProgress(++m_progressCurrentPos * 100 / m_progressTotalLength, msg);
               }
            }
         };

         using (ZipFile zip = new ZipFile(archivePath))
         {
            zip.SaveProgress += saveProgress;
            try
            {
               foreach (var entry in transferedFiles)
               {
                  // The key is the directory path inside the archive, which keeps the collector
                  // folder, Vem and RegDump grouping.
                  zip.AddFile(entry.Value.FullName, entry.Key);
               }

               zip.Save();

               // On a cancelled save this returns false, so m_archivePath stays unset and nothing
               // is shared.
               if (CancellationPending)
               {
                  ReportProgress("Creating zip archive... Canceled");
                  return false;
               }
            }
            finally
            {
               zip.SaveProgress -= saveProgress;
            }
         }
         ReportProgress("Creating zip archive... Done");

         m_archivePath = archivePath;
         return true;
      }

      /// <summary>
      /// Every message that carries a percentage is also traced at level 3 before the base class
      /// reports it.
      /// </summary>
      protected override void ReportProgress(int progress, string messsage)
      {
         NTrace.post(3, TID, messsage);
         base.ReportProgress(progress, messsage);
      }
   }
}
