/*
 * Defines the findings that installation verification reports. The base class holds a code, a
 * category, the identity of the pack concerned and a message. Each subclass sets its own code,
 * category and message text, and some add the other identity involved. Only
 * LessVersionInstalledVerificationResult is Info; the others are Error, the category that blocks
 * installation in ManagementPackInstallationScope.
 */
using System.Linq;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;

namespace Cyleno.MPInstallLib
{
    #region InstallVerificationResult
    public abstract class InstallManagementPackVerificationResult
    {
        public VerificationResultCategory Category { get; private set; }
        /// <summary>
        /// Verification error code
        /// </summary>
        public string Code { get; private set; }
        public MPIdentity Source { get; private set; }
        /// <summary>
        /// Set by each subclass constructor after the base constructor runs; the base leaves it
        /// null.
        /// </summary>
        public string Message { get; protected set; }

        public InstallManagementPackVerificationResult(string code, VerificationResultCategory category, MPIdentity source)
        {
            Code = code;
            Category = category;
            Source = source;
        }

        #region object: GetHashCode, ToString
        public override string ToString()
        {
            // Gives text such as "Error[CyclicDependencyDetected]: Management pack contains cyclic
            // dependency;[Name;1.0;guid]".
            return string.Concat(Category, "[", Code, "]: ", Message, ";", Source);
        }

        public override int GetHashCode()
        {
            // The hash comes from ToString, so findings with the same category, code, message and
            // source text share a hash.
            return this.ToString().GetHashCode();
        }
        #endregion
    }

    public sealed class UnresolvedManagementPackDependency : InstallManagementPackVerificationResult
    {
        /// <summary>
        /// Identity of unresolved MP vertex
        /// </summary>
        public readonly MPIdentity DependencyIdentity; 

        public UnresolvedManagementPackDependency(MPIdentity source, MPIdentity dependency)
            : base("UnresolvedManagementPackDependency", VerificationResultCategory.Error, source)
        {
            DependencyIdentity = dependency;
            // Reads source.SystemName, so source must not be null; the missing reference is
            // appended through MPIdentity.ToString.
            base.Message = string.Format("The dependencies for '{0}' management pack cannot be located. {1}",
                source.SystemName, dependency);
        }
    }

    public sealed class CyclicDependencyVerificationResult : InstallManagementPackVerificationResult
    {
        /// <summary>
        /// The other pack named by the cycle exception; it does not appear in Message.
        /// </summary>
        public readonly MPIdentity Target;
        public CyclicDependencyVerificationResult(MPIdentity source, MPIdentity target)
            : base("CyclicDependencyDetected", VerificationResultCategory.Error, source)
        {
            Target = target;
            base.Message = string.Format("Management pack contains cyclic dependency");
        }
    }

    public sealed class SameVersionInstalledVerificationResult : InstallManagementPackVerificationResult
    {
        public SameVersionInstalledVerificationResult(MPIdentity source)
            : base("ManagementPackWithSameVersionInstalled", VerificationResultCategory.Error, source)
        {
            base.Message = string.Format("Management pack with the same version is imported");
        }
    }

    public sealed class GreaterVersionInstalledVerificationResult : InstallManagementPackVerificationResult
    {
        public GreaterVersionInstalledVerificationResult(MPIdentity source)
            : base("ManagementPackWithGreaterVersionInstalled", VerificationResultCategory.Error, source)
        {
            base.Message = string.Format("Newer version of the management pack is imported");
        }
    }

    public sealed class LessVersionInstalledVerificationResult : InstallManagementPackVerificationResult
    {
        public LessVersionInstalledVerificationResult(MPIdentity source)
            : base("ManagementPackWithLessVersionInstalled", VerificationResultCategory.Info, source)
        {
            // The Info category means an older installed version does not stop installation.
            base.Message = string.Format("Older version of the management pack is imported");
        }
    }
    #endregion
}
