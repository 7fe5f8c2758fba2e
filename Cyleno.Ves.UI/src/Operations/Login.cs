using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Jayrock.Json;
using Cyleno.EMS.ClientAPI;
using Veemu = Cyleno.Ves.UI.Utils;

namespace Cyleno.Ves.UI.Operations
{
    public class Login : WebServerOperations
    {
        private static readonly log4net.ILog Logger;

        static Login()
        {
            Logger = log4net.LogManager.GetLogger("Login");
        }

        public string CheckLoginData(JsonObject p)
        {
            string username = (string)p["username"];
            string domain = "";
            string password = (string)p["password"];
            
            string testState = "";

            // The raw entered name, domain prefix included, is kept in the session only when the
            // server is not local.
            if (!Common.IsLocal(Veemu.VemApi.GetVemServer()))
            {
                SessionData.UserName = username;
            }
            string[] parts = username.Split(new char[] { '\\' });
            username = parts[0];
            if (parts.Length > 1)
            {
                username = parts[1];
                domain = parts[0];
            }

            WindowsIdentity wi = null;
            try
            {
                wi = LogonUserApi.CreateWindowsIdentity(username, domain, password, Veemu.VemApi.GetVemServer());
            }
            catch (Exception ex)
            {
                // This message is returned unchanged, since TestConnection is not reached when no
                // identity was created.
                testState = ex.Message;
            }
            if (wi != null)
            {
                testState = TestConnection(wi);
            }
            return testState;
        }

        public JsonState GetState()
        {
            var licenseConnector = VemClientSession.GetConnector<LicenseDataContract>();
            var license = licenseConnector.Enumerate().Single();
            return new JsonState()
            {
                isVMwareSupport = license.CpuNumber > 0,
                isHypervSupport = license.HypervCpuNumber > 0,
                isMpEnterprisePlus = string.Compare(license.Edition, "EnterprisePlus", true) == 0,
                userName = SessionData.UserName
            };
        }

        /// <summary>
        /// Test connection to Cyleno REST
        /// </summary>
        /// <returns>state message</returns>
        public string TestConnection(WindowsIdentity wi)
        {
            string testState = "";
            Exception ex = null;
            if (wi != null)
            {
                //Impersonate login
                SessionData.WindowsIdentity = wi;
                string userName = wi.Name;

                try
                {
                    testState = CheckVersions();
                    // This early return skips the logging, the rollback below and the generic
                    // rewrite. A version mismatch therefore reaches the caller in full, and the
                    // identity stays in the session.
                    if (testState != "")
                        return testState;
                }
                catch (FileLoadException ex1)
                {
                    // Only an UnauthorizedAccessException inside is turned into a message. Any
                    // other FileLoadException leaves testState empty and falls through to the
                    // success branch.
                    if (ex1.InnerException != null)
                        if (ex1.InnerException is UnauthorizedAccessException)
                            testState = ex1.InnerException.Message;
                    ex = ex1;
                }
                catch (Exception ex1)
                {
                    testState = ex1.Message;
                    ex = ex1;
                }

                if (String.IsNullOrEmpty(testState))
                {
                    Logger.InfoFormat("Login has been performed. User: {0}.",
                        userName);
                }
                else
                {
                    //rollback session if login failes
                    SessionData.WindowsIdentity = null;
                    Logger.Error(String.Format("Login cannot be performed. User: {0}.",
                            userName), ex);
                }
            }
            else
            {
                testState = "Windows Identity does not exist;";
                Logger.Error(String.Format("Login cannot be performed. {0}",
                    testState));
            }

            // Every remaining failure, including exception text and the missing-identity case, is
            // replaced by one generic message.
            if (testState != "")
                testState = "The user name or password is incorrect.";

            return testState;
        }

        private string CheckVersions()
        {
            string restVersion = GetVemVersion();
            string uiVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            if (restVersion != uiVersion)
            {
                return string.Format("The {0} service on {1} and UI components must be of the same version. Please upgrade the obsolete component.<br>{0} version: {2}<br>UI version: {3}", "Cyleno Virtualization Extensions",
                    Veemu.VemApi.GetVemServer(), restVersion, uiVersion);
            }
            return "";
        }
    }
}
