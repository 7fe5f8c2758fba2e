/*
 * Maps entities to the management data they hold and moves that data between the client and the
 * session layer. ContractInfo scans the assembly once for contract types and sorts each contract's
 * properties by ordinal name, which gives every property a fixed index. ResultSet uses that order
 * to pack rows of ManagementClass data for serialization, and unpacks them into ManagementData<T>
 * only when the contract type matches. Entities save and refresh their data through a session
 * bound with BindToSession, and PooledSession hands its client session back to the pool on
 * Dispose. Provider methods marked by attribute are found by reflection, cached per provider type
 * and described by MethodSignature, while Resources and the remoting sink provider supply messages
 * and channel plumbing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Cyleno.EMS.ClientAPI;
using Cyleno.EMS.ClientAPI.Framework;
using System.Diagnostics;
using Cyleno.EMS.ClientAPI.Utils;
namespace Cyleno.EMS.ClientAPI
{
	/// <summary>
	/// Base for client-side entities: derived classes supply the session and the contract, and the
	/// save, refresh and data-access steps below are built from those two calls alone.
	/// </summary>
	public abstract class ManagementEntityBase
	{
		protected abstract ConnectionSession GetSession();

		protected abstract DataContract GetDataContract();

		/// <summary>
		/// Sends the current data instance to the client session's Save and then replaces the
		/// contract's held instance with the one Save returns, so later reads see the server's
		/// version rather than the object that was sent.
		/// </summary>
		protected virtual void SaveInstance()
		{
			ManagementClass inst = this.GetSession().ClientSession.Save(this.GetDataInstance());
			this.GetDataContract().SetManagementDataInstance(inst);
		}

		/// <summary>
		/// The base implementation refuses deletion outright, so an entity only supports delete if
		/// a derived class overrides this method.
		/// </summary>
		protected virtual void DeleteInstance()
		{
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Refreshes from the server by asking the client session for the instance that matches the
		/// current data and its Contract, then stores the returned instance in place of the old
		/// one; anything changed locally and not saved is replaced.
		/// </summary>
		protected virtual void UpdateInstance()
		{
			ManagementClass currentData = this.GetDataInstance();
			currentData = this.GetSession().ClientSession.GetInstance(currentData.Contract, currentData);
			this.GetDataContract().SetManagementDataInstance(currentData);
		}

		protected ManagementClass GetDataInstance()
		{
			return this.GetDataContract().GetManagementDataInstance();
		}

		/// <summary>
		/// Public read-only view of the same instance that SaveInstance and UpdateInstance exchange
		/// with the session; it is read from the contract on each access and never cached here.
		/// </summary>
		public ManagementClass DataInstance
		{
			get
			{
				return this.GetDataInstance();
			}
		}
	}
}
namespace Cyleno.EMS.ClientAPI.Framework
{
	/// <summary>
	/// Holds one contract object for its whole life and adds session binding on top of
	/// ManagementEntityBase; GetSession is still left to derived classes.
	/// </summary>
	public abstract class ContractHolder<T> : ManagementEntityBase where T : class, IContract
	{
		private T _contractData;

		public ContractHolder(T contractData)
		{
			this._contractData = contractData;
		}

		/// <summary>
		/// Must be called before ProviderConnector is used, because Session stays null until then;
		/// a null session is rejected here rather than failing later on first use.
		/// </summary>
		public void BindToSession(ConnectionSession session)
		{
			if (session == null)
			{
				throw new ArgumentNullException("session");
			}
			this.Session = session;
		}

		/// <summary>
		/// Builds a connector for this entity's contract type from the bound session on every
		/// access, so callers get a new connector each time instead of a shared one.
		/// </summary>
		public ProviderConnector<T> ProviderConnector
		{
			get
			{
				return this.Session.GetConnector<T>();
			}
		}

		protected ConnectionSession Session { get; set; }

		protected T ContractDataInst
		{
			get
			{
				return this._contractData;
			}
		}

		/// <summary>
		/// Uses an as-cast, so this returns null when the held contract object is not a
		/// DataContract, and the save and refresh paths then have no data contract to work on.
		/// </summary>
		protected override DataContract GetDataContract()
		{
			return this.ContractDataInst as DataContract;
		}
	}
}
namespace Cyleno.EMS.ClientAPI.Framework
{
	/// <summary>
	/// Registry of every contract type in this assembly, built once by the static constructor;
	/// instances are created only by Scan and are then looked up by type or by contract name.
	/// </summary>
	public sealed class ContractInfo
	{
		/// <summary>
		/// All three collections are filled together by Scan and hold the same ContractInfo
		/// objects: the list keeps scan order, and the two dictionaries index it by CLR type and by
		/// contract name.
		/// </summary>
		private static List<ContractInfo> Contracts;

		private static Dictionary<Type, ContractInfo> ContractsDictType;

		private static Dictionary<string, ContractInfo> ContractsDictStr;

		private string _contractName;

		private Type _contractType;

		private ContractPropertyInfo _keyProperty;

		private List<ContractPropertyInfo> _contractPropertiesSorted;

		private ReadOnlyCollection<ContractPropertyInfo> _contractPropertiesSortedReadOnly;

		private int _propertiesCount;

		/// <summary>
		/// Asks ConstactScaner for the contract types, then builds a ContractInfo for each one from
		/// its DataContractClassAttribute and from a PropertyAttribute on each of its public
		/// properties.
		/// </summary>
		private static void Scan()
		{
			Type[] rez = ConstactScaner.ScanAssembly(typeof(ContractInfo).Assembly);
			ContractInfo.Contracts = new List<ContractInfo>(rez.Length);
			ContractInfo.ContractsDictType = new Dictionary<Type, ContractInfo>();
			ContractInfo.ContractsDictStr = new Dictionary<string, ContractInfo>();
			for (int i = 0; i < rez.Length; i++)
			{
				Type contract = rez[i];
				DataContractClassAttribute contractClassInfo = ReflexIL.GetCustomAttribute<DataContractClassAttribute>(contract, false);
				PropertyInfo[] props = contract.GetProperties();
				List<ContractPropertyInfo> contractProperties = new List<ContractPropertyInfo>(props.Length);
				for (int pr = 0; pr < props.Length; pr++)
				{
					PropertyInfo propInfo = props[pr];
					PropertyAttribute contractPrpInfo = ReflexIL.GetCustomAttribute<PropertyAttribute>(propInfo, false);
					// The attribute's Name takes priority; a null or empty name falls back to the
					// CLR property name, so a property named Age with no attribute name is
					// recorded as "Age".
					string propName = contractPrpInfo.Name;
					if (string.IsNullOrEmpty(propName))
					{
						propName = propInfo.Name;
					}
					contractProperties.Add(new ContractPropertyInfo(propName, propInfo.PropertyType, contractPrpInfo, propInfo));
				}
				// The contract name follows the same rule: an empty ContractName on the class
				// attribute falls back to the type's short name, without its namespace.
				string cName = contractClassInfo.ContractName;
				if (string.IsNullOrEmpty(cName))
				{
					cName = contract.Name;
				}
				ContractInfo cInfo = new ContractInfo(cName, contract, contractProperties);
				ContractInfo.Contracts.Add(cInfo);
				// Dictionary.Add throws on a duplicate key, so two contracts that end up with the
				// same name make the scan fail. Because Scan runs in the static constructor, that
				// failure surfaces as a TypeInitializationException, and ContractInfo stays
				// unusable for the rest of the process.
				ContractInfo.ContractsDictType.Add(contract, cInfo);
				ContractInfo.ContractsDictStr.Add(cName, cInfo);
			}
		}

		/// <summary>
		/// Runs once, before the first use of any static member, so GetContracts and both
		/// GetContract overloads always see collections that are fully filled.
		/// </summary>
		static ContractInfo()
		{
			ContractInfo.Scan();
		}

		public static ReadOnlyCollection<ContractInfo> GetContracts()
		{
			return ContractInfo.Contracts.AsReadOnly();
		}

		/// <summary>
		/// Returns null instead of throwing for a type that was not found by the scan; callers such
		/// as ResultSet use the result without checking it.
		/// </summary>
		public static ContractInfo GetContract(Type contractType)
		{
			ContractInfo definitionRef;
			if (ContractInfo.ContractsDictType.TryGetValue(contractType, out definitionRef))
			{
				return definitionRef;
			}
			return null;
		}

		public static ContractInfo GetContract(string contractName)
		{
			ContractInfo definitionRef;
			if (ContractInfo.ContractsDictStr.TryGetValue(contractName, out definitionRef))
			{
				return definitionRef;
			}
			return null;
		}

		/// <summary>
		/// Maps a property name to its position in the sorted list. The field initializer runs
		/// before the constructor body, so the map exists by the time the loop fills it; lookups
		/// are case-sensitive.
		/// </summary>
		private Dictionary<string, int> _propertiesIndexMap = new Dictionary<string, int>();

		/// <summary>
		/// Sorts the given list in place with the ordinal comparer and keeps that same list, so its
		/// sorted order defines every property's Index and the column order used by ResultSet.
		/// </summary>
		private ContractInfo(string contractName, Type contractType, List<ContractPropertyInfo> contractProperties)
		{
			this._contractName = contractName;
			this._contractType = contractType;
			(this._contractPropertiesSorted = contractProperties).Sort(ContractPropertyInfo.Comparer);
			this._propertiesCount = this._contractPropertiesSorted.Count;
			this._contractPropertiesSortedReadOnly = this._contractPropertiesSorted.AsReadOnly();
			// Sets each property's Index to its sorted position. For example, Name, Id and Age
			// sort ordinally to Age (0), Id (1) and Name (2). A property name that appears twice
			// makes the map's Add throw.
			for (int i = 0; i < this._propertiesCount; i++)
			{
				ContractPropertyInfo pNode = this._contractPropertiesSorted[i];
				pNode.Index = i;
				this._propertiesIndexMap.Add(pNode.PropertyName, i);
				// The key is the first property in sorted order whose attribute is an IdAttribute;
				// if no property has one, KeyProperty stays null.
				if (this._keyProperty == null && pNode.PropertyInfoAttr is IdAttribute)
				{
					this._keyProperty = pNode;
				}
			}
		}

		/// <summary>
		/// Returns the sorted index of the named property, or -1 when the name is unknown or
		/// differs in case, for example "age" when the property is "Age".
		/// </summary>
		public int GepPropertyOffset(string propName)
		{
			int pIndex;
			if (this._propertiesIndexMap.TryGetValue(propName, out pIndex))
			{
				return pIndex;
			}
			return -1;
		}

		public ContractPropertyInfo KeyProperty
		{
			get
			{
				return this._keyProperty;
			}
		}

		public string ContractName
		{
			get
			{
				return this._contractName;
			}
		}

		public Type ContractType
		{
			get
			{
				return this._contractType;
			}
		}

		public int PropertiesCount
		{
			get
			{
				return this._propertiesCount;
			}
		}

		public ReadOnlyCollection<ContractPropertyInfo> Properties
		{
			get
			{
				return this._contractPropertiesSortedReadOnly;
			}
		}
	}
}
namespace Cyleno.EMS.ClientAPI.Framework
{
	/// <summary>
	/// Describes one contract property: its resolved name, CLR type, attribute, and its position in
	/// the owning contract's sorted order.
	/// </summary>
	public sealed class ContractPropertyInfo : IComparable<ContractPropertyInfo>
	{
		private string _propertyName;

		private Type _propertyType;

		private PropertyAttribute _propInfoAttr;

		private PropertyInfo _property;

		private bool _canRead;

		private bool _canWrite;

		private int _index;

		internal ContractPropertyInfo(string propertyName, Type propertyType, PropertyAttribute propInfoAttr, PropertyInfo property)
		{
			this._propertyName = propertyName;
			this._propertyType = propertyType;
			this._propInfoAttr = propInfoAttr;
			this._property = property;
			// Readability and writability are read from the PropertyInfo once, at construction,
			// and then served from these fields.
			this._canRead = this._property.CanRead;
			this._canWrite = this._property.CanWrite;
		}

		/// <summary>
		/// Stays 0 until the owning ContractInfo constructor assigns the sorted position; only code
		/// in this assembly can set it.
		/// </summary>
		public int Index
		{
			get
			{
				return this._index;
			}

			internal set
			{
				this._index = value;
			}
		}

		public string PropertyName
		{
			get
			{
				return this._propertyName;
			}
		}

		public Type PropertyType
		{
			get
			{
				return this._propertyType;
			}
		}

		public bool CanRead
		{
			get
			{
				return this._canRead;
			}
		}

		public bool CanWrite
		{
			get
			{
				return this._canWrite;
			}
		}

		internal PropertyAttribute PropertyInfoAttr
		{
			get
			{
				return this._propInfoAttr;
			}
		}

		public override string ToString()
		{
			return this.PropertyName;
		}

		/// <summary>
		/// Compares names ordinally, so uppercase letters sort before lowercase ones: "Zeta" comes
		/// before "alpha". This is the order that fixes property indexes.
		/// </summary>
		public int CompareTo(ContractPropertyInfo other)
		{
			return string.Compare(this._propertyName, other._propertyName, StringComparison.Ordinal);
		}

		/// <summary>
		/// A shared comparer that forwards to CompareTo; the struct is boxed once into this
		/// interface field and reused for every sort.
		/// </summary>
		internal static readonly IComparer<ContractPropertyInfo> Comparer = default(ContractPropertyInfo.ComparerImpl);

		private struct ComparerImpl : IComparer<ContractPropertyInfo>
		{
			public int Compare(ContractPropertyInfo x, ContractPropertyInfo y)
			{
				return x.CompareTo(y);
			}
		}
	}
}
namespace Cyleno.EMS.ClientAPI
{
	/// <summary>
	/// A session borrowed from a ConnectionPool. Every member except Dispose and State checks that
	/// the session has not been destroyed, then delegates to the wrapped client session.
	/// </summary>
	public sealed class PooledSession : ConnectionSession, IConnectionSession, IDisposable
	{
		private RalvovelClientSession _clientSession;

		private ConnectionPool _pool;

		/// <summary>
		/// A cached copy of the wrapped session's state. It is refreshed only after Connect and
		/// Disconnect, and set to Destroyed by Dispose.
		/// </summary>
		private SessionState _state = SessionState.Disconnected;

		public PooledSession(ConnectionPool pool)
		{
			this._pool = pool;
		}

		internal PooledSession(ConnectionPool pool, RalvovelClientSession session)
		{
			this._clientSession = session;
			this._pool = pool;
		}

		/// <summary>
		/// Copies the wrapped session's state after connecting, so State reflects what the client
		/// session reports rather than assuming Connected.
		/// </summary>
		public void Connect()
		{
			this.CheckNotDisposed();
			this._clientSession.Connect();
			this._state = this._clientSession.State;
		}

		public void Disconnect()
		{
			this.CheckNotDisposed();
			this._clientSession.Disconnect();
			this._state = this._clientSession.State;
		}

		public SessionState State
		{
			get
			{
				return this._state;
			}
		}

		/// <summary>
		/// Each call returns a new connector bound to this pooled session. The connector then works
		/// through this wrapper, so it also stops working once the session is disposed.
		/// </summary>
		public override ProviderConnector<T> GetConnector<T>()
		{
			this.CheckNotDisposed();
			return new ProviderConnector<T>(this);
		}

		internal override IClientSession ClientSession
		{
			get
			{
				this.CheckNotDisposed();
				return this._clientSession.ClientSession;
			}
		}

		internal override IProxyFactory ProxyFactory
		{
			get
			{
				this.CheckNotDisposed();
				return this._clientSession.ProxyFactory;
			}
		}

		internal override System.Security.Principal.WindowsIdentity ImpersonateAs
		{
			get
			{
				this.CheckNotDisposed();
				return this._clientSession.ImpersonateAs;
			}
		}

		/// <summary>
		/// Returns the client session to the pool only once; a second Dispose does nothing because
		/// the state is already Destroyed.
		/// </summary>
		public void Dispose()
		{
			if (this._state != SessionState.Destroyed)
			{
				try
				{
					this._pool.BackToPoll(this._clientSession);
				}
				finally
				{
					// Runs even when BackToPoll throws, so the wrapper is always marked destroyed
					// and drops its reference; after that, further calls raise
					// ObjectDisposedException.
					this._clientSession = null;
					this._state = SessionState.Destroyed;
				}
			}
		}

		/// <summary>
		/// Guards every delegated member; the exception names this wrapper's full type name.
		/// </summary>
		private void CheckNotDisposed()
		{
			if (this._state == SessionState.Destroyed)
			{
				throw new ObjectDisposedException(this.GetType().FullName);
			}
		}
	}
}
namespace Cyleno.EMS.ClientAPI
{
	/// <summary>
	/// A serializable batch of rows of one contract, stored as raw object arrays together with the
	/// property names in the contract's sorted order.
	/// </summary>
	[Serializable]
	public sealed class ResultSet : ISerializable, IDeserializationCallback
	{
		/// <summary>
		/// Holds the serialization data between the deserializing constructor and
		/// OnDeserialization; it stays null for sets built by PackManagedData, which makes the
		/// callback a no-op for them.
		/// </summary>
		private SerializationInfo m_siInfo;

		/// <summary>
		/// Builds one row per item from its Data array and records the column names in sorted
		/// property order; an empty list gives a set of Size 0.
		/// </summary>
		public static ResultSet PackManagedData(Type contract, IList<ManagementClass> dataList)
		{
			ContractInfo cInfo = ContractInfo.GetContract(contract);
			ReadOnlyCollection<ContractPropertyInfo> properties = cInfo.Properties;
			int propertiesCount = properties.Count;
			int dataCount = dataList.Count;
			// The column map is the sorted property list, so entry i names the value at position i
			// of every row, for example {"Age","Id","Name"}.
			string[] resultPropMap = new string[propertiesCount];
			for (int i = 0; i < propertiesCount; i++)
			{
				resultPropMap[i] = properties[i].PropertyName;
			}
			object[][] resData = new object[dataCount][];
			for (int i = 0; i < dataCount; i++)
			{
				// Rows are taken as each item's Data and are not checked against the property
				// count.
				resData[i] = dataList[i].Data;
			}
			return new ResultSet(new ResultSet.DataChunk(cInfo, resData, resultPropMap, dataCount));
		}

		/// <summary>
		/// Only a set packed for exactly the same contract type as T yields rows; any other
		/// contract gives an empty list, never an exception.
		/// </summary>
		public static IList<ManagementData<T>> UnPackManagedData<T>(ResultSet resultSet) where T : class,IContract
		{
			ResultSet.DataChunk dataPack = resultSet._dataPack;
			ContractInfo cInfo = ContractInfo.GetContract(typeof(T));
			List<ManagementData<T>> data = new List<ManagementData<T>>();
			// We must do only mapping with correct integration contract. 
			if (dataPack.ContractInfo.ContractType == cInfo.ContractType)
			{
				ReadOnlyCollection<ContractPropertyInfo> props = cInfo.Properties;
				string[] propMap = dataPack.PropMap;
				int resCount = dataPack.PackedObjects;
				for (int i = 0; i < resCount; i++)
				{
					// Each row array is handed straight to a ManagementData<T>, relying on the row
					// following T's sorted property order.
					data.Add(new ManagementData<T>(dataPack.Data[i]));
				}
			}
			return data;
		}

		private ResultSet.DataChunk _dataPack = default(ResultSet.DataChunk);

		private ResultSet(ResultSet.DataChunk dataPack)
		{
			this._dataPack = dataPack;
		}

		public int Size
		{
			get
			{
				return this._dataPack.PackedObjects;
			}
		}

		/// <summary>
		/// Only keeps the SerializationInfo; the pack is rebuilt in OnDeserialization, after the
		/// whole object graph, including the nested arrays, has been deserialized.
		/// </summary>
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		private ResultSet(SerializationInfo info, StreamingContext context)
		{
			this.m_siInfo = info;
		}

		/// <summary>
		/// Writes the contract by name rather than by type, so the receiving side resolves it
		/// through its own ContractInfo registry. These four keys must match the ones read in
		/// OnDeserialization.
		/// </summary>
		[System.Security.SecurityCritical]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("packType", this._dataPack.ContractInfo.ContractName, typeof(string));
			info.AddValue("packData", this._dataPack.Data, typeof(object[][]));
			info.AddValue("packLen", this._dataPack.PackedObjects, typeof(int));
			info.AddValue("packMap", this._dataPack.PropMap, typeof(string[]));
		}

		/// <summary>
		/// Rebuilds the pack from the stored values. If the receiver has no contract with the
		/// stored name, GetContract returns null and the pack carries a null ContractInfo.
		/// </summary>
		void IDeserializationCallback.OnDeserialization(object sender)
		{
			if (this.m_siInfo == null)
			{
				return;
			}
			string contractName = this.m_siInfo.GetString("packType");
			ContractInfo cInfo = ContractInfo.GetContract(contractName);
			object[][] data = this.m_siInfo.GetValue("packData", typeof(object[][])) as object[][];
			int packLen = this.m_siInfo.GetInt32("packLen");
			string[] propMap = this.m_siInfo.GetValue("packMap", typeof(string[])) as string[];
			this._dataPack = new ResultSet.DataChunk(cInfo, data, propMap, packLen);
		}

		/// <summary>
		/// An immutable snapshot of a packed set. Its default value, with all fields null and a
		/// count of 0, is what ResultSet holds before a pack is assigned.
		/// </summary>
		private struct DataChunk
		{
			public readonly ContractInfo ContractInfo;

			public readonly object[][] Data;

			public readonly string[] PropMap;

			public readonly int PackedObjects;

			public DataChunk(ContractInfo contractInfo, object[][] data, string[] propMap, int packedObjects)
			{
				this.ContractInfo = contractInfo;
				this.Data = data;
				this.PropMap = propMap;
				this.PackedObjects = packedObjects;
			}
		}
	}
}
namespace Cyleno.EMS.ClientAPI
{
	/// <summary>
	/// An immutable progress report; both values are stored as given, and nothing clamps the
	/// percentage to 0 to 100.
	/// </summary>
	[Serializable]
	public struct JobProgressInfo
	{
		private readonly int Percentage;

		private readonly string DescriptionStr;

		public JobProgressInfo(int completePercentage, string description)
		{
			this.Percentage = completePercentage;
			this.DescriptionStr = description;
		}

		public int CompletePercentage
		{
			get
			{
				return this.Percentage;
			}
		}

		public string Description
		{
			get
			{
				return this.DescriptionStr;
			}
		}
	}
}
namespace Cyleno.EMS.ClientAPI.MethodCalling
{
	/// <summary>
	/// A reflection-built description of a provider method's name, parameters and return value,
	/// built once per method and rendered as text on demand.
	/// </summary>
	[Serializable]
	public sealed class MethodSignature
	{
		/// <summary>
		/// Built lazily by the first ToString call and reused afterwards; the signature is fixed
		/// once constructed, so the cached text never goes stale.
		/// </summary>
		private StringBuilder _sigStr;

		/// <summary>
		/// Rejects an empty name and a null MethodInfo, then records each CLR parameter with its
		/// position, type and direction flags, keeping the CLR order.
		/// </summary>
		internal MethodSignature(string methodName, System.Reflection.MethodInfo methodInfo)
		{
			ThrowHelper.CheckArgumenNotEmptyOrNull(methodName, "methodName");
			if (methodInfo == null)
			{
				throw new ArgumentNullException("methodInfo");
			}
			this.MethodName = methodName;
			System.Reflection.ParameterInfo[] parameters = methodInfo.GetParameters();
			List<ParameterInfo> pList = new List<ParameterInfo>(parameters.Length);
			for (int i = 0; i < parameters.Length; i++)
			{
				ArgumentQualifiers qualifiers = ArgumentQualifiers.None;
				string pName = parameters[i].Name;
				ProviderMethodParameterAttribute pAttr = ReflexIL.GetCustomAttribute<ProviderMethodParameterAttribute>(parameters[i], false);
				if (pAttr != null)
				{
					// A parameter attribute renames the parameter only when its ParameterName is
					// not null; otherwise the CLR name is kept.
					pName = (pAttr.ParameterName ?? parameters[i].Name);
				}
				// Each CLR flag adds its own qualifier, so an out parameter can carry Out alone or
				// Out together with Optional.
				qualifiers |= (parameters[i].IsRetval ? ArgumentQualifiers.Retval : ArgumentQualifiers.None);
				qualifiers |= (parameters[i].IsIn ? ArgumentQualifiers.In : ArgumentQualifiers.None);
				qualifiers |= (parameters[i].IsOut ? ArgumentQualifiers.Out : ArgumentQualifiers.None);
				qualifiers |= (parameters[i].IsOptional ? ArgumentQualifiers.Optional : ArgumentQualifiers.None);
				pList.Add(new ParameterInfo(pName)
				{
				    Position = parameters[i].Position,
				    Type = parameters[i].ParameterType,
				    Qualifiers = qualifiers
				});
			}
			// Read-only, so callers cannot change the parameter list after construction.
			this.Parameters = pList.AsReadOnly();
			this.ReturnValue = this.PrepareMethodRetVal(methodInfo);
		}

		public string MethodName { get; private set; }

		public ReturnValue ReturnValue { get; private set; }

		public ReadOnlyCollection<ParameterInfo> Parameters { get; private set; }

		/// <summary>
		/// Produces text such as "System.String Find([Out] System.Int32 count,System.String name)".
		/// Parameters are separated by a comma with no space, and qualifiers appear in brackets
		/// only when set.
		/// </summary>
		public override string ToString()
		{
			if (this._sigStr == null)
			{
				this._sigStr = new StringBuilder();
				if (this.ReturnValue != null)
				{
					this._sigStr.Append(this.ReturnValue.ToString()).Append(' ');
				}
				this._sigStr.Append(this.MethodName);
				this._sigStr.Append('(');
				for (int i = 0; i < this.Parameters.Count; i++)
				{
					this._sigStr.Append(this.Parameters[i].ToString());
					if (i < this.Parameters.Count - 1)
					{
						this._sigStr.Append(',');
					}
				}
				this._sigStr.Append(')');
			}
			return this._sigStr.ToString();
		}

		/// <summary>
		/// Unwraps at most one array level and one generic level. For example, G&lt;Foo&gt;[],
		/// where G&lt;Foo&gt; derives from ManagementClass, yields Foo flagged Array and Managed; a
		/// plain int yields Int32 with no flags.
		/// </summary>
		private ReturnValue PrepareMethodRetVal(System.Reflection.MethodInfo mInfo)
		{
			Type returnType = mInfo.ReturnType;
			TypeQualifier qualifier = TypeQualifier.None;
			// Array management data is simple ManagementData<>
			if (returnType.IsArray)
			{
				if ((returnType = returnType.GetElementType()) != null)
				{
					qualifier |= TypeQualifier.Array;
				}
			}
			// Value type is managed? 
			if (returnType.IsSubclassOf(typeof(ManagementClass)) && returnType.IsGenericType)
			{
				qualifier |= TypeQualifier.Managed;
				// IsSubclassOf is false for ManagementClass itself, so only generic types derived
				// from it are unwrapped to their first type argument.
				returnType = returnType.GetGenericArguments()[0];
			}
			return new ReturnValue(returnType, qualifier);
		}
	}
}
namespace Cyleno.EMS.ClientAPI.MethodCalling
{
	/// <summary>
	/// One parameter of a provider method signature. Only the name is public to set; the type,
	/// position and qualifiers are filled in by this assembly.
	/// </summary>
	[Serializable]
	public sealed class ParameterInfo
	{
		public readonly string Name;

		public ParameterInfo(string name)
		{
			this.Name = name;
		}

		public Type Type { get; internal set; }

		public int Position { get; internal set; }

		public ArgumentQualifiers Qualifiers { get; internal set; }

		/// <summary>
		/// Renders text such as "[Out] System.Int32 count", or just "System.Int32 count" when no
		/// qualifier is set.
		/// </summary>
		public override string ToString()
		{
			if (this.Qualifiers != ArgumentQualifiers.None)
			{
				return string.Format("[{0}] {1} {2}", string.Join(", ", this.Qualifiers.ToString().Split(new char[]
				{
                    '|'
				})), this.Type.FullName, this.Name);
			}
			return string.Format("{0} {1}", this.Type.FullName, this.Name);
		}
	}
}
namespace Cyleno.EMS.ClientAPI.MethodCalling
{
	/// <summary>
	/// One provider method found by attribute, with its signature, its reflection handle and the
	/// provider type it came from.
	/// </summary>
	[Serializable]
	public sealed class ProviderMethod
	{
		/// <summary>
		/// A shared empty list, used as the result for provider types that have no methods at all.
		/// </summary>
		private static readonly List<ProviderMethod> EmptyList = new List<ProviderMethod>();

		/// <summary>
		/// A per-type cache: the static constructor runs once for each closed
		/// CashedStorage&lt;T&gt;, so each provider type is reflected over only once.
		/// </summary>
		public static class CashedStorage<T> where T : IDataProvider
		{
			static CashedStorage()
			{
				Type providerType = typeof(T);
				ProviderMethod.CashedStorage<T>.Methods = ProviderMethod.EmptyList;
				// Only instance methods, public and non-public, are scanned; a method's Static
				// flag comes from its attribute, not from the CLR.
				System.Reflection.MethodInfo[] mis = providerType.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
				if (mis.Length > 0)
				{
					List<ProviderMethod> methods = new List<ProviderMethod>(mis.Length);
					for (int i = 0; i < mis.Length; i++)
					{
					    System.Reflection.MethodInfo mi = mis[i];
						ProviderMethodAttribute attr = ReflexIL.GetCustomAttribute<ProviderMethodAttribute>(mi, false);
						if (attr != null)
						{
						    // The attribute's MethodName, when set, replaces the CLR name both in
						    // the signature and in the text it renders.
						    string pName = attr.MethodName ?? mi.Name;
						    methods.Add(new ProviderMethod(providerType, new MethodSignature(pName, mi), attr.Static){MethodInfo = mi});
						}
					}
					ProviderMethod.CashedStorage<T>.Methods = methods;
				}
			}

			/// <summary>
			/// Wraps the cached list in a new read-only view on each call; the list itself is never
			/// rebuilt.
			/// </summary>
			public static ReadOnlyCollection<ProviderMethod> ProviderMethods
			{
				get
				{
					return ProviderMethod.CashedStorage<T>.Methods.AsReadOnly();
				}
			}

			internal static readonly List<ProviderMethod> Methods;
		}

		/// <summary>
		/// These two fields are not serialized, so after a round trip MethodInfo and Provider are
		/// null and only Signature and Static survive.
		/// </summary>
		[NonSerialized]
		private System.Reflection.MethodInfo _reflMethodInfo;

		[NonSerialized]
		private Type _providerType;

		internal ProviderMethod(Type providerType, MethodSignature signature, bool isStatic)
		{
			if (providerType == null)
			{
				throw new ArgumentNullException("providerType");
			}
			if (signature == null)
			{
				throw new ArgumentNullException("signature");
			}
			this._providerType = providerType;
			this.Signature = signature;
			this.Static = isStatic;
		}

		public MethodSignature Signature { get; private set; }

		public System.Reflection.MethodInfo MethodInfo
		{
			get
			{
				return this._reflMethodInfo;
			}
			private set
			{
				this._reflMethodInfo = value;
			}
		}

		public bool Static { get; private set; }

		public Type Provider
		{
			get
			{
				return this._providerType;
			}
		}
	}
}
namespace Cyleno.EMS.ClientAPI.MethodCalling
{
	/// <summary>
	/// The return side of a method signature: the unwrapped type together with flags recording the
	/// array and generic layers that were removed.
	/// </summary>
	[Serializable]
	public sealed class ReturnValue
	{
		public ReturnValue(Type retType, TypeQualifier qualifiers)
		{
			this.ReturnType = retType;
			this.Qualifiers = qualifiers;
		}

		public Type ReturnType { get; private set; }

		public TypeQualifier Qualifiers { get; private set; }

		/// <summary>
		/// Renders text such as "[Array] System.String", or just the full type name when no flags
		/// are set.
		/// </summary>
		public override string ToString()
		{
			if (this.Qualifiers != TypeQualifier.None)
			{
				return string.Format("[{0}] {1}", string.Join(", ", this.Qualifiers.ToString().Split(new char[]
				{
					'|'
				})), this.ReturnType.FullName);
			}
			return this.ReturnType.FullName;
		}

	    internal const TypeQualifier EmptyTypeQualifier = TypeQualifier.None;
	}
}
namespace Cyleno.EMS.ClientAPI {

	/// <summary>
	///   Класс ресурса со строгой типизацией для поиска локализованных строк и т.д.
	/// </summary>
	// Этот класс создан автоматически классом StronglyTypedResourceBuilder
	// с помощью такого средства, как ResGen или Visual Studio.
	// Для добавления или удаления члена измените файл .ResX, а затем перезапустите ResGen
	// с параметром /str или перестройте свой проект VS.
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class Resources {
		
		/// <summary>
		/// Created on first access and reused for every lookup afterwards.
		/// </summary>
		private static global::System.Resources.ResourceManager resourceMan;
		
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Resources() {
		}
		
		/// <summary>
		///   Returns the cached ResourceManager instance used by this class.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			// Reads the resources embedded in this assembly under the given base name.
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Cyleno.EMS.ClientAPI.Properties.Resources", typeof(Resources).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}
		
		/// <summary>
		///   Перезаписывает свойство CurrentUICulture текущего потока для всех
		///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			// When left null, GetString uses the current thread's UI culture.
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Argument must be greater than zero..
		/// </summary>
		internal static string ArgMustBeGreaterThanZero {
			get {
				return ResourceManager.GetString("ArgMustBeGreaterThanZero", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Argument cannot be null, empty string or started with whitespace..
		/// </summary>
		internal static string ArgNotNullOrEmpty {
			get {
				return ResourceManager.GetString("ArgNotNullOrEmpty", resourceCulture);
			}
		}
		
		/// <summary>
		///   Возвращает локализованную строку, похожую на Argument is out of range..
		/// </summary>
		internal static string ArgOutOfRangeEx {
			get {
				return ResourceManager.GetString("ArgOutOfRangeEx", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Expected string or numeric id, but actual {0}..
		/// </summary>
		internal static string AstParserExpectedIDStringOrNumeric {
			get {
				return ResourceManager.GetString("AstParserExpectedIDStringOrNumeric", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Expected {0}, but actual {1}..
		/// </summary>
		internal static string AstParserUnexpectedToken {
			// This string has two format slots, expected then actual, to fill with string.Format.
			get {
				return ResourceManager.GetString("AstParserUnexpectedToken", resourceCulture);
			}
		}
		
		/// <summary>
		///   Ищет локализованную строку, похожую на Instance of collector service is not found.
		/// </summary>
		internal static string ClApiCollectorInstanceNotFound {
			get {
				return ResourceManager.GetString("ClApiCollectorInstanceNotFound", resourceCulture);
			}
		}
		
		/// <summary>
		///   Ищет локализованную строку, похожую на initialization failed.
		/// </summary>
		internal static string ClApiInitFailed {
			get {
				return ResourceManager.GetString("ClApiInitFailed", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Communication failed. Requested service is not found..
		/// </summary>
		internal static string CommunicationFailedDueRequestedServiceNotFound {
			get {
				return ResourceManager.GetString("CommunicationFailedDueRequestedServiceNotFound", resourceCulture);
			}
		}
		
		/// <summary>
		///   Ищет локализованную строку, похожую на Не выбраны коллекторы..
		/// </summary>
		internal static string ExportLogNoCollectorsSelected {
			get {
				return ResourceManager.GetString("ExportLogNoCollectorsSelected", resourceCulture);
			}
		}
		
		/// <summary>
		///   Ищет локализованную строку, похожую на File was no evaluable or location is not accessible any more..
		/// </summary>
		internal static string FSSFileNoLongerAvaliable {
			get {
				return ResourceManager.GetString("FSSFileNoLongerAvaliable", resourceCulture);
			}
		}
		
		/// <summary>
		///   Ищет локализованную строку, похожую на No file avaliable on server..
		/// </summary>
		internal static string FSSNoFileAvaliable {
			get {
				return ResourceManager.GetString("FSSNoFileAvaliable", resourceCulture);
			}
		}
		
		/// <summary>
		///   Ищет локализованную строку, похожую на Загрузка обновлений была осуществлена ранее, пересканируйте доступные обновления..
		/// </summary>
		internal static string FSSPoolWasExpired {
			get {
				return ResourceManager.GetString("FSSPoolWasExpired", resourceCulture);
			}
		}
		
		/// <summary>
		///   Looks up a localized string similar to Mapping type &apos;{0}&apos; is not implement to &apos;Cyleno.EMS.ClientAPI.IManagementData&apos; or not defined &apos;Cyleno.EMS.ClientAPI.DataContractClassAttribute&apos;..
		/// </summary>
		internal static string ManagedObjectMapTypeNotImplementContract {
			get {
				return ResourceManager.GetString("ManagedObjectMapTypeNotImplementContract", resourceCulture);
			}
		}
		
		/// <summary>
		///   Возвращает локализованную строку, похожую на Operation timeout was elapsed..
		/// </summary>
		internal static string OperationTimeoutEx {
			get {
				return ResourceManager.GetString("OperationTimeoutEx", resourceCulture);
			}
		}
		
		/// <summary>
		///   Ищет локализованную строку, похожую на Unknown registry hive &apos;{0}&apos;..
		/// </summary>
		internal static string RegKeyHiveUnknown {
			get {
				return ResourceManager.GetString("RegKeyHiveUnknown", resourceCulture);
			}
		}
		
		/// <summary>
		///   Возвращает локализованную строку, похожую на Stream was unreadable..
		/// </summary>
		internal static string StreamNotReadableEx {
			get {
				return ResourceManager.GetString("StreamNotReadableEx", resourceCulture);
			}
		}
		
		/// <summary>
		///   Возвращает локализованную строку, похожую на Stream was unwritable..
		/// </summary>
		internal static string StreamNotWritebleEx {
			get {
				return ResourceManager.GetString("StreamNotWritebleEx", resourceCulture);
			}
		}
		
		/// <summary>
		///   Возвращает локализованную строку, похожую на Type is not interface..
		/// </summary>
		internal static string TypeIsNotInterface {
			get {
				return ResourceManager.GetString("TypeIsNotInterface", resourceCulture);
			}
		}
	}
}
namespace Cyleno.EMS.ClientAPI
{
	/// <summary>
	/// A .NET Remoting client sink provider that builds the rest of the sink chain first and puts a
	/// ClApiBinaryClientFormatterSink at its front.
	/// </summary>
	internal sealed class ClApiBinaryClientFormatterSinkProvider : System.Runtime.Remoting.Channels.IClientFormatterSinkProvider, System.Runtime.Remoting.Channels.IClientChannelSinkProvider
	{
		private System.Runtime.Remoting.Channels.IClientChannelSinkProvider _next;

		public ClApiBinaryClientFormatterSinkProvider()
		{
		}

		/// <summary>
		/// The next provider in the chain, set by the remoting configuration; it may stay null.
		/// </summary>
		public System.Runtime.Remoting.Channels.IClientChannelSinkProvider Next
		{
			[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
			get
			{
				return this._next;
			}
			[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
			set
			{
				this._next = value;
			}
		}

		/// <summary>
		/// Builds the downstream sink first so the formatter sink can wrap it.
		/// </summary>
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
		public System.Runtime.Remoting.Channels.IClientChannelSink CreateSink(System.Runtime.Remoting.Channels.IChannelSender channel, string url, object remoteChannelData)
		{
			System.Runtime.Remoting.Channels.IClientChannelSink nextSink = null;
			if (this._next != null)
			{
				nextSink = this._next.CreateSink(channel, url, remoteChannelData);
				// A null from the next provider is passed on as null, so no formatter sink is
				// created over a missing transport.
				if (nextSink == null)
				{
					return null;
				}
			}
			// When there is no next provider, the formatter sink is created with a null next sink.
			return new ClApiBinaryClientFormatterSink(nextSink);
		}
	}
}
