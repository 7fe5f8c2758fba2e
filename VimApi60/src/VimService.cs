/*
 * Holds the constructor and the calls the collector makes directly, while the other part of this
 * partial class adds the task and polling calls. A session begins with RetrieveServiceContent,
 * then Login on the session manager it names; Logout ends it. RetrieveProperties reads values
 * through the property collector, and those values may arrive as any array type listed on the
 * class.
 */
namespace VimApi60
{
    using System;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    // The vim25 web-service client (document/literal SOAP over HTTP): the constructor and the
    // operations that the collector (023, 024, 025) calls on it directly. The arrays listed below
    // come back as property values (xsi:type="ArrayOf...").

    [WebServiceBinding(Name = "VimBinding", Namespace = "urn:vim25")]
    [XmlInclude(typeof(ManagedObjectReference[]))]
    [XmlInclude(typeof(string[]))]
    [XmlInclude(typeof(CustomFieldDef[]))]
    [XmlInclude(typeof(CustomFieldValue[]))]
    [XmlInclude(typeof(DatastoreHostMount[]))]
    [XmlInclude(typeof(EventDescriptionEventDetail[]))]
    [XmlInclude(typeof(HostDatastoreBrowserSearchResults[]))]
    [XmlInclude(typeof(HostHostBusAdapter[]))]
    [XmlInclude(typeof(HostPciDevice[]))]
    [XmlInclude(typeof(HostVirtualSwitch[]))]
    [XmlInclude(typeof(PhysicalNic[]))]
    public partial class VimService : SoapHttpClientProtocol
    {
        public VimService()
        {
            // This is a placeholder address: Invoke posts to Url, so the caller must set the
            // server's SDK address before the first call.
            this.Url = "https://localhost/sdk";
        }

        /// <summary>
        /// "urn:vim25/6.0" is sent as the SOAPAction, while the request and response elements stay
        /// in the unversioned urn:vim25 namespace.
        /// </summary>
        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            // Unlike the 5.0 client, this class has no Begin or End variants, so every call here
            // blocks until the response or a fault arrives.
            return (ServiceContent)this.Invoke("RetrieveServiceContent", new object[] { _this })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            // The four values are matched by position to _this, userName, password and locale, so
            // their order in the array must follow the parameter list.
            return (UserSession)this.Invoke("Login", new object[] { _this, userName, password, locale })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void Logout(ManagedObjectReference _this)
        {
            // The result array of Logout is discarded, since the operation has no return value.
            this.Invoke("Logout", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, [XmlElement("specSet")] PropertyFilterSpec[] specSet)
        {
            // A property whose value is an array arrives as an ArrayOf... element. It can be read
            // only if its element type is among the XmlInclude entries on the class.
            return (ObjectContent[])this.Invoke("RetrieveProperties", new object[] { _this, specSet })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public HostServiceTicket AcquireCimServicesTicket(ManagedObjectReference _this)
        {
            // Called on a host reference. The returned HostServiceTicket is the credential for
            // that host's CIM services.
            return (HostServiceTicket)this.Invoke("AcquireCimServicesTicket", new object[] { _this })[0];
        }

        [SoapDocumentMethod("urn:vim25/6.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ManagedObjectReference SearchDatastoreSubFolders_Task(ManagedObjectReference _this, string datastorePath, HostDatastoreBrowserSearchSpec searchSpec)
        {
            // Called on a datastore browser. The returned task reference's result is an array of
            // HostDatastoreBrowserSearchResults, which is why that array type appears among the
            // XmlInclude entries.
            return (ManagedObjectReference)this.Invoke("SearchDatastoreSubFolders_Task", new object[] { _this, datastorePath, searchSpec })[0];
        }
    }
}
