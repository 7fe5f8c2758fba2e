// Stand-in for the CIM server of an ESX host (CIM-XML over HTTPS at /cimom, port 5989), which
// the collector's sensor monitor (024) queries and which cannot be had here. It answers the
// EnumerateInstances calls of the hosts of the inventory from their <cim> elements (see
// Inventory.Collector.cs). The user of a request is a CIM ticket that the vCenter stand-in gave
// out (AcquireCimServicesTicket), and the ticket selects the host; other requests get 401.
namespace Stubs.VCenter
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    public sealed class CimServer
    {
        readonly Inventory inv;
        readonly HttpListener listener = new HttpListener();
        string root;
        Action close;

        public CimServer(Inventory inventory)
        {
            inv = inventory;
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
        }

        public void Start(int port)
        {
            root = Https.Install(port) + "://+:" + port + "/cimom/";
            listener.Prefixes.Add(root);
            listener.Start();
            close = VCenterServer.Serve(listener, Handle);
        }

        public void Stop()
        {
            close();
            Https.Remove(root.Replace("+", "localhost"));
        }

        void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            var identity = context.User == null ? null : context.User.Identity as HttpListenerBasicIdentity;
            ManagedObject host = null;
            lock (inv)
                if (identity == null || identity.Name != identity.Password || !inv.Tickets.TryGetValue(identity.Name, out host))
                    host = null;
            if (host == null)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"cimom\"");
                response.Close();
                return;
            }
            string body;
            try
            {
                var request = new XmlDocument();
                request.Load(context.Request.InputStream);
                body = Answer(host, request);
                response.AddHeader("CIMOperation", "MethodResponse");
            }
            catch (Exception e)
            {
                response.StatusCode = 400;
                response.AddHeader("CIMError", "request-not-valid");
                body = e.Message;
            }
            var bytes = new UTF8Encoding(false).GetBytes(body);
            response.ContentType = "application/xml; charset=\"utf-8\"";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        // EnumerateInstances of a class: the host's instances of that class with the properties
        // of the PropertyList (all if it has none).
        string Answer(ManagedObject host, XmlDocument request)
        {
            var call = (XmlElement)request.SelectSingleNode("/CIM/MESSAGE/SIMPLEREQ/IMETHODCALL");
            // Any intrinsic method but EnumerateInstances ends in a 400 here, where a real CIM
            // server also answers calls such as GetInstance and EnumerateInstanceNames.
            if (call == null || call.GetAttribute("NAME") != "EnumerateInstances")
                throw new NotSupportedException("Only EnumerateInstances is supported.");
            var className = ((XmlElement)call.SelectSingleNode("IPARAMVALUE[@NAME='ClassName']/CLASSNAME")).GetAttribute("NAME");
            var wanted = call.SelectNodes("IPARAMVALUE[@NAME='PropertyList']//VALUE").Cast<XmlNode>().Select(v => v.InnerText).ToList();
            XNamespace ns = Inventory.Vim;
            var instances = inv.Cim.ContainsKey(host.Id)
                ? inv.Cim[host.Id].Where(c => (string)c.Attribute("class") == className).SelectMany(c => c.Elements(ns + "instance")).ToList()
                : new System.Collections.Generic.List<XElement>();
            // Every property goes out as TYPE string carrying the attribute text, and INSTANCENAME
            // has no key bindings; a real CIM server gives each property its schema type (uint16
            // for HealthState, for instance) and keys its instance names.
            var values = new XElement("IRETURNVALUE", instances.Select(i => new XElement("VALUE.NAMEDINSTANCE",
                new XElement("INSTANCENAME", new XAttribute("CLASSNAME", className)),
                new XElement("INSTANCE", new XAttribute("CLASSNAME", className),
                    i.Attributes().Where(a => wanted.Count == 0 || wanted.Contains(a.Name.LocalName)).Select(a =>
                        new XElement("PROPERTY", new XAttribute("NAME", a.Name.LocalName), new XAttribute("TYPE", "string"), new XElement("VALUE", a.Value)))))));
            var answer = new XElement("CIM", new XAttribute("CIMVERSION", "2.0"), new XAttribute("DTDVERSION", "2.0"),
                new XElement("MESSAGE", new XAttribute("ID", ((XmlElement)call.ParentNode.ParentNode).GetAttribute("ID")), new XAttribute("PROTOCOLVERSION", "1.0"),
                    new XElement("SIMPLERSP", new XElement("IMETHODRESPONSE", new XAttribute("NAME", "EnumerateInstances"), values))));
            return new XDeclaration("1.0", "utf-8", null) + answer.ToString(SaveOptions.DisableFormatting);
        }
    }
}
