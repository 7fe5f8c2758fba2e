namespace VimApi60 {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.Web.Services;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:vim25")]
    public class VirtualMachineConfigOption : DynamicData {
        
        private string versionField;
        
        private string descriptionField;
        
        private GuestOsDescriptor[] guestOSDescriptorField;
        
        private int guestOSDefaultIndexField;
        
        private VirtualHardwareOption hardwareOptionsField;
        
        private VirtualMachineCapability capabilitiesField;
        
        private DatastoreOption datastoreField;
        
        private VirtualDevice[] defaultDeviceField;
        
        private string[] supportedMonitorTypeField;
        
        private string[] supportedOvfEnvironmentTransportField;
        
        private string[] supportedOvfInstallTransportField;
        
        /// <remarks/>
        public string version {
            get {
                return this.versionField;
            }
            set {
                this.versionField = value;
            }
        }
        
        /// <remarks/>
        public string description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("guestOSDescriptor")]
        public GuestOsDescriptor[] guestOSDescriptor {
            get {
                return this.guestOSDescriptorField;
            }
            set {
                this.guestOSDescriptorField = value;
            }
        }
        
        /// <remarks/>
        public int guestOSDefaultIndex {
            get {
                return this.guestOSDefaultIndexField;
            }
            set {
                this.guestOSDefaultIndexField = value;
            }
        }
        
        /// <remarks/>
        public VirtualHardwareOption hardwareOptions {
            get {
                return this.hardwareOptionsField;
            }
            set {
                this.hardwareOptionsField = value;
            }
        }
        
        /// <remarks/>
        public VirtualMachineCapability capabilities {
            get {
                return this.capabilitiesField;
            }
            set {
                this.capabilitiesField = value;
            }
        }
        
        /// <remarks/>
        public DatastoreOption datastore {
            get {
                return this.datastoreField;
            }
            set {
                this.datastoreField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("defaultDevice")]
        public VirtualDevice[] defaultDevice {
            get {
                return this.defaultDeviceField;
            }
            set {
                this.defaultDeviceField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("supportedMonitorType")]
        public string[] supportedMonitorType {
            get {
                return this.supportedMonitorTypeField;
            }
            set {
                this.supportedMonitorTypeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("supportedOvfEnvironmentTransport")]
        public string[] supportedOvfEnvironmentTransport {
            get {
                return this.supportedOvfEnvironmentTransportField;
            }
            set {
                this.supportedOvfEnvironmentTransportField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("supportedOvfInstallTransport")]
        public string[] supportedOvfInstallTransport {
            get {
                return this.supportedOvfInstallTransportField;
            }
            set {
                this.supportedOvfInstallTransportField = value;
            }
        }
    }
}
