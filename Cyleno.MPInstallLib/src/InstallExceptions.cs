/*
 * Exceptions for management pack installation. Each builds its message from its arguments and
 * keeps them as properties, so callers can read the identities or results without parsing the
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyleno.MPInstallLib
{
    /// <summary>
    /// The pack of SourceIdentity references TargetIdentity, which references it back.
    /// </summary>
    public class CyclicDependencyException : Exception
    {
        public CyclicDependencyException(MPIdentity sourceIdentity, MPIdentity targetIdentity)
            : base(string.Format("Management packs {0} and {1} depend on each other.", sourceIdentity, targetIdentity))
        {
            SourceIdentity = sourceIdentity;
            TargetIdentity = targetIdentity;
        }

        public MPIdentity SourceIdentity { get; private set; }
        public MPIdentity TargetIdentity { get; private set; }
    }

    public class InstallVerificationFailedException : Exception
    {
        /// <summary>
        /// Only results of the Error category go into the message, joined by "; " through their
        /// ToString; the full list, other categories included, stays in VerificationResults.
        /// </summary>
        public InstallVerificationFailedException(IList<InstallManagementPackVerificationResult> verificationResults)
            : base("Management pack verification failed: " + string.Join("; ", verificationResults.Where(e => e.Category == VerificationResultCategory.Error)))
        {
            VerificationResults = verificationResults;
        }

        public IList<InstallManagementPackVerificationResult> VerificationResults { get; private set; }
    }

    public class UnresolvedDependencyException : Exception
    {
        public UnresolvedDependencyException(MPIdentity identity, IEnumerable<MPIdentity> dependencies)
            : base(string.Format("The dependencies of management pack {0} cannot be located: {1}", identity, string.Join(", ", dependencies)))
        {
            Identity = identity;
            // The sequence is copied here, so Dependencies stays fixed even when the caller's
            // sequence is lazy or changes later; the message has already enumerated it once.
            Dependencies = dependencies.ToList();
        }

        public MPIdentity Identity { get; private set; }
        public IList<MPIdentity> Dependencies { get; private set; }
    }
}
