/*
 * Returns a small JSON response telling the client whether the current Windows-authenticated user
 * can connect.
 */
namespace Cyleno.Ves.UI
{
  using System;
  using System.Security.Principal;
  using System.Web;
  using Jayrock.Json;
  using log4net;
  using Operations;

  public class WinLogin : System.Web.UI.Page
  {
    protected void Page_Load(object sender, EventArgs e)
    {
      string result = "";
      IIdentity identity = HttpContext.Current.User.Identity;
      // The cast throws InvalidCastException unless the request uses Windows authentication.
      WindowsIdentity winIdentity = (WindowsIdentity)identity;
      if (winIdentity.IsAuthenticated)
      {
        Login loginOp = new Login();
        result = loginOp.TestConnection(winIdentity);
      }
      else
      {
        result = "User is not authenticated.";
        if (winIdentity.IsAnonymous)
          result += " Anonymous user.";
      }

      string jsonResult;
      // An empty result string is treated as success; any text is treated as an error message.
      if (result != "")
      {
        ILog log = LogManager.GetLogger(this.GetType());
        log.ErrorFormat("Windows Authentication failed. {0}", result);
        jsonResult = "{error: " + JsonString.Enquote(result) +
          (result.Contains("not allowed to access") ? ", errorType: \"AccessDeniedException\"" : "") + "}";
      }
      else
      {
        jsonResult = "{success: true}";
      }

      // Discards any buffered page output, so only the JSON is sent.
      Response.Clear();
      Response.Write(jsonResult);
    }
  }
}
