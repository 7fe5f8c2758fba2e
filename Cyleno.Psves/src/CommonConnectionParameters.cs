/*
 * Holds the optional VESServer parameter shared by connection-aware cmdlets and turns whatever the
 * caller passes into a VesConnection. The setter unwraps a PSObject, then tries in turn an
 * existing VesConnection, a computer name string, and a hashtable with ComputerName, Port,
 * UserName and Password keys, and the first non-null result wins. A "." name maps to localhost.
 * Callers read the result through GetVesConnection and use ConnectionSpecified to tell whether the
 * parameter was set.
 */
using System;
using System.Collections;
using System.Management.Automation;
using System.Security.Principal;

using Cyleno.EMS.ClientAPI;
using Cyleno.Psves.Helpers;

namespace Cyleno.Psves
{
    public class CommonConnectionParameters
    {
        internal class ConnectionFields
        {
            internal const string UserName = "UserName";
            internal const string Password = "Password";
            internal const string ComputerName = "ComputerName";
            internal const string Port = "Port";
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public virtual Object VESServer
        {
            get
            {
                return m_vesConnection;
            }
            set
            {
                // A value bound from the pipeline may arrive wrapped in a PSObject, so its
                // BaseObject is used so that the type tests below see the real object.
                var baseValue = Expr.FuncIfNotNull(value as PSObject, val =>  val.BaseObject) ?? value;
                m_vesConnection = ConnectionObjectAsConnection(baseValue as VesConnection)
                                            ?? ConnectionObjectAsString(baseValue as string)
                                            ?? ConnectionObjectAsHashtable(baseValue as Hashtable);

                // This throws for anything that is not a connection, a non-blank string or a
                // hashtable with a usable ComputerName, for example an integer, a blank string or
                // an empty hashtable.
                if (m_vesConnection == null)
                    throw new ArgumentException("VesServer");

                m_connSpecified = true;
            }
        }

        internal bool ConnectionSpecified { get { return m_connSpecified; } }

        internal CommonConnectionParameters()
        { }

        internal VesConnection GetVesConnection()
        {
            return m_vesConnection;
        }

        private VesConnection ConnectionObjectAsConnection(VesConnection vesConnection)
        {
            return vesConnection;
        }
        private VesConnection ConnectionObjectAsString(string computerName)
        {
            VesConnection vemCs = null;

            if (!StringUtils.IsNullEmptyOrWhitespace(computerName))
            {
                vemCs = new VesConnection((computerName == ".") ? Constants.Localhost : computerName, ConnectionScope.Local);
            }

            return vemCs;
        }

        private VesConnection ConnectionObjectAsHashtable(Hashtable parameters)
        {
            VesConnection vemCs = null;

            string cname;
            HashtableTryGet(parameters, ConnectionFields.ComputerName, out cname);

            // ComputerName is required. Without it the hashtable yields null and the setter
            // throws.
            if ((parameters != null) && (parameters.Count > 0) && !StringUtils.IsNullEmptyOrWhitespace(cname))
            {
                cname = (cname == ".") ? Constants.Localhost : cname;

                int portnumber;

                // Port falls back to 8084 when the key is absent. A present Port that is not a
                // boxed int fails the cast in HashtableTryGet.
                if (!HashtableTryGet<int>(parameters, ConnectionFields.Port, out portnumber))
                    portnumber = Constants.SERVER_PORT_DEFAULT;

                var identity = WindowsIdentity.GetCurrent();

                string username;
                string password;
                // Both UserName and Password must be present to log on as another user. Otherwise
                // the session runs under the current Windows identity taken above.
                if (HashtableTryGet<string>(parameters, ConnectionFields.UserName, out username) &&
                    HashtableTryGet<string>(parameters, ConnectionFields.Password, out password))
                {
                    var cred = PSCredentialUtils.NewPSCredential(username, password).GetNetworkCredential();
                    identity = LogonUserApi.CreateWindowsIdentity(cred.UserName, cred.Domain, cred.Password, cname);
                }

                vemCs = new VesConnection(new VemClientSession(cname, portnumber, identity), ConnectionScope.Local);
            }

            return vemCs;
        }

        /// <summary>
        /// Returns false with default(T) when the hashtable is null or the key is missing or maps
        /// to null. Otherwise it casts the stored value to T.
        /// </summary>
        private static bool HashtableTryGet<T>(Hashtable hashtable, object key, out T value)
        {
            value = default(T);
            var obj = hashtable != null ? hashtable[key] : null;
            if (obj != null)
            {
                value = (T)obj;
                return true;
            }

            return false;
        }

        private VesConnection m_vesConnection;
        private bool m_connSpecified = false;
    }
}
