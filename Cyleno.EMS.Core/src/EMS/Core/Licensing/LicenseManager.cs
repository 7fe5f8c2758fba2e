/*
 * Opens, checks, stores and reloads the product licence through one COM licence manager shared by
 * the whole process. Instantiate parses licence bytes, picks the licence for PRODUCT_NAME,
 * validates it and wraps it in a License together with its store and signature. InstallToRegistry
 * saves a License's store under the branded registry path (the byte overloads instantiate first),
 * and LoadFromRegistry reads the same location back and validates again. ValidateLicense checks
 * that every public property constant is present, then the product version, then the expiry date.
 * Failures that are not already a LicenseException are logged and rethrown as LicenseException
 * with an ErrorReason.
 */
using System;
using System.Collections.Generic;

using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using EvreVel;

namespace Cyleno.EMS.Core.Licensing
{
   public sealed class LicenseManager
   {
      private static readonly LicenseManager instance;
      static LicenseManager()
      {
         // The static constructor runs before Instance is first read, so Instance never returns
         // null.
         instance = new LicenseManager();
      }

      public static LicenseManager Instance
      {
         get { return instance; }
      }

      /// <summary>
      /// Tag passed with every NTrace message from this class.
      /// </summary>
      public const string TID = "LM"; 

      public static class Constants
      {
         public static class LicenseProperties
         {
            public const string Company = "Company";
            public const string ExpirationDate = "Expiration date";
            public const string LicenseType = "License type";
            public const string LicenseInfo = "License information";
            public const string Product = "Product";
            public const string Version = "Version";
            public const string FirstName = "First name";
            public const string LastName = "Last name";
            public const string Email = "E-mail";
            public const string Description = "Description";
            public const string SupportExpDate = "Support expiration date"; //DATE
            /// <summary>
            /// SupportID and the two CPU socket counts are internal, so GetAllProperties leaves
            /// them out and a licence without them still validates.
            /// </summary>
            internal const string SupportID = "SupportID";
            public const string Edition = "Edition";                           
            internal const string NumberOfvSphereCPUs = "CPU sockets (vSphere)";
            internal const string NumberOfHyperVCPUs = "CPU sockets (Hyper-V)";
            public const string Signature = "Signature"; 
            /// <summary>
            /// Collects every public static field by reflection, so each public constant added to
            /// this class becomes a required property in ValidateLicense. Internal constants are
            /// skipped.
            /// </summary>
            public static List<string> GetAllProperties()
            {
               // A const is a static literal field, so GetFields returns it and GetValue(null)
               // reads it without an instance. Only fields of LicenseProperties are read: the 13
               // public strings here, not the Constants class.
               var fields = typeof(LicenseProperties).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
               var allProperties = new List<string>(fields.Length);
               for(int i = 0; i < fields.Length; i++)
               {
                  allProperties.Add(fields[i].GetValue(null) as string);
               }
               return allProperties;
            }
         }

         /// <summary>
         /// The HRESULT is stored as a signed int so it can be compared with
         /// COMException.ErrorCode.
         /// </summary>
         internal const int DISP_E_TYPEMISMATCH = unchecked((int)0x80020005);
         public const string COMPANY_NAME = "Cyleno";
         /// <summary>
         /// The name used to pick this product's licence out of an opened store.
         /// </summary>
         public const string PRODUCT_NAME = "Cyleno Management Pack";
         /// <summary>
         /// Registry value name; the key path comes from Branding.
         /// </summary>
         public const string LICENSE_REG_VALUE = "license";
         public const string LICENSE_TYPE_FULL = "Full License";
         public const string LICENSE_TYPE_EVAL = "Evaluation License";
         public const string LICENSE_EDITION_STANDARD = "Enterprise";
         public const string LICENSE_EDITION_PLUS = "Enterprise Plus";
      }

      object Lock = new object();

      /// <summary>
      /// A single COM licence manager serves the whole process through the static instance.
      /// </summary>
      ICylenoLicenseManager m_licManager = new CylenoLicenseManagerClass();

      private LicenseManager()
      {
      }

      private ICylenoLicenseManager LicManager
      {
         get { return m_licManager; }
      }


      /// <summary>
      /// Null or empty bytes fail the argument assertion.
      /// </summary>
      public License Instantiate(byte[] licenseBytesArray)
      {
         Assert.ArgumentNotNullOrEmpty(licenseBytesArray, "licenseBytesArray");
         try
         {
            NTrace.post(NTrace.SEVERITY_NORMAL, TID, "Perform to open license from byte array...");
            var licStore = LicManager.OpenFromByteStream(licenseBytesArray);

            // A store can hold licences for several products; only the one for PRODUCT_NAME is
            // validated and returned.
            var license = licStore.GetLicenseForProduct(Constants.PRODUCT_NAME);

            // The signature is read before validation; ValidateLicense also requires it to be
            // present.
            var signature = license.GetProperty(Constants.LicenseProperties.Signature);
            
            // Validation throws only for a missing property or a version mismatch. An expired
            // licence is just logged, so it can still be instantiated.
            ValidateLicense(license);

            NTrace.post(NTrace.SEVERITY_NORMAL, TID, "License has been successfully instantiated.");
            // The store is kept with the licence because InstallToRegistry saves the store, not
            // the licence alone.
            return new License(license, licStore,signature.ToString());
         }
         catch (LicenseException ex)
         {
            NTrace.post(NTrace.SEVERITY_CRITICAL, TID, "Could not instantiate the license. " + ex.Message);
            // A LicenseException from validation is rethrown unchanged, so its ErrorReason reaches
            // the caller.
            throw;
         }
         catch (Exception e)
         {
            NTrace.post(NTrace.SEVERITY_CRITICAL, TID, "Cannot instantiate the license. " + e.Message);
            // Any other failure, such as a COM parse error, becomes a LicenseException with reason
            // Unknown and the original as inner exception.
            throw ErrorAssistent.LogNew<LicenseException>(Resources.LicFileIsInvalid, e, ErrorReason.Unknown);
         }
      }

      public void InstallToRegistry(byte[] licenseBytesArray)
      {
         // By default an expired licence is refused.
         InstallToRegistry(licenseBytesArray, true);
      }
      
      public void InstallToRegistry(byte[] licenseBytesArray, bool throwExceptionIfLicExpr)
      {
         // The bytes go through Instantiate first, so a missing property or version mismatch stops
         // the install before anything is saved.
         InstallToRegistry( Instantiate(licenseBytesArray), throwExceptionIfLicExpr);
      }

      public void InstallToRegistry(License license)
      {
         InstallToRegistry(license, true);
      }

      public void InstallToRegistry(License license, bool throwExceptionIfLicExpr)
      {
         Assert.ArgumentNotNull(license, "license");
         
         try
         {
            NTrace.post(NTrace.SEVERITY_NORMAL, TID, "Perform install license...");
            // Skipping the expiry check lets an expired licence be stored, for example when
            // throwExceptionIfLicExpr is false.
            if(throwExceptionIfLicExpr && license.Expired)
               ThrowHelper.LicenseIsExpired(license.ExpirationDate.ToString());

            // The store is written to the branded registry path under the "license" value;
            // LoadFromRegistry reads the same location.
            LicManager.SaveToRegistry(license.LicStore, false, Branding.Instance.RegPath, Constants.LICENSE_REG_VALUE);

            NTrace.post(NTrace.SEVERITY_NORMAL, TID, "License has been successfully installed.");

         }
         catch (System.Runtime.InteropServices.COMException e)
         {
            // COM errors from SaveToRegistry are wrapped with their message in the save error
            // text.
            throw ErrorAssistent.LogNew<LicenseException>(
               string.Format(Resources.LicErrorSave, e.Message),
               e, ErrorReason.Unknown);
         }
         catch (Exception ex)
         {
            // A LicenseException raised inside the try is rethrown as is rather than wrapped a
            // second time.
            if (ex is LicenseException)
               throw;
            throw ErrorAssistent.LogNew<LicenseException>(
               string.Format(Resources.LicErrorSave, ex.Message), ex, ErrorReason.Unknown);
         }
      }
      
      /// <summary>
      /// Validates before reading the signature; a missing signature is reported by ValidateLicense
      /// as a missing property.
      /// </summary>
      public License LoadFromRegistry()
      {
         try
         {
            NTrace.post(NTrace.SEVERITY_NORMAL, TID, "Perform load license...");
            var licStore = LicManager.OpenFromRegistry(false, Branding.Instance.RegPath, Constants.LICENSE_REG_VALUE);

            var license = licStore.GetLicenseForProduct(Constants.PRODUCT_NAME);
            
            ValidateLicense(license);
            
            var signature = license.GetProperty(Constants.LicenseProperties.Signature);
            
            NTrace.post(NTrace.SEVERITY_NORMAL, TID, "License has been successfully loaded.");
            return new License(license, licStore, signature.ToString());
         }
         catch(Exception ex)
         {
            if (ex is LicenseException)
               throw;
            if (ex is System.Runtime.InteropServices.COMException)
            {
               var cEx = ex as System.Runtime.InteropServices.COMException;
               // A COM error code that matches an ErrorReason value is passed on with that reason;
               // other codes fall through to the generic load error.
               if (EnumExt.TryParse<ErrorReason>(cEx.ErrorCode, out var errorReason))
                  throw ErrorAssistent.LogNew<LicenseException>(errorReason.GetName(), cEx, errorReason);
            }
            throw ErrorAssistent.LogNew<LicenseException>(Resources.LicErrorLoad, ex, ErrorReason.Unknown);
         }
      }

      /// <summary>
      /// Checks run in a fixed order: presence of properties, then version, then expiry. The first
      /// failing check throws, so later ones are not reached.
      /// </summary>
      private void ValidateLicense(CylenoLicense license)
      {
         var allLicenseProperties = Constants.LicenseProperties.GetAllProperties();
         foreach(var licProperty in allLicenseProperties)
         {
            try
            {
               // The value is discarded; only the presence of each property is checked here.
               if (false == license.FindProperty(licProperty, out object _))
                  ThrowHelper.PropertyNotFound(licProperty);
            }
            catch(Exception)
            {
               // Rethrows unchanged, so the first missing property ends validation.
               throw;
            }
         }

         NTrace.post(NTrace.SEVERITY_TRACE, TID, "Check product version...");
         Version ver = Branding.Instance.ProductVersion;
         // The product's major and minor version are checked against the licence.
         var res = license.CheckVersion(ver.Major, ver.Minor);
         // Any status other than CS_OK, not only an explicit failure, rejects the licence with
         // reason Unknown.
         if (res.Status != CheckStatus.CS_OK)
            throw new LicenseException(Resources.LicFileIsInvalid, ErrorReason.Unknown);
         
         NTrace.post(NTrace.SEVERITY_TRACE, TID, "Check license expiration date...");
         res = license.CheckExpDate();
         // CS_WARNING is logged at important severity; any status other than CS_EXPIRED or
         // CS_WARNING passes without a trace.
         switch (res.Status)
         {
            case CheckStatus.CS_EXPIRED:
               NTrace.Error(TID, $"Licence Expired. Internal message: {res.Message ?? string.Empty}");
               break;
            case CheckStatus.CS_WARNING:
               NTrace.post(NTrace.SEVERITY_IMPORTANT, TID, "Warning when check license expiration date: " + res.Message);
               break;
         }
      }
   }
}
