namespace Cyleno.Psves.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снova запустите ResGen
    // с параметром /str или заново постройте свой VS-проект.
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
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Cyleno.Psves.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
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
        ///   Ищет локализованную строку, похожую на Adding new monitoring group...
        /// </summary>
        internal static string AddMonitoringGroupHeaderMsg {
            get {
                return ResourceManager.GetString("AddMonitoringGroupHeaderMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на New monitoring group &apos;{0}&apos; has been successfully created..
        /// </summary>
        internal static string AddMonitoringGroupSuccessMsg {
            get {
                return ResourceManager.GetString("AddMonitoringGroupSuccessMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Argument {0} is null.
        /// </summary>
        internal static string ArgIsNullEx {
            get {
                return ResourceManager.GetString("ArgIsNullEx", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Argument cannot be null or empty. Actual value of argument {0} = {1}.
        /// </summary>
        internal static string ArgNullOrEmptyEx {
            get {
                return ResourceManager.GetString("ArgNullOrEmptyEx", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Argument {0} does not have expect type. {1}.
        /// </summary>
        internal static string ArgTypeMismatchEx {
            get {
                return ResourceManager.GetString("ArgTypeMismatchEx", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Argument {0} is out of range..
        /// </summary>
        internal static string ArgumentOutOfRangeEx {
            get {
                return ResourceManager.GetString("ArgumentOutOfRangeEx", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Argument cannot be consist only of whitespace.  Actual value is &apos;{0}&apos;.
        /// </summary>
        internal static string ArgWhiteSpaceStringEx {
            get {
                return ResourceManager.GetString("ArgWhiteSpaceStringEx", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на There are no monitoring collectors found for the specified VMware servers. Please use either the New-VMwareServer cmdlet with the -MonitoringGroupName parameter or the Add-MonitoringGroup cmdlet to create one first..
        /// </summary>
        internal static string CannotEnableMonitroingNoCollectors {
            get {
                return ResourceManager.GetString("CannotEnableMonitroingNoCollectors", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на VMware server at {0} cannot be monitored because there are no collectors available. To monitor this server either provide -MonitoringGroupName parameter to Add-VMwareServer or invoke Add-MonitoringGroup with -VMwareServerName parameter first..
        /// </summary>
        internal static string CannotEnableMonitroingNoCollectorsForVMwareServer {
            get {
                return ResourceManager.GetString("CannotEnableMonitroingNoCollectorsForVMwareServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на No object {0} of type {1} is found.
        /// </summary>
        internal static string ClApiObjectNotFoundException {
            get {
                return ResourceManager.GetString("ClApiObjectNotFoundException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на An error occurred when opening connection to {0}..
        /// </summary>
        internal static string ClApiOpenConnectionException {
            get {
                return ResourceManager.GetString("ClApiOpenConnectionException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cannot set {2} value {0} on {1}. Allowed values are {3}..
        /// </summary>
        internal static string ClApiPropertyValueValidationException {
            get {
                return ResourceManager.GetString("ClApiPropertyValueValidationException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Connection is expired at {0}.
        /// </summary>
        internal static string ConnectionExpired {
            get {
                return ResourceManager.GetString("ConnectionExpired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Connection is not operational. Actual state is &apos;{0}&apos;.
        /// </summary>
        internal static string ConnectionNotOperational {
            get {
                return ResourceManager.GetString("ConnectionNotOperational", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Connecting to {0}:{1}....
        /// </summary>
        internal static string ConnectVEHeaderMsg {
            get {
                return ResourceManager.GetString("ConnectVEHeaderMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Disconnecting from {0}:{1}....
        /// </summary>
        internal static string DisconnectVEHeaderMsg {
            get {
                return ResourceManager.GetString("DisconnectVEHeaderMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на A list of items which are about to be processed is shown below.
        ///
        ///Collected Items:
        ///{0}
        ///
        ///Collected Objects:
        ///{1}
        ///
        ///Skipped Objects:
        ///{2}.
        /// </summary>
        internal static string EnableDisableMonitoringShowSelectedItems {
            get {
                return ResourceManager.GetString("EnableDisableMonitoringShowSelectedItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Failed to add VMware server &apos;{0}&apos;..
        /// </summary>
        internal static string FailedAddVMwareServer {
            get {
                return ResourceManager.GetString("FailedAddVMwareServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Argument {0} specifies file with size {1}, which exceeds current limit - {2} bytes..
        /// </summary>
        internal static string InstallLicenseCmdletFileSizeTooLarge {
            get {
                return ResourceManager.GetString("InstallLicenseCmdletFileSizeTooLarge", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Reading license file....
        /// </summary>
        internal static string InstallLicenseReadFileMsg {
            get {
                return ResourceManager.GetString("InstallLicenseReadFileMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Successfully installed license file {0}..
        /// </summary>
        internal static string InstallLicenseSuccessMsg {
            get {
                return ResourceManager.GetString("InstallLicenseSuccessMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на License client verification failed with error {0}.
        /// </summary>
        internal static string LicenseClientVerificationFailed {
            get {
                return ResourceManager.GetString("LicenseClientVerificationFailed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Removing monitoring group...
        /// </summary>
        internal static string RemoveMonitoringGroupHeaderMsg {
            get {
                return ResourceManager.GetString("RemoveMonitoringGroupHeaderMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Monitoring group &apos;{0}&apos; has been successfully removed..
        /// </summary>
        internal static string RemoveMonitoringGroupSuccessMsg {
            get {
                return ResourceManager.GetString("RemoveMonitoringGroupSuccessMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Argument ServerName contains obsolete nonexistent servers - &quot;{0}&quot;. ServerName argument should not be used when VMware Server parameters is used.
        ///Command will continue using VMware Servers passed as the VMwareServer parameter..
        /// </summary>
        internal static string RemoveVMwareServerDuplicateServerNameParameter {
            get {
                return ResourceManager.GetString("RemoveVMwareServerDuplicateServerNameParameter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Removing VMware server...
        /// </summary>
        internal static string RemoveVMwareServerHeaderMsg {
            get {
                return ResourceManager.GetString("RemoveVMwareServerHeaderMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на VMware server &apos;{0}&apos; has been successfully removed..
        /// </summary>
        internal static string RemoveVMwareServerSuccessMsg {
            get {
                return ResourceManager.GetString("RemoveVMwareServerSuccessMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Renaming monitoring group...
        /// </summary>
        internal static string RenameMonitoringGroupHeaderMsg {
            get {
                return ResourceManager.GetString("RenameMonitoringGroupHeaderMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Monitoring group &apos;{0}&apos; has been successfully renamed in &apos;{1}&apos;..
        /// </summary>
        internal static string RenameMonitoringGroupSuccessMsg {
            get {
                return ResourceManager.GetString("RenameMonitoringGroupSuccessMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Setting VMware server connection settings...
        /// </summary>
        internal static string SetVMwareServerConnectionSettingsHeaderMsg {
            get {
                return ResourceManager.GetString("SetVMwareServerConnectionSettingsHeaderMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Cannot test connection for VMware server. Specified VMware server {0} does not exist..
        /// </summary>
        internal static string TestVMwareServerConnectionNoVMwareServer {
            get {
                return ResourceManager.GetString("TestVMwareServerConnectionNoVMwareServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Testing connection to VMware server....
        /// </summary>
        internal static string TestVMwareServerConnectionProgressRecordActivityName {
            get {
                return ResourceManager.GetString("TestVMwareServerConnectionProgressRecordActivityName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на File count can&apos;t be more than one..
        /// </summary>
        internal static string TooManyTargetsSpecified {
            get {
                return ResourceManager.GetString("TooManyTargetsSpecified", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на VMware server already exists at {0}..
        /// </summary>
        internal static string VMwareServerAlreadyExist {
            get {
                return ResourceManager.GetString("VMwareServerAlreadyExist", resourceCulture);
            }
        }
    }
}
