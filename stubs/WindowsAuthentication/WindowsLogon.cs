// Stand-in for IIS's Windows authentication, the sign-in host of the web console (005): nginx and
// fastcgi-mono-server4 authenticate nobody, so this module gives each request of the site the
// Windows identity that Mono reports for the site's process (the user it runs as), as IIS gives
// the identity of the Windows user who signed in. It builds into the site's bin/, and ASP.NET
// registers it before the application starts (PreApplicationStartMethod): the site's own files
// stay as they are.
using System.Security.Principal;
using System.Web;

[assembly: PreApplicationStartMethod(typeof(Stubs.WindowsAuthentication.WindowsLogon), "Register")]

namespace Stubs.WindowsAuthentication
{
    public sealed class WindowsLogon : IHttpModule
    {
        public static void Register()
        {
            HttpApplication.RegisterModule(typeof(WindowsLogon));
        }

        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) => application.Context.User = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        }

        public void Dispose()
        {
        }
    }
}
