/*
 * Wraps a COM license object and its store and answers status questions: full license, expiry,
 * support expiry, edition and licensed platforms. It also counts sockets in two separate ways.
 * vSphere sockets are reserved and returned with Pop and Push under a per-instance lock, capped by
 * the vSphere CPU count. Hyper-V sockets are handed out through a semaphore-like
 * CountableResourceImpl seeded once with the Hyper-V CPU count. Close, also reached from Dispose,
 * releases both COM objects and nulls them; after that the status checks and socket counters throw
 * ObjectDisposedException.
 */
using System;

using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Common.Utils;
using EvreVel;
using Cyleno.ZentaRia.HyperV.Licensing;

namespace Cyleno.EMS.Core.Licensing
{
   public partial class License : IHVLicense, ILicense, System.IDisposable
   {
      private static readonly string TID = "LIC";
      
      private const string LicensedPlatformVMware  ="VMware";
      private const string LicensedPlatformHyperv  ="Hyper-V";
      /// <summary>
      /// Signature given at construction; the constructor rejects null, empty or whitespace values.
      /// </summary>
      private readonly string LSig;

      object Lock = new object();
      private CylenoLicense                m_license;
      private CylenoLicenseStore           m_licenceStore;
      private int                         m_socketsInUse;
      /// <summary>
      /// Filled on the first IsFullLicense read and reused afterwards.
      /// </summary>
      private bool?                       m_fullLicenseFlag = null;
      private int?                        m_vSphereCpuNumber = null;
      private int?                        m_HyperVCpuNumber = null;
      private CountableResourceImpl       m_hvCountableResource ;
      private readonly string             m_licensedPlatforms;
     
      private DateTime?                   m_expDate = null;
      private DateTime?                   m_suprtExpDate = null;

      private string                      m_product;
      private string                      m_licenseType;
      private string                      m_licenseInfo ;
      private string                      m_version;
      private string                      m_firstName;
      private string                      m_lastName;
      private string                      m_description;
      private string                      m_email;
      private string                      m_company;
      private string                      m_supportID;
      private string                      m_edition;

      private Lazy<LicenseEdition>        m_licEdition;


      public License(CylenoLicense license, CylenoLicenseStore store, string lsig )
      {
         Assert.ArgumentNotNull(license, "license");
         Assert.ArgumentNotNull(store, "store");
         Assert.ArgumentNotNullEmptyOrWhiteSpace(lsig, "lsig");

         Lic = license;
         LicStore = store;

         // Edition is read only on the first LicenseEdition access. An exact, case-sensitive match
         // with the plus-edition constant gives EnterprisePlus; anything else gives Enterprise.
         // The Lazy is created without thread safety, so concurrent first reads are not
         // synchronized.
         m_licEdition = new Lazy<LicenseEdition>(()=> Edition == LicenseManager.Constants.LICENSE_EDITION_PLUS ? LicenseEdition.EnterprisePlus : LicenseEdition.Enterprise, false);
         // The Hyper-V pool is seeded once here; a later change in the Hyper-V CPU count does not
         // resize it.
         m_hvCountableResource = new CountableResourceImpl(HyperVCpuNumber);
         LSig = lsig;

         // Both counts positive gives VMware,Hyper-V, and only vSphere positive gives VMware.
         // Every other case falls to Hyper-V, including both counts being zero.
         if (0 < vSphereCpuNumber && 0 < HyperVCpuNumber)
         {
           m_licensedPlatforms = LicensedPlatformVMware + "," + LicensedPlatformHyperv;
         }
         else if (0 < vSphereCpuNumber)
         {
            m_licensedPlatforms = LicensedPlatformVMware;
         }
         else
         {
            m_licensedPlatforms = LicensedPlatformHyperv;
         }

      }
      public string LicensedPlatforms
      {
        
         get { return m_licensedPlatforms; }
      }

      public string Signature
      {
         get { return LSig; }
      }

      public bool IsFullLicense
      {
         get
         {
            CheckNotDisposed();
            // Case-insensitive ordinal comparison of the license type string with the full-license
            // constant, computed once.
            if (false == m_fullLicenseFlag.HasValue)
               m_fullLicenseFlag = string.Equals(LicenseManager.Constants.LICENSE_TYPE_FULL, LicenseTypeStr, StringComparison.OrdinalIgnoreCase);

            return m_fullLicenseFlag.Value;
         }
      }

      public bool Expired
      {
         get
         {
            CheckNotDisposed();
            // Any status other than CS_OK counts as expired, not only CS_EXPIRED. Each expired
            // read raises a LicenceExpiredAlert when a health reporter is registered, and that
            // includes the read made by Pop.
            bool expired = (CheckStatus.CS_OK != Lic.CheckExpDate().Status);
            if (expired)
            {
               var healthReporter = ServiceLocator.GetService<HealthManagement.IHealthReporter>();
               healthReporter?.GenerateAlert<HealthManagement.LicenceExpiredAlert>("License", null);
            }
            return expired;
         }
      }

      public bool SupportExpired
      {
         get
         {
            CheckNotDisposed();
            return CheckStatus.CS_OK != Lic.CheckSuppExpDate().Status;
         }
      }

      public LicenseEdition LicenseEdition
      {
         get { return m_licEdition.Value; }
      }

      private CylenoLicense Lic
      {
         get { return m_license; }
         set {  m_license = value;}
      }

      internal CylenoLicenseStore LicStore
      {
       get { return m_licenceStore; }
        private set { m_licenceStore = value; }
      }

      public bool Disposed
      {
         get { return null == m_license; }
      }

      public bool VerifyLicenseExpDate(out string message)
      {
         CheckNotDisposed();
         message = null;
         var result = Lic.CheckExpDate();
         message = result.Message;
         // Only CS_EXPIRED fails here; other non-OK statuses return true with their message, so
         // this check is looser than Expired.
         if (CheckStatus.CS_EXPIRED == result.Status)
            return false;
         return true;
      }

     /// <summary>
     /// Reserves count vSphere sockets when the new total stays within GetMaxCpuNumber; otherwise
     /// it returns false and leaves the counter unchanged. With a maximum of 4 and 3 in use, count
     /// 1 succeeds and leaves 4 in use, while count 2 returns false. An expired license throws a
     /// LicenseException instead of returning false.
     /// </summary>
     public bool Pop(int count)
     {
        lock (Lock)
        {
           CheckNotDisposed();

           if (Expired)
              ThrowHelper.LicenseIsExpired(ExpirationDate.Save());
            
           var maxCpuNumber = GetMaxCpuNumber();
           if (maxCpuNumber >= m_socketsInUse + count) {
             m_socketsInUse += count;
             NTrace.Debug(TID, "Pop {0} sockets. Sockets in use: {1}", count, m_socketsInUse);
             return true;
           }
         }
        
        return false;
     }
      
      public void Push(int count)
      {
         lock (Lock)
         {
            CheckNotDisposed();
            // Returning more sockets than are in use throws CannotGetSockets and leaves the
            // counter as it was; with 2 in use, Push(3) throws.
            if (m_socketsInUse - count >= 0)
            {
               m_socketsInUse -= count;
               NTrace.Debug(TID, "Push {0} sockets. Sockets in use: {1}", count, m_socketsInUse);
            }
            else throw new LicenseException(string.Format(Resources.LicNoMoreSockets, m_socketsInUse, count), ErrorReason.CannotGetSockets);
         }
      }

      public void Close()
      {
         lock (Lock)
         {
            if (Disposed)
               return;
            try
            {
               System.Runtime.InteropServices.Marshal.FinalReleaseComObject(m_license);
               System.Runtime.InteropServices.Marshal.FinalReleaseComObject(m_licenceStore);
            }
            finally
            {
               // The fields are cleared even when a COM release throws, so Disposed turns true
               // either way and a second Close returns at once.
               this.m_license = null;
               this.m_licenceStore = null;
            }
         }
      }

      public int SocketsInUse
      {
         get { return m_socketsInUse; }
      }

      public int HypervSocketsInUse
      {
         // Sockets held by Hyper-V consumers: the seed minus what remains in the pool. With 8 CPUs
         // and consumers holding 3, the pool shows 5 and this returns 3.
         get { return HyperVCpuNumber - m_hvCountableResource.CurrentResources; }
      }

      public ICountableResource CountableResource
      {
         get { return m_hvCountableResource; }
      }

      public int TotalSockets
      {
         get { return HyperVCpuNumber; }
      }

      public int AllocatedSockets
      {
         get { return HypervSocketsInUse; }
      }

      private void CheckNotDisposed()
      {
         if (Disposed)
            throw new ObjectDisposedException(GetType().FullName);
      }

      private int GetMaxCpuNumber()
      {
         // The Pop cap comes only from the vSphere CPU count; Hyper-V sockets are counted
         // separately.
         return vSphereCpuNumber;
      }

      /// <summary>
      /// Runs the given finder for propName. A miss throws PropertyNotFound unless throwNotFound is
      /// false, in which case the finder's out value is returned as it is. A LicenseException
      /// passes through unchanged and a COM DISP_E_TYPEMISMATCH becomes PropertyTypeMismatch. Any
      /// other failure is wrapped as an Unknown LicenseException.
      /// </summary>
      private T GetLicenseProperty<T>(string propName, FindProperty<T> FindPropertyMethod, bool throwNotFound = true)
      {
         try
         {
            if (!FindPropertyMethod(propName, out T licProperty) && throwNotFound)
               ThrowHelper.PropertyNotFound(propName);

            return licProperty;
         }
         catch (LicenseException)
         {
            throw;
         }
         catch (Exception ex)
         {
            var comEx = ex as System.Runtime.InteropServices.COMException;
            if (null != comEx && LicenseManager.Constants.DISP_E_TYPEMISMATCH == comEx.ErrorCode)
               ThrowHelper.PropertyTypeMismatch(propName, typeof(T), comEx);

            throw ThrowHelper.Unxecpected(ex);
         }
      }

      public void Dispose()
      {
         try
         {
            Close();
         }
         catch(Exception ex)
         {
            // Errors from Close are logged here rather than rethrown.
            NTrace.post(0, TID, ex.ToString());
         }
      }

      /// <summary>
      /// Sample implementation of ICountableResource interface.
      /// </summary>
      /// <remarks>
      /// This countable realisation works like semaphore
      /// </remarks>
      private class CountableResourceImpl : ICountableResource
      {
         /// <summary>
         /// Static, so every pool instance shares one lock.
         /// </summary>
         private static object Sync = new object();
         /// <summary>
         /// Volatile, so CurrentResources can be read without the lock.
         /// </summary>
         private volatile int m_countableResourceValue;

         internal CountableResourceImpl(int initilCountableResourceValue)
         {
            m_countableResourceValue = initilCountableResourceValue;
         }

         public CountedResourceToken CreateConsumer(ICountableResourceConsumer consumer)
         {
            if (null == consumer)
            {
               throw new ArgumentNullException("consumer");
            }

            CountedResourceToken res = null;

            lock (Sync)
            {
               var consumedResources = consumer.ResourceCount;
               // A negative count is rejected before the pool is touched.
               if (0 > consumedResources)
               {
                  throw new ArgumentException("consumer");
               }

               // Subtracts the consumer's count first, then undoes it if the pool went negative.
               // With 4 left and a request of 6, the value drops to -2, is restored to 4, and null
               // is returned. On success, the token's callback adds the same count back under the
               // lock.
               m_countableResourceValue -= consumedResources;

               if (0 <= m_countableResourceValue)
               {
                  res = new CountedResourceToken(
                     this,
                     consumer,
                     consumedResources,
                     () =>
                     {
                        lock (Sync)
                        {
                           m_countableResourceValue += consumedResources;
                        }
                     });
               }
               else
               {
                  m_countableResourceValue += consumedResources;
               }
            }

            // Null means the request did not fit, so callers must check before using the token.
            return res;
         }

         public int CurrentResources { get { return m_countableResourceValue; } }
      }
   }
}
