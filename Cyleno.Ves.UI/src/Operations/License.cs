/*
 * Reads the single license record through the session's connector and copies it into a JsonLicense
 * for the UI. Dates become short-date strings and socket counts become a platform label. An
 * expired license, or any exception thrown while copying, becomes an HTML error message with
 * contact text, and the fields filled so far are kept.
 */
using Jayrock.Json;
using Cyleno.EMS.ClientAPI;
using System;
using System.Linq;

namespace Cyleno.Ves.UI.Operations
{
    public class License : WebServerOperations
    {
        public JsonLicense GetLicense()
        {
            var result = new JsonLicense();
            var error = string.Empty;
            var licenseConnector = VemClientSession.GetConnector<LicenseDataContract>();
            // Single() runs before the try, so no record or more than one throws out of the method
            // instead of becoming an error message.
            var license = licenseConnector.Enumerate().Single();
            try
            {
                result.company = license.Company;
                result.email = license.Email;
                result.expirationDate = license.ExpirationDate.ToString("d");
                result.firstName = license.FirstName;
                result.lastName = license.LastName;
                result.licenseType = license.LicenseType;
                result.product = license.Product;
                result.version = license.Version;
                result.supportExpirationDate = license.SupExprDate.ToString("d");
                result.supportID = license.SupportID;
                // The match ignores case; any other edition value, null included, is shown as
                // "Enterprise".
                result.edition = string.Compare(license.Edition, "EnterprisePlus",true) == 0 ? "Enterprise Plus" : "Enterprise";
                // The label is built from whichever socket counts are positive: "Hyper-V" alone,
                // "VMware" alone, both as "Hyper-V and VMware", or empty when neither is.
                var platform = "";
                if (license.HypervCpuNumber > 0)
                {
                    result.hypervSockets = license.HypervCpuNumber.ToString();
                    platform += "Hyper-V";
                }
                if (license.CpuNumber > 0)
                {
                    result.vmwareSockets = license.CpuNumber.ToString();
                    if (platform != "") 
                    {
                        platform += " and ";
                    }
                    platform += "VMware";
                }
                result.platform = platform;
                if (license.Expired)
                {
                    error = "License has expired.";
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // Contact text is appended only to a non-empty message; a valid license returns with
            // error left unset.
            if (error != string.Empty) 
            {
                result.error = error + "</br></br>To obtain a license, please send an email to: <a href=\"mailto:sales@vendor.example\">sales@vendor.example</a></br>A sales representative will contact you shortly after your request has been received.";
            }

            return result;
        }
    }
}
