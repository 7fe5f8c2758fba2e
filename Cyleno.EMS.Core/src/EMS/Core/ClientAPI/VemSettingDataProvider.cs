/*
 * Serves the server's settings, held in the shared WorkingState, to the client API as
 * ManagerConfigurationDataContract records. Reads and writes go through the state's read/write
 * lock. GetInstance looks up one setting by name under the write lock, and both Enumerate
 * overloads stream settings under the read lock, one with a parsed filter. SetPropertyValue,
 * reachable by clients as SetSettingValue, changes only a setting that already exists. Creating,
 * deleting and saving instances are rejected with NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.Common.Logging;
using Cyleno.EMS.Core.Data.Model;
using Cyleno.EMS.Common.Utils;


namespace Cyleno.EMS.Core.ClientAPI
{
  //-----------------------------------------------------------------------------------------------

  /// <summary>
  /// Server Settings Client API Provider
  /// </summary>
  internal sealed class VemSettingDataProvider
  :
  ContractProvider<ManagerConfigurationDataContract, VemSettingDataProvider>
  ,IDataProvider
  {

    /// <summary>
    /// Tags this class's trace posts from SetPropertyValue.
    /// </summary>
    public static readonly Tid TID = new Tid(typeof(VemSettingDataProvider), "MDP");


    /// <summary>
    /// The state must be non-null; the session is stored without a check.
    /// </summary>
    public VemSettingDataProvider(WorkingState state, ClientSessionImpl session, IProxyFactory proxyFactory)
    :
    base(proxyFactory)
    {
      Assert.ArgumentNotNull(state, "state");
      m_state = state;
      m_session = session;
    } //ctor


    internal WorkingState State
    {
      get { return m_state; }
    }


    //-------------------- from ContractProvider

    protected override IDataProvider Provider
    {
      get { return this; }
    }


    //-------------------- IDataProvider

    public ManagementClass GetInstance(ManagementClass inst)
    {
      ManagerConfigurationDataContract proxy = MakeProxy(inst);

      IEMSetting napData;

      // The lookup key is the Name of the proxy built from the given instance.
      using (ILock _rwlock = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
      {
        napData = State.EMSettings.Get(proxy.Name);
      }


      return new ManagementData<ManagerConfigurationDataContract>(napData);
    }


    public ManagementClass CrateInstance(params object[] args)
    {
      throw new NotSupportedException();
    }


    public void DeleteInstance(ManagementClass instance)
    {
      throw new NotSupportedException();
    }


    public IEnumerable<ManagementClass> Enumerate(string filterExprStr)
    {
      // The filter is parsed once and then evaluated against every setting.
      ExpressionParser psr = new ExpressionParser(filterExprStr);
      ExpressionExcecutor exec = new ExpressionExcecutor(psr.Parse());

      // One record is reused, with its ManagedObject switched on each pass; what is yielded wraps
      // the setting itself, not the record.
      GenericRecord<ManagerConfigurationDataContract> rec = new GenericRecord<ManagerConfigurationDataContract>();

      //It should NEVER be expanded into a client API command because it will lead to the cycling of read/write lock, which is wrong
      using (ILock rlock = State.ReadWriteLock.AcquireReadLock(60000))
      {
        foreach (IEMSetting nap in State.EMSettings)
        {
          rec.ManagedObject = nap;
          if (exec.Evaluate(rec))
            yield return new ManagementData<ManagerConfigurationDataContract>(nap);
        }
      }

      yield break;
    }


    public IEnumerable<ManagementClass> Enumerate()
    {
      //It should NEVER be expanded into a client API command because it will lead to the cycling of read/write lock, which is wrong
      using (ILock rlock = State.ReadWriteLock.AcquireReadLock(60000))
      {

        // The same rule applies here: the read lock stays held while the caller consumes each
        // yielded setting.
        foreach (IEMSetting sett in State.EMSettings)
        {
          yield return new ManagementData<ManagerConfigurationDataContract>(sett);
        }
      }

      yield break;
    }


    public ManagementClass SaveInstance(ManagementClass dataInstance)
    {
      throw new NotSupportedException();
    }


    /// <summary>
    /// Update NAP settings
    /// Client -&gt; Server - VemSettingDataProvider.SetPropertyValue
    /// </summary>
    /// <param name="name">Key name</param>
    /// <param name="value">New value</param>
    [ProviderMethodAttribute(Static = true, MethodName = "SetSettingValue")]
    public void SetPropertyValue(
      [ProviderMethodParameter("name")] string name,
      [ProviderMethodParameter("value")] object value)
    {
      Assert.ArgumentNotNullOrEmpty(name, "name");
      if (value == null)
      {
        throw new ArgumentNullException("value");
      }

      NTrace.post(3, TID, $"SetPropertyValue enter, Args: name[{name}], value[{value.ToString()}]");
      IEMSetting napData;

      // The existence check and the Set happen under one write lock, so the setting found is the
      // one updated.
      using (ILock _rwlock = State.ReadWriteLock.AcquireWriteLock(MIN_TIMEOUT_MS))
      {
        napData = State.EMSettings.Get(name);
        // An unknown name is reported as instance-not-found, so this method never creates a new
        // setting.
        if (napData == null)
          ThrowHelper.ThrowClApiInstanceNotFound(name, null);

        State.EMSettings.Set(name, value);
      }
      NTrace.post(3, TID, "SetPropertyValue leave.");
    }


    private readonly WorkingState m_state;
    private readonly ClientSessionImpl m_session;
  } //class VemSettingDataProvider
} //namespace
//---------------------------------- eof --------------------------------------
