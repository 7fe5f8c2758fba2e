/*
 * Sends the extension-registration calls of the vim25 API as document/literal SOAP requests
 * through the SoapHttpClientProtocol base class. Each method puts its arguments into an object
 * array in parameter order and passes that array, with the method's own name, to Invoke. Invoke
 * then uses the method's SoapDocumentMethod attribute to build the request and reads the returnval
 * element back as item 0. A caller starts with RetrieveServiceContent to get the manager
 * references, logs in through the session manager, and then uses the property collector and the
 * extension manager. The Begin and End pairs run the same operations asynchronously.
 */
namespace VimApi50
{
    using System;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    // The vim25 web-service client (document/literal SOAP over HTTP), with the operations the EM's
    // VMware plug-in (034) calls.

    [WebServiceBinding(Name = "VimBinding", Namespace = "urn:vim25")]
    [XmlInclude(typeof(ManagedObjectReference[]))]
    [XmlInclude(typeof(PhysicalNic[]))]
    [XmlInclude(typeof(HostVirtualSwitch[]))]
    [XmlInclude(typeof(HostHostBusAdapter[]))]
    public partial class VimService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The constructor only sets a placeholder endpoint on the local machine. Invoke posts
        /// every request to Url, so the caller must point Url at the server's SDK endpoint before
        /// the first call; otherwise each call goes to localhost.
        /// </summary>
        public VimService()
        {
            this.Url = "https://localhost/sdk";
        }

        /// <summary>
        /// With the Wrapped style, the arguments go inside a RetrieveServiceContent element in
        /// urn:vim25, one child element per parameter, so _this is sent as an element named _this.
        /// "urn:vim25/5.0" is sent as the SOAPAction.
        /// </summary>
        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ServiceContent RetrieveServiceContent(ManagedObjectReference _this)
        {
            // Invoke finds this method's SOAP metadata by the name string, so the string must
            // match the C# method name exactly. Item 0 of the returned array is the returnval,
            // cast to the ServiceContent whose references the later calls use as _this.
            return (ServiceContent)this.Invoke("RetrieveServiceContent", new object[] { _this })[0];
        }

        public IAsyncResult BeginRetrieveServiceContent(ManagedObjectReference _this, AsyncCallback callback, object asyncState)
        {
            // This method has no attribute of its own. BeginInvoke reuses the metadata of the
            // synchronous method named by the string, starts the request, returns at once, and
            // calls callback with asyncState when the response arrives.
            return this.BeginInvoke("RetrieveServiceContent", new object[] { _this }, callback, asyncState);
        }

        public ServiceContent EndRetrieveServiceContent(IAsyncResult asyncResult)
        {
            // EndInvoke waits for the call that the matching Begin method started and returns the
            // same result array that Invoke would, so index 0 is again the returnval. A server
            // fault surfaces here, not in the Begin call.
            return (ServiceContent)this.EndInvoke(asyncResult)[0];
        }

        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public UserSession Login(ManagedObjectReference _this, string userName, string password, string locale)
        {
            // The values must be listed in the same order as the parameters, because the
            // serializer pairs them by position with the userName, password and locale elements.
            return (UserSession)this.Invoke("Login", new object[] { _this, userName, password, locale })[0];
        }

        public IAsyncResult BeginLogin(ManagedObjectReference _this, string userName, string password, string locale, AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("Login", new object[] { _this, userName, password, locale }, callback, asyncState);
        }

        public UserSession EndLogin(IAsyncResult asyncResult)
        {
            return (UserSession)this.EndInvoke(asyncResult)[0];
        }

        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void Logout(ManagedObjectReference _this)
        {
            // Logout has no returnval, so the result array is discarded; a server fault still
            // throws from Invoke.
            this.Invoke("Logout", new object[] { _this });
        }

        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public ObjectContent[] RetrieveProperties(ManagedObjectReference _this, [XmlElement("specSet")] PropertyFilterSpec[] specSet)
        {
            // Because of XmlElement("specSet"), each PropertyFilterSpec is written as its own
            // specSet element, with no wrapper element around the array. The returnval elements of
            // the response come back together as one ObjectContent array at index 0.
            return (ObjectContent[])this.Invoke("RetrieveProperties", new object[] { _this, specSet })[0];
        }

        public IAsyncResult BeginRetrieveProperties(ManagedObjectReference _this, PropertyFilterSpec[] specSet, AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("RetrieveProperties", new object[] { _this, specSet }, callback, asyncState);
        }

        public ObjectContent[] EndRetrieveProperties(IAsyncResult asyncResult)
        {
            return (ObjectContent[])this.EndInvoke(asyncResult)[0];
        }

        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("returnval")]
        public Extension FindExtension(ManagedObjectReference _this, string extensionKey)
        {
            // If the response carries no returnval element, index 0 is null, and the cast then
            // returns null instead of an Extension.
            return (Extension)this.Invoke("FindExtension", new object[] { _this, extensionKey })[0];
        }

        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void RegisterExtension(ManagedObjectReference _this, Extension extension)
        {
            // The whole Extension object is serialized into the request, including its description
            // and its server and client arrays.
            this.Invoke("RegisterExtension", new object[] { _this, extension });
        }

        [SoapDocumentMethod("urn:vim25/5.0", RequestNamespace = "urn:vim25", ResponseNamespace = "urn:vim25", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void UnregisterExtension(ManagedObjectReference _this, string extensionKey)
        {
            // The key string alone identifies the extension to remove, and the call returns
            // nothing.
            this.Invoke("UnregisterExtension", new object[] { _this, extensionKey });
        }
    }
}
