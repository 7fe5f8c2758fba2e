using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Cyleno.MPInstallLib;
using Cyleno.Setup.Common.Foundation;
using Cyleno.Setup.Common.Util;
using Cyleno.Setup.GaltaZo.Properties;
using Cyleno.Setup.GaltaZo.Types;
using Microsoft.EnterpriseManagement.ManagementPacks;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.Win32;

namespace Cyleno.Setup.GaltaZo
{
    /// <summary>
    /// Imports the bundled management packs into the local server: builds the pack list, verifies
    /// it, installs what is not yet installed, then records the import in the registry.
    /// </summary>
    public class MpImportManager
    {
        static class Constants
        {
            /// <summary>
            /// Local SCOM host
            /// </summary>
            internal const string ScomHost = "localhost";

            internal const string MpRootFolder = "SCOM MPs";

            internal const string MpImportFlagPath = @"SOFTWARE\Cyleno\Cyleno Virtualization Extensions for VMware\Setup";

            internal const string MpImportFlagValue = "MPImport";

            /// <summary>
            /// Only files with these extensions, compared without regard to case, are treated as
            /// packs; anything else in the folders is ignored.
            /// </summary>
            internal static readonly HashSet<string> MpExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".xml", ".mp", ".mpb"
            };

            /// <summary>
            /// MP verification operation result to MPState mapping 
            /// </summary>
            internal static readonly Dictionary<string, MPState> StateMap = new Dictionary<string, MPState>()
            {
                {
                    "ManagementPackWithSameVersionInstalled",
                    MPState.Installed
                },
                {
                    "ManagementPackWithLessVersionInstalled",
                    MPState.UpgradeRequired
                },
                {
                    "ManagementPackWithGreaterVersionInstalled",
                    MPState.Downgrade
                },
                {
                    "CyclicDependencyDetected",
                    MPState.CyclicDependency
                },
                {
                    "UnresolvedManagementPackDependency",
                    MPState.UnresolvedDependency
                }
            };
        }

        /// <summary>
        /// Path to Management Package folder
        /// </summary>
        private readonly string m_mpRootPath;

        /// <summary>
        /// Available Management packages 
        /// </summary>
        private List<MPItem> m_mpList;

        /// <summary>
        /// Function that displays installation progress
        /// </summary>
        private readonly ProgressEventFunc m_progressEvent;

        /// <summary>
        /// Parameters for dialog engine
        /// </summary>
        private readonly VmDialogEngineParameter m_dialogEngineParameter;

        /// <summary>
        /// Total MP count
        /// </summary>
        private int m_totalMp;

        /// <summary>
        /// Current MP imported
        /// </summary>
        private int m_currentMp;

        /// <summary>
        /// MP group folder identifier
        /// </summary>
        private readonly string m_mpFolder;

        /// <summary>
        /// With this constructor the pack list stays null until Import, which then fills it from
        /// the root folder and then from the group subfolder.
        /// </summary>
        public MpImportManager(ProgressEventFunc progressEvent, VmDialogEngineParameter dialogEngineParameter, string mpFolder)
        {
            m_mpFolder = mpFolder;
            m_dialogEngineParameter = dialogEngineParameter;
            m_progressEvent = progressEvent;

            m_mpRootPath = Path.Combine(GeneralUtilProvider.RootPath, Constants.MpRootFolder);
        }

        /// <summary>
        /// With this constructor the list starts with the given files, and Import still appends the
        /// general packs from the root folder to it.
        /// </summary>
        public MpImportManager(ProgressEventFunc progressEvent, VmDialogEngineParameter dialogEngineParameter, IList<string> packFiles)
        {
            m_dialogEngineParameter = dialogEngineParameter;
            m_progressEvent = progressEvent;

            m_mpRootPath = Path.Combine(GeneralUtilProvider.RootPath, Constants.MpRootFolder);

            m_mpList = new List<MPItem>();
            m_mpList.AddRange(
                packFiles
                    .Where(file => Constants.MpExtensions.Contains(Path.GetExtension(file)))
                    .Select(path => new MPItem(path))
                    .ToList());
        }

        /// <summary>
        /// Creates and populates MP list
        /// </summary>
        private void CreateMPList()
        {
            // A null list means the folder constructor was used, so both the general packs and the
            // group folder are read; otherwise only the general packs are added.
            if (m_mpList == null)
            {
                m_mpList = new List<MPItem>();
                PopulateGeneralMp(); // populate general MPs that don't belong to an exact product
                PopulateMpList(m_mpFolder);
            }
            else
                PopulateGeneralMp(); // populate general MPs that don't belong to an exact product
        }

        /// <summary>
        /// Populates MP list
        /// </summary>
        /// <param name="mpGroupFolder">MP group folder identifier</param>
        private void PopulateMpList(string mpGroupFolder)
        {
            if (m_mpList != null)
            {
                string mpGroupFolderPath = Path.Combine(m_mpRootPath, mpGroupFolder);
                // A missing group folder adds nothing and raises no error.
                if (Directory.Exists(mpGroupFolderPath))
                {
                    m_mpList.AddRange(
                        Directory.EnumerateFiles(mpGroupFolderPath)
                            .Where(file => Constants.MpExtensions.Contains(Path.GetExtension(file)))
                            .Select(path => new MPItem(path))
                            .ToList());
                }
            }
        }

        /// <summary>
        /// Populates general MPs, that don't belong to an exact product (for example, library or "common ui" MPs)
        /// </summary>
        private void PopulateGeneralMp()
        {
            if (m_mpList != null)
            {
                if (Directory.Exists(m_mpRootPath))
                {
                    m_mpList.AddRange(
                        Directory.EnumerateFiles(m_mpRootPath)
                            .Where(file => Constants.MpExtensions.Contains(Path.GetExtension(file)))
                            .Select(path => new MPItem(path))
                            .ToList());
                }
            }
        }

        /// <summary>
        /// Performs MP import from the list of the given packages
        /// </summary>
        private void PerformImport()
        {
            // Packs whose verification reported the same version already installed are skipped, so
            // only new or upgraded packs are imported.
            List<string> packFiles = m_mpList
                .Where(selectedMp => selectedMp.State != MPState.Installed)
                .Select(selectedMp => selectedMp.FullPath)
                .ToList();

            if (packFiles.Any())
            {
                // Sets the total shown as "n of total" in the progress text; the counter is not
                // reset here, so a second import on the same instance keeps counting up from the
                // first.
                m_totalMp = packFiles.Count();

                using (ScomManagementPackInstaller scomMgmtPackInstaller = new ScomManagementPackInstaller(Constants.ScomHost))
                {
                    ManagementPackInstallationScope installationScope = scomMgmtPackInstaller.CreateInstallScope(packFiles);
                    // The handler is attached before Install so that every completed import step
                    // updates the progress text.
                    installationScope.InstallProgressChanged += installationScope_InstallProgressChanged;
                    installationScope.Install();
                }
            }
        }

        /// <summary>
        /// Verifies the list of given Management packages
        /// </summary>
        /// <returns>TRUE if MP are valid for import, FALSE otherwise</returns>
        private bool VerifyPacks()
        {
            IList<InstallManagementPackVerificationResult> verificationResult = null;

            using (ScomManagementPackInstaller scomMgmtPackInstaller = new ScomManagementPackInstaller(Constants.ScomHost))
            {
                ManagementPackInstallationScope installationScope =
                    scomMgmtPackInstaller.CreateInstallScope(
                        m_mpList
                            .Select(mpList => mpList.FullPath)
                            .ToList());

                verificationResult = installationScope.Verify();
            }

            if (verificationResult != null)
            {
                // Update MP state
                foreach (InstallManagementPackVerificationResult mpVerificationResult in verificationResult)
                {
                    // Results are matched to packs by file name without extension, compared
                    // without regard to case, against the pack system name; a result with no
                    // matching file leaves the state unchanged.
                    MPItem targetMp = m_mpList.FirstOrDefault(
                        mp => string.Compare(mpVerificationResult.Source.SystemName, mp.DisplayName, true) == 0);
                    if (targetMp != null)
                        targetMp.State = Constants.StateMap[mpVerificationResult.Code];
                }
            }

            return AnalyzeMpState();
        }

        /// <summary>
        /// Determines if it is possible to import MPs and/or close the dialog
        /// </summary>
        /// <returns>TRUE, if import is possible</returns>
        private bool AnalyzeMpState()
        {
            bool importPossible = true;

            // Any state ordered after NoInfo (for example UpgradeRequired, Downgrade or a
            // dependency problem) blocks the whole import, not just that pack.
            if (m_mpList.Any(mp => mp.State > MPState.NoInfo))
            {
                MessageBox.Show(m_dialogEngineParameter.WizardController.MainFormHandle,
                    Resources.IDS_MP_INVALID_STATE,
                    Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
                importPossible = false;
            }

            return importPossible;
        }

        /// <summary>
        /// MP installation progress event handler. Displays information on 
        /// installation progress.
        /// </summary>
        private void installationScope_InstallProgressChanged(object sender, ManagementPackInstallProgressArgs e)
        {
            // Only completed imports advance the counter; other install steps are ignored.
            if (e.InstallStep == ManagementPackInstallStep.MPImportCompleted)
            {
                ManagementPackInstallationScope mpInstallationScope = (ManagementPackInstallationScope)sender;
                m_currentMp++;

                SetProgressText(string.Format(Resources.IDS_PROGRESS_IMPORT,
                                              mpInstallationScope.First(mpInstall => mpInstall.Identity.Equals(e.ManagementPack))
                                                                 .ContainedManagementPacks[0].DisplayName,
                                              m_currentMp, m_totalMp));
            }
        }

        /// <summary>
        /// Display progress text
        /// </summary>
        /// <param name="progressText">text to display</param>
        private void SetProgressText(string progressText)
        {
            if (m_progressEvent != null)
            {
                // Only the text is updated; the flags keep the elapsed time, item info and percent
                // value from being changed.
                m_progressEvent(new ProgressEvent(0, 0, 0, "", "", 0, progressText,
                    ProgressEvent.ProgressEventFlags.DisableResetElapsedTime |
                    ProgressEvent.ProgressEventFlags.DisableItemInfo |
                    ProgressEvent.ProgressEventFlags.DisablePercentValue));
            }
        }

        /// <summary>
        /// Initializes managed import environment
        /// </summary>
        private void Initialize()
        {
            // A marquee bar is shown because verification and import report no percentage; the
            // finally block in Import restores the continuous style.
            m_progressEvent.Invoke(new ProgressEvent(ProgressBarStyle.Marquee));
            SetProgressText(Resources.IDS_PROGRESS_VERIFY);

            // Bind managed part of the setup to old version of the runtime
            // for SCOM MPs import to work properly.
            RuntimePolicyManager.TryBindAsLegacyV2Runtime();
        }

        /// <summary>
        /// Perfoms MP import by 
        ///     1) Creating list of the available MPs
        ///     2) Verifying their consistency
        ///     3) Importing
        /// </summary>
        public void Import()
        {
            // Runs outside the try, so a failure here is not shown as an MP install error and does
            // not reset the progress bar style.
            Initialize();
            try
            {
                CreateMPList();

                if (VerifyPacks())
                {
                    PerformImport();

                    // The flag is written only after verification passed and the import did not
                    // throw.
                    SetMpImportFlag();
                }

            }
            catch (Exception exception)
            {
                MessageBox.Show(m_dialogEngineParameter.WizardController.MainFormHandle,
                                String.Format(Resources.IDS_MP_INSTALL_ERROR, exception.Message),
                                Resources.IDS_MB_CAPTION, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                m_progressEvent.Invoke(new ProgressEvent(ProgressBarStyle.Continuous));
            }
        }

        /// <summary>
        /// Returns flag indicating if MPs have been imported
        /// </summary>
        public static bool GetMpImportFlag()
        {
            bool mpImportFlag = false;

            RegistryKey subKey = Registry.LocalMachine.OpenSubKey(Constants.MpImportFlagPath);
            if (subKey != null)
            {
                // Only the presence of the value counts; its data is not read.
                mpImportFlag = subKey.GetValue(Constants.MpImportFlagValue) != null;
            }

            return mpImportFlag;
        }

        private void SetMpImportFlag()
        {
            RegistryKey subKey = Registry.LocalMachine.CreateSubKey(Constants.MpImportFlagPath);
            if (subKey != null)
            {
                // Creates the key if it is missing; the value written is 1 as a DWORD, while the
                // reader checks only that it exists.
                subKey.SetValue(Constants.MpImportFlagValue, 0x01, RegistryValueKind.DWord);
            }
        }
    }
}
