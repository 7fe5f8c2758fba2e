/*
 * Obtains a remoting proxy for ILicenseServer at a given URI, reusing a TCP client channel when
 * one named tcp or collectortcp is already registered. Otherwise it registers a new collectortcp
 * client channel with security requested and then creates the proxy, so later calls find that
 * channel and skip registration.
 */
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Cyleno.LicenseServer;
using System;
using System.ComponentModel.Design;
using System.Runtime.Remoting.Messaging;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Reflection.Emit;
using System.Runtime.Remoting;

namespace LandaRia
{
    public class Discovering
    {
        public static ILicenseServer getByUri(string uri)
        {
            var channel = ChannelServices.GetChannel("tcp");
            // A channel named tcp counts only if it is a client-side TcpClientChannel; any other
            // channel under that name falls through to the next check.
            if (channel != null && channel is TcpClientChannel)
            {
                return (ILicenseServer)Activator.GetObject(typeof(ILicenseServer), uri);
            }

            channel = ChannelServices.GetChannel("collectortcp");
            if (channel != null && channel is TcpClientChannel)
            {
                return (ILicenseServer)Activator.GetObject(typeof(ILicenseServer), uri);
            }

            // Settings for the new channel: a 5000 ms connect timeout, socket cache timeout 0
            // under the absolute-timeout policy, and impersonation as the token level.
            IDictionary properties = new Hashtable();
            properties.Add("name", "collectortcp");
            properties.Add("connectionTimeout", 5000);
            properties.Add("socketcachetimeout", 0);
            properties.Add("socketcachepolicy", "AbsoluteTimeout");
            properties.Add("tokenImpersonationLevel", "Impersonation");
            // The service principal name is added only when the configured setting is non-empty;
            // otherwise the key is absent.
            if (!string.IsNullOrEmpty(LsCollectorFrame.Properties.Settings.Default.servicePrincipalName))
            {
                properties.Add("servicePrincipalName", LsCollectorFrame.Properties.Settings.Default.servicePrincipalName);
            }
            return getByUriInternal(properties, uri);
        }

        private static ILicenseServer getByUriInternal(IDictionary properties, string uri)
        {   
            // Registration of the channel class.
            TcpClientChannel channel;
            try
            {
                channel = new TcpClientChannel(properties, null);
                try
                {
                    ChannelServices.RegisterChannel(channel, true);
                }
                catch (RemotingException) when (Type.GetType("Mono.Runtime") != null)
                {
                    // Platform adaptation: Mono cannot secure a TCP channel ("not securable"),
                    // so there the channel is registered without security.
                    ChannelServices.RegisterChannel(channel, false);
                }
            }
            catch (RemotingException e)
            {
                // Both the secured attempt and, on Mono, the unsecured retry land here; only the
                // message text is carried into the new exception.
                throw new Exception(String.Format("Channel registration error: {0}", e.Message));
            }
            ILicenseServer o = (ILicenseServer)Activator.GetObject(typeof(ILicenseServer), uri);
            return o;
        }

    }
}
