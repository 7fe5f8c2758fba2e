/*
 * Holds the management pack files to import into one management group and drives their check and
 * import. Files enter as InstallMP entries through CreateMp. Verify gathers version-status
 * findings and unresolved references, reorders the list with TopologicalOrder.Calculate when none
 * of them is an error, and caches the findings. Install and InstallAsync first require a cached or
 * fresh verification without errors, then install the entries in list order and refresh the
 * group's type cache even on failure. Dispose disposes every contained pack and drops the list and
 * the group.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.Configuration.IO;

namespace Cyleno.MPInstallLib
{
    /// <summary>
    /// Scope of management packs to install
    /// </summary>
    /// <remarks>
    /// Built over List, so the provided iteration abilities may be used
    /// </remarks>
    public class ManagementPackInstallationScope : IEnumerable<InstallMP>, IDisposable
    {
        Microsoft.EnterpriseManagement.ManagementGroup _managementGroup;
        private List<InstallMP> _managementPackInstallationList = new List<InstallMP>();
        /// <summary>
        /// Findings of the last Verify call; CheckReadyToInstall runs Verify only while this is
        /// null and otherwise reuses it.
        /// </summary>
        IList<InstallManagementPackVerificationResult> _lastVerificatonResult;

        internal ManagementPackInstallationScope(Microsoft.EnterpriseManagement.ManagementGroup managementGroup)
        {
            if (managementGroup == null)
            {
                throw new ArgumentNullException("managementGroup");
            }
            _managementGroup = managementGroup;
        }

        internal InstallMP CreateMp(string filePath)
        {
            // Loads the file into an entry bound to this scope's management group.
            var mpInstallContext = InstallMP.CreateMp(filePath, _managementGroup);
            try
            {
                AddManagementPack(mpInstallContext);
            }
            catch (ArgumentException)
            {
                // A duplicate entry makes AddManagementPack throw ArgumentException, so the packs
                // just loaded are disposed before rethrowing, because the scope will not hold
                // them.
                foreach (var mp in mpInstallContext.ContainedManagementPacks) mp.Dispose();
                throw;
            }
            return mpInstallContext;
        }

        internal void AddManagementPack(InstallMP mpInstaller)
        {
            if (mpInstaller == null)
            {
                throw new ArgumentNullException("mpInstaller");
            }

            // Duplicates are detected with the list's default equality for InstallMP and rejected
            // with ArgumentException.
            if (this._managementPackInstallationList.Contains(mpInstaller))
            {
                throw new ArgumentException("mpInstaller");
            }
            this._managementPackInstallationList.Add(mpInstaller);
        }

        internal bool RemoveManagementPack(InstallMP mpInstaller)
        {
            if (mpInstaller == null)
            {
                throw new ArgumentNullException("mpInstaller");
            }
            // Returns false when the entry is not in the scope.
            return _managementPackInstallationList.Remove(mpInstaller);
        }

        internal void Clear()
        {
            this._managementPackInstallationList.Clear();
        }

        public int Count
        {
            get { return _managementPackInstallationList.Count; }
        }

        public IList<InstallManagementPackVerificationResult> Verify()
        {
            #region Basic Verification

            // Version findings come first, then unresolved references; both lazy sequences are run
            // here into one list.
            var verificationResults = new List<InstallManagementPackVerificationResult>(EnumerateVersionVerificationResults().Concat(EnumerateUnresolvedDependenciesVerificationResults()));

            //Verify topological order of MP
            if (!verificationResults.Any(e => e.Category == VerificationResultCategory.Error))
            {
                try
                {
                    // Sorting runs only when there are no errors, and the result replaces the
                    // current list, so Install follows its order. A cycle instead adds one error
                    // naming the two packs taken from the exception.
                    _managementPackInstallationList = TopologicalOrder.Calculate(_managementPackInstallationList);
                }
                catch (CyclicDependencyException exc)
                {
                    verificationResults.Add(new CyclicDependencyVerificationResult(exc.SourceIdentity, exc.TargetIdentity));
                }
            }
            #endregion
            // Stores the findings for CheckReadyToInstall and returns the same list.
            return _lastVerificatonResult = verificationResults;
        }

        IEnumerable<InstallManagementPackVerificationResult> EnumerateUnresolvedDependenciesVerificationResults()
        {
            // Lazy sequence of every pack loaded by any entry, used as the fallback source when
            // resolving references.
            var scopeManagementPacks = _managementPackInstallationList.SelectMany(e => e.ContainedManagementPacks);
            foreach (var managementPack in _managementPackInstallationList) {
                var containedManagementPacks = managementPack.ContainedManagementPacks;
                for (int i = 0; i < containedManagementPacks.Count; i++) 
                {
                    foreach (var reference in containedManagementPacks[i].References.Values)
                    {
                        var refIdentity = new MPIdentity(reference.Id, reference.Version, reference.Name, reference.KeyToken);
                        // A reference is met if the group holds that exact name, key token and
                        // version, or if a pack in this scope has its GUID at an equal or higher
                        // version. Otherwise one error is yielded per missing reference, with the
                        // referring pack as its source.
                        var mp = refIdentity.Resolve(_managementGroup) ?? refIdentity.Resolve(scopeManagementPacks);
                        if (mp == null)
                        {
                            yield return new UnresolvedManagementPackDependency(new MPIdentity(containedManagementPacks[i]), refIdentity);
                        }
                    }
                }
            }
        }

        IEnumerable<InstallManagementPackVerificationResult> EnumerateVersionVerificationResults()
        {
            foreach (var managementPack in _managementPackInstallationList)
            {
                // SAME_VERSION_INSTALED and GREATER_VERSION_INSTALLED yield error findings,
                // LESS_VERSION_INSTALLED yields an info finding, and any other status yields
                // nothing.
                switch (managementPack.Status)
                {
                    case InstallMPStatus.SAME_VERSION_INSTALED:
                        yield return new SameVersionInstalledVerificationResult(managementPack.Identity);
                        break;
                    case InstallMPStatus.GREATER_VERSION_INSTALLED:
                        yield return new GreaterVersionInstalledVerificationResult(managementPack.Identity);
                        break;
                    case InstallMPStatus.LESS_VERSION_INSTALLED:
                        yield return new LessVersionInstalledVerificationResult(managementPack.Identity);
                        break;
                }
            }
        }

        public void Install()
        {
            // Throws InstallVerificationFailedException before any pack is installed if
            // verification reports an error.
            CheckReadyToInstall();
            try
            {
                for (int i = 0; i < _managementPackInstallationList.Count; ++i)
                {
                    var management_pack = _managementPackInstallationList[i];
                    RaiseInstallProgressChanged(new ManagementPackInstallProgressArgs(management_pack.Identity, ManagementPackInstallStep.BeginInstall));
                    // If a pack's Install throws, the loop stops, later packs are not installed
                    // and that pack gets no EndInstall event.
                    management_pack.Install();
                    RaiseInstallProgressChanged(new ManagementPackInstallProgressArgs(management_pack.Identity, ManagementPackInstallStep.EndInstall));
                }
            }
            finally
            {
                // The type cache is refreshed on success and on failure alike.
                _managementGroup.TypeCache.RefreshTypeCache();
            }
        }

        public Task InstallAsync(CancellationToken cancellationToken)
        {
            // The whole check and install runs on a started Task, so verification failures and
            // pack errors surface through the task rather than from this call. Unlike Install,
            // this raises no progress events.
            var task = new Task(() =>
            {
                CheckReadyToInstall();
                try
                {
                    for (int i = 0; i < _managementPackInstallationList.Count; ++i)
                    {
                        var management_pack = _managementPackInstallationList[i];
                        // Cancellation is checked before each pack; packs already installed stay
                        // installed, and the type cache is still refreshed.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        management_pack.Install();
                    }
                }
                finally
                {
                    _managementGroup.TypeCache.RefreshTypeCache();
                }
            });
            task.Start();
            return task;
        }

        void CheckReadyToInstall()
        {
            // Verify runs here only when no earlier result is cached; running it also reorders the
            // list.
            if ((_lastVerificatonResult ?? (_lastVerificatonResult = Verify())).Any(e => e.Category == VerificationResultCategory.Error))
            {
                throw new InstallVerificationFailedException(_lastVerificatonResult);
            }
        }


        void RaiseInstallProgressChanged(ManagementPackInstallProgressArgs args)
        {
            // Copies the handler to a local, so a subscriber leaving between the null check and
            // the call cannot cause a call on null.
            var handler = InstallProgressChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }



        #region ListFwdLink
        public IEnumerator<InstallMP> GetEnumerator()
        {
            return _managementPackInstallationList.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        #endregion

        #region IDisposable Pattern
        public void Dispose()
        {
            // A null group marks a disposed scope, so a second Dispose does nothing.
            if (_managementGroup != null) {
                var management_pack_container = _managementPackInstallationList.SelectMany(e => e.ContainedManagementPacks);
                foreach (var mp in management_pack_container) {
                    // Each pack is disposed separately; a failure is traced and the remaining
                    // packs are still disposed.
                    try
                    {
                        ((IDisposable)mp).Dispose();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex);
                    }
                }

                _managementPackInstallationList.Clear();
                // Later calls that read the list or the group find them null.
                _managementPackInstallationList = null;
                _managementGroup = null;
            }
        }
        #endregion

        #region InstallProgress
        public event EventHandler<ManagementPackInstallProgressArgs> InstallProgressChanged;
        #endregion
    }

    #region ManagementPackInstallProgressArgs
    public class ManagementPackInstallProgressArgs : EventArgs
    {
        /// <summary>
        /// Carries the identity of the pack being installed and whether the event marks the start
        /// or the end of its install.
        /// </summary>
        internal ManagementPackInstallProgressArgs(MPIdentity managementPack, ManagementPackInstallStep installStep)
        {
            this.ManagementPack = managementPack;
            this.InstallStep = installStep;
        }
        public MPIdentity ManagementPack { get; private set; }
        public ManagementPackInstallStep InstallStep { get; private set; }
    }
    #endregion
}
