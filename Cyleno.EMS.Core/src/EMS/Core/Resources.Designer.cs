#pragma warning disable 1591

namespace Cyleno.EMS.Core {
    
    
    /// <summary>
    ///   Класс ресурса со строковыми константами и т.д. со строгой типизацией.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Cyleno.EMS.Core.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: Failed to verify client API.
        /// </summary>
        internal static string ClApiClientVerificationFailed {
            get {
                return ResourceManager.GetString("ClApiClientVerificationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: Collector doesn&apos;t have any jobs assigned. Collector can&apos;t be split so jobs can&apos;t be moved..
        /// </summary>
        internal static string ClApiCollectorCannotSplitHostJobs {
            get {
                return ResourceManager.GetString("ClApiCollectorCannotSplitHostJobs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: Collector doesn&apos;t exist.
        /// </summary>
        internal static string ClApiCollectorInstanceNotFound {
            get {
                return ResourceManager.GetString("ClApiCollectorInstanceNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: Destination collector not found.
        /// </summary>
        internal static string ClApiCollectorMoveMonitoringJobsCollectorNotAvailable {
            get {
                return ResourceManager.GetString("ClApiCollectorMoveMonitoringJobsCollectorNotAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: The collector&apos;s version isn&apos;t compatible with datastore monitoring. A collector version {0} or higher is required. The version install on the collector has been detected as {1}.
        /// </summary>
        internal static string ClApiCollectorVersionNotSupportDatastoreJobs {
            get {
                return ResourceManager.GetString("ClApiCollectorVersionNotSupportDatastoreJobs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: The data provider method doesn&apos;t exist..
        /// </summary>
        internal static string ClApiDataProvideMethodrNotFound {
            get {
                return ResourceManager.GetString("ClApiDataProvideMethodrNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: The process of handling an API request is not found.
        /// </summary>
        internal static string ClApiDataProviderNotFound {
            get {
                return ResourceManager.GetString("ClApiDataProviderNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: Object doesn&apos;t exist.
        /// </summary>
        internal static string ClApiInstanceNotFound {
            get {
                return ResourceManager.GetString("ClApiInstanceNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: The client has been authorized on  Enterprise Manager with an insufficient privilege that doesn&apos;t give an access to component&apos;s general settings..
        /// </summary>
        internal static string ClApiInvalidUser {
            get {
                return ResourceManager.GetString("ClApiInvalidUser", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: Job cancellation requested. Server is stopping.
        /// </summary>
        internal static string ClApiJobWasTerminated {
            get {
                return ResourceManager.GetString("ClApiJobWasTerminated", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000:   A group with the same name already exists..
        /// </summary>
        internal static string ClApiMonGroupAlreadyExists {
            get {
                return ResourceManager.GetString("ClApiMonGroupAlreadyExists", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: Only empty groups can be removed.
        /// </summary>
        internal static string ClApiMonGroupCannotRemoveNonEmptyGroup {
            get {
                return ResourceManager.GetString("ClApiMonGroupCannotRemoveNonEmptyGroup", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: Monitoring group doesn&apos;t exist.
        /// </summary>
        internal static string ClApiMonGroupInstanceNotFound {
            get {
                return ResourceManager.GetString("ClApiMonGroupInstanceNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: The monitoring target doesn&apos;t exist.
        /// </summary>
        internal static string ClApiMonTargetInstanceNotFound {
            get {
                return ResourceManager.GetString("ClApiMonTargetInstanceNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на A task with such data already exists..
        /// </summary>
        internal static string ClApiTaskExist {
            get {
                return ResourceManager.GetString("ClApiTaskExist", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CLDA0000: Unauthorized access..
        /// </summary>
        internal static string ClApiUnauthorizedAccessEx {
            get {
                return ResourceManager.GetString("ClApiUnauthorizedAccessEx", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Remote collector heartbeat failed..
        /// </summary>
        internal static string CollectorHeartbeatFailedEP {
            get {
                return ResourceManager.GetString("CollectorHeartbeatFailedEP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на The integration service is stopped..
        /// </summary>
        internal static string CollectorHeartbeatFailedES {
            get {
                return ResourceManager.GetString("CollectorHeartbeatFailedES", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на There are {0} jobs assigned to this collector..
        /// </summary>
        internal static string CollectorHeartbeatFailedHasJobs {
            get {
                return ResourceManager.GetString("CollectorHeartbeatFailedHasJobs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на No monitoring jobs are assigned..
        /// </summary>
        internal static string CollectorHeartbeatFailedNoJobsAssigned {
            get {
                return ResourceManager.GetString("CollectorHeartbeatFailedNoJobsAssigned", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Value type mismatch for pararmeter &apos;{0}&apos;.
        /// </summary>
        internal static string CollectorSettingValueTypeMismatch {
            get {
                return ResourceManager.GetString("CollectorSettingValueTypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cannot get value of {0} attribute: {1}.
        /// </summary>
        internal static string ConfigCannotGetAttValue {
            get {
                return ResourceManager.GetString("ConfigCannotGetAttValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cannot set value of {0} attribute: {1}.
        /// </summary>
        internal static string ConfigCannotSetAttValue {
            get {
                return ResourceManager.GetString("ConfigCannotSetAttValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cannot set value of {0}. The value is read only..
        /// </summary>
        internal static string ConfigEntryReadOnly {
            get {
                return ResourceManager.GetString("ConfigEntryReadOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Configuration file not found: {0}.
        /// </summary>
        internal static string ConfigFileNotFound {
            get {
                return ResourceManager.GetString("ConfigFileNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Unexpected error occurred while loading configuration file..
        /// </summary>
        internal static string ConfigInitializationError {
            get {
                return ResourceManager.GetString("ConfigInitializationError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Configuration file validation failed: {0}.
        /// </summary>
        internal static string ConfigvalidationError {
            get {
                return ResourceManager.GetString("ConfigvalidationError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Configuration error: cannot found type: {0} in {1}.
        /// </summary>
        internal static string CoreFactoryAssemblyTypeNotFound {
            get {
                return ResourceManager.GetString("CoreFactoryAssemblyTypeNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Failed to get database lock..
        /// </summary>
        internal static string DeadlockExceptionMsg {
            get {
                return ResourceManager.GetString("DeadlockExceptionMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Connection to &quot;{0}&quot; is lost..
        /// </summary>
        internal static string EventTargetConnectionLostParam1 {
            get {
                return ResourceManager.GetString("EventTargetConnectionLostParam1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Operations manager doesn&apos;t have Management Pack instance &quot;{0}&quot;. Please make sure it&apos;s imported and available and the call link status is not broken..
        /// </summary>
        internal static string HyperVManagementPackClassNotFound {
            get {
                return ResourceManager.GetString("HyperVManagementPackClassNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Operations manager doesn&apos;t have Management Pack version {0}. Please make sure it&apos;s imported and available and the call link status is not broken..
        /// </summary>
        internal static string HyperVManagementPackNotFound {
            get {
                return ResourceManager.GetString("HyperVManagementPackNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Downgrade from enterprise to VirtualEssentials is not supported..
        /// </summary>
        internal static string LicDowngradeNotSupported {
            get {
                return ResourceManager.GetString("LicDowngradeNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Your &apos;{0}&apos; License Doesn&apos;t support this feature..
        /// </summary>
        internal static string LicenceFeatureNotAvailable {
            get {
                return ResourceManager.GetString("LicenceFeatureNotAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Error occurred while loading the license information. Make sure license is installed and try again..
        /// </summary>
        internal static string LicErrorLoad {
            get {
                return ResourceManager.GetString("LicErrorLoad", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Error occurred while saving the license information. Make sure license is installed and try again..
        /// </summary>
        internal static string LicErrorSave {
            get {
                return ResourceManager.GetString("LicErrorSave", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Your Cyleno License has expired (expiration date {0}). Please contact your administrator in order to acquire a new license..
        /// </summary>
        internal static string LicExpired {
            get {
                return ResourceManager.GetString("LicExpired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на The selected file contains invalid license data. Try again choosing a different file..
        /// </summary>
        internal static string LicFileIsInvalid {
            get {
                return ResourceManager.GetString("LicFileIsInvalid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Sockets count for monitoring exceeded. Update your license..
        /// </summary>
        internal static string LicNoMoreSockets {
            get {
                return ResourceManager.GetString("LicNoMoreSockets", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Requested licensing parameter &apos;{0}&apos; was not found..
        /// </summary>
        internal static string LicPropertyNotFound {
            get {
                return ResourceManager.GetString("LicPropertyNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на CylenoLicense: Requested property &apos;{0}&apos; type mismatch..
        /// </summary>
        internal static string LicPropertyTypeMismatch {
            get {
                return ResourceManager.GetString("LicPropertyTypeMismatch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Unexpected error occurred while processing license information. Error message: &apos;{0}&apos;..
        /// </summary>
        internal static string LicUnexpectedError {
            get {
                return ResourceManager.GetString("LicUnexpectedError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Error timeout waiting for lock.
        /// </summary>
        internal static string LockTimeoutEx {
            get {
                return ResourceManager.GetString("LockTimeoutEx", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Target connection timeout: {0}ms.
        /// </summary>
        internal static string MonitoringTargetConnectionTimeoutEx {
            get {
                return ResourceManager.GetString("MonitoringTargetConnectionTimeoutEx", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на No custom {0} setting defined..
        /// </summary>
        internal static string NoCollectorSettingFound {
            get {
                return ResourceManager.GetString("NoCollectorSettingFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на {0}ms.
        /// </summary>
        internal static string OperationTimeoutMsg {
            get {
                return ResourceManager.GetString("OperationTimeoutMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на No such performance counter (Category: {0}, Name: {1}, Instance: {2}).
        /// </summary>
        internal static string PerfCounterNotFound {
            get {
                return ResourceManager.GetString("PerfCounterNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cluster with id &apos;{0}&apos; not found..
        /// </summary>
        internal static string StateCannotFindClusterWithId {
            get {
                return ResourceManager.GetString("StateCannotFindClusterWithId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Collector with id &apos;{0}&apos; not found..
        /// </summary>
        internal static string StateCannotFindCollectorById {
            get {
                return ResourceManager.GetString("StateCannotFindCollectorById", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cannot remove collector instance &apos;{0}&apos;: monitoring jobs reference found..
        /// </summary>
        internal static string StateCannotUnregisterCollectorHasJobs {
            get {
                return ResourceManager.GetString("StateCannotUnregisterCollectorHasJobs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Default monitoring group cannot be removed..
        /// </summary>
        internal static string StateDefaultGroupCannotBeRemoved {
            get {
                return ResourceManager.GetString("StateDefaultGroupCannotBeRemoved", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Monitoring collector is active but default monitoring group &quot;{0}&quot; is missing. If collector belongs to monitoring group &quot;(Default)&quot; there will be no monitoring performed..
        /// </summary>
        internal static string StateDefaultMonitoringGroupMissing {
            get {
                return ResourceManager.GetString("StateDefaultMonitoringGroupMissing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cannot remove group: collector is a member..
        /// </summary>
        internal static string StateMonGroupCannotRemoveHasCollectorReferences {
            get {
                return ResourceManager.GetString("StateMonGroupCannotRemoveHasCollectorReferences", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cannot remove group: monitoring target is a member..
        /// </summary>
        internal static string StateMonGroupCannotRemoveHasTargetReferences {
            get {
                return ResourceManager.GetString("StateMonGroupCannotRemoveHasTargetReferences", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Monitoring group with name &apos;{0}&apos; not found..
        /// </summary>
        internal static string StateMonitoringGroupNotFound {
            get {
                return ResourceManager.GetString("StateMonitoringGroupNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Monitoring group with id &lt;{0}&gt; not found..
        /// </summary>
        internal static string StateMonitoringGroupNotFoundById {
            get {
                return ResourceManager.GetString("StateMonitoringGroupNotFoundById", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Monitoring group &lt;{0}&gt; already exist..
        /// </summary>
        internal static string StateMonitoringGroupWithNameExist {
            get {
                return ResourceManager.GetString("StateMonitoringGroupWithNameExist", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Monitoring target &lt;{0}&gt; already exist..
        /// </summary>
        internal static string StateMonitoringTargetAlreadyExist {
            get {
                return ResourceManager.GetString("StateMonitoringTargetAlreadyExist", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Monitoring target &lt;{0}&gt; not found..
        /// </summary>
        internal static string StateMonitoringTargetNotFound {
            get {
                return ResourceManager.GetString("StateMonitoringTargetNotFound", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Another collector already monitors this target &quot;&quot;. Please check collector&apos;s settings..
        /// </summary>
        internal static string TagetAlreadyMonitoredEx {
            get {
                return ResourceManager.GetString("TagetAlreadyMonitoredEx", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Only single target is allowed for connection test job..
        /// </summary>
        internal static string TestConnectionJobTooManyTargets {
            get {
                return ResourceManager.GetString("TestConnectionJobTooManyTargets", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Unknown collector setting &quot;{0}&quot;..
        /// </summary>
        internal static string UnknownCollectorSettingName {
            get {
                return ResourceManager.GetString("UnknownCollectorSettingName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Unknown VEM setting &quot;{0}&quot;..
        /// </summary>
        internal static string UnknownVesSettingName {
            get {
                return ResourceManager.GetString("UnknownVesSettingName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Database version for migration is invalid..
        /// </summary>
        internal static string UpgradeInvalidDbVersion {
            get {
                return ResourceManager.GetString("UpgradeInvalidDbVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Database version for current VEM version not found..
        /// </summary>
        internal static string UpgradeUnknownDbVersion {
            get {
                return ResourceManager.GetString("UpgradeUnknownDbVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Failed to set {0} parameter to {1}.
        /// </summary>
        internal static string VesSettingFailedToSetValue {
            get {
                return ResourceManager.GetString("VesSettingFailedToSetValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Value type mismatch for pararmeter &apos;{0}&apos;: {1} Expected: {2}.
        /// </summary>
        internal static string VesSettingValueTypeMismatch {
            get {
                return ResourceManager.GetString("VesSettingValueTypeMismatch", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
