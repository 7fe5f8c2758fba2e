/*
 * Installs a license file uploaded through the page's form. Only a first uploaded file whose
 * lowercased name ends in ".lic" is accepted; its whole stream is read into a byte array and
 * passed to InstallLicense through a DynamicInvoker bound to the VEM client session. Every outcome
 * is written as an object literal with success or failure and an error text, which
 * JsonString.Enquote quotes and escapes.
 */
using System;
using System.Web;
using Cyleno.EMS.ClientAPI;
using System.Web.UI;
using Jayrock.Json;
using Cyleno.EMS.ClientApi.Ext.View;
using Cyleno.Ves.UI.Utils;

namespace Cyleno.Ves.UI
{
    public class Upload : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            Response.Clear();

			if (Request.Files[0].FileName.ToLower().EndsWith(".lic", StringComparison.Ordinal))
			{
				try
				{
					DynamicInvoker<LicenseDataContract> sc = new DynamicInvoker<LicenseDataContract>(VemApi.VemClientSession);
					byte[] licenseByteArray = new byte[Request.Files[0].InputStream.Length];
					Request.Files[0].InputStream.Read(licenseByteArray, 0, (int)Request.Files[0].InputStream.Length);
					sc.Scripting.InstallLicense(licenseByteArray: licenseByteArray);

					Response.Write("{success:true, file:null}");
				}
				catch (ClApiException<MethodFault> ex)
				{
					log4net.LogManager.GetLogger(GetType()).Error(ex.Message);
					Response.Write("{failure:true, error: " + JsonString.Enquote(CANNOT_UPDATE_LICENSE + ex.Message) + "}");
				}
				catch (Exception ex)
				{
					log4net.LogManager.GetLogger(GetType()).Error(ex.ToString());
					Response.Write("{failure:true, error: " + JsonString.Enquote(CANNOT_UPDATE_LICENSE + ex.Message) + "}");
				}
			}
			else
				Response.Write("{failure:true, error: \"Failed to update license: The provided file is not a valid license file.\"}");
        }

        private const string CANNOT_UPDATE_LICENSE = "Failed to update license: ";
     }
}
