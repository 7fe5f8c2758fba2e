/*
 * Generates proxy classes at run time with Reflection.Emit, one for each contract that
 * ContractInfo.GetContracts reports, and caches their constructors by contract type. Each proxy's
 * constructor hands a ManagementClass and a method context to DataContract.InitProxy. Property
 * accessors become calls to ReadProperty or WriteProperty, and other contract methods become calls
 * to InvokeContractMethod with boxed arguments. The factories share the one dictionary built on
 * first use and differ only in the default method context they pass to each proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Cyleno.EMS.ClientAPI.Framework;
using Cyleno.EMS.ClientAPI.Utils;

namespace Cyleno.EMS.ClientAPI
{
    /// <summary>
    /// Emits, once per AppDomain, one proxy class per contract: it derives from DataContract (or
    /// from the contract itself where the contract is an abstract class), reads and writes the
    /// contract properties in its ManagementClass and sends contract methods to the server.
    /// </summary>
    public static class ContractProxyBuilder
    {
        /// <summary>
        /// Lazy runs Build once, on the first call to either factory method, and every later caller
        /// gets the same dictionary; Lazy's default mode keeps concurrent first calls from building
        /// twice.
        /// </summary>
        private static readonly Lazy<Dictionary<Type, ConstructorInfo>> Proxies = new Lazy<Dictionary<Type, ConstructorInfo>>(Build);

        public static IProxyFactory MakeAssembly()
        {
            // A null method context means proxies from this factory can read and write properties
            // but throw NotSupportedException on contract methods, unless CreateProxy is given a
            // context.
            return new ContractProxyFactory(Proxies.Value, null);
        }

        /// <summary>
        /// A factory whose proxies carry contract method calls to the given client session.
        /// </summary>
        internal static IProxyFactory MakeFactory(IClientSession session)
        {
            // The session becomes each proxy's method context, so InvokeContractMethod can cast it
            // to IClientSession.
            return new ContractProxyFactory(Proxies.Value, session);
        }

        private static Dictionary<Type, ConstructorInfo> Build()
        {
            // A run-only dynamic assembly named after this one plus ".Proxies"; it lives as long
            // as the AppDomain.
            AssemblyName name = new AssemblyName(typeof(ContractProxyBuilder).Assembly.GetName().Name + ".Proxies");
            ModuleBuilder module = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run).DefineDynamicModule(name.Name);
            Dictionary<Type, ConstructorInfo> proxies = new Dictionary<Type, ConstructorInfo>();
            foreach (ContractInfo contract in ContractInfo.GetContracts())
            {
                // Index 0 is safe because BuildProxy defines exactly one constructor.
                // Dictionary.Add throws if GetContracts reports the same contract type twice.
                proxies.Add(contract.ContractType, BuildProxy(module, contract.ContractType).GetConstructors()[0]);
            }
            return proxies;
        }

        private static Type BuildProxy(ModuleBuilder module, Type contract)
        {
            // Non-public members are included so protected DataContract helpers and non-public
            // abstract members of a contract class are found.
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            bool isInterface = contract.IsInterface;
            // For an interface the proxy derives from DataContract and implements the interface;
            // for an abstract class it derives from the contract, which is expected to supply the
            // DataContract members itself.
            Type baseType = isInterface ? typeof(DataContract) : contract;
            // For example, a contract named A.B.IJob becomes the sealed public type A.B.IJobProxy.
            TypeBuilder type = module.DefineType(contract.FullName + "Proxy", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.Class,
                baseType, isInterface ? new[] { contract } : Type.EmptyTypes);

            // The constructor signature (ManagementClass, object) is what
            // ContractProxyFactory.CreateProxy invokes with its two arguments.
            ConstructorBuilder ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(ManagementClass), typeof(object) });
            ILGenerator il = ctor.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // Runs the base type's parameterless constructor, public or not, before InitProxy
            // stores the data and method context.
            il.Emit(OpCodes.Call, baseType.GetConstructor(all, null, Type.EmptyTypes, null));
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Call, typeof(DataContract).GetMethod("InitProxy", all));
            il.Emit(OpCodes.Ret);

            PropertyInfo[] properties = contract.GetProperties(all);
            Dictionary<PropertyInfo, PropertyBuilder> definedProperties = new Dictionary<PropertyInfo, PropertyBuilder>();
            // On an abstract class only abstract methods are generated, so any concrete member of
            // the contract keeps its own body.
            IEnumerable<MethodInfo> methods = isInterface ? contract.GetMethods() : contract.GetMethods(all).Where(m => m.IsAbstract);
            foreach (MethodInfo method in methods)
            {
                Type[] parameterTypes = method.GetParameters().Select(p => p.ParameterType).ToArray();
                // Interface methods are sealed new-slot implementations mapped by
                // DefineMethodOverride below. Abstract-class methods keep their original access
                // and omit NewSlot, so they override the base slot by name and signature.
                MethodAttributes attributes = isInterface
                    ? MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig | MethodAttributes.NewSlot
                    : (method.Attributes & MethodAttributes.MemberAccessMask) | MethodAttributes.Virtual | MethodAttributes.HideBySig;
                // Getters and setters are found by comparing accessor MethodInfos, including
                // non-public accessors.
                PropertyInfo property = properties.FirstOrDefault(p => p.GetGetMethod(true) == method || p.GetSetMethod(true) == method);
                // SpecialName marks the method as a property accessor, as the C# compiler does for
                // get_ and set_ methods.
                MethodBuilder body = type.DefineMethod(method.Name, attributes | (property != null ? MethodAttributes.SpecialName : 0), method.ReturnType, parameterTypes);
                il = body.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                if (property != null)
                {
                    PropertyAttribute attribute = ReflexIL.GetCustomAttribute<PropertyAttribute>(property, false);
                    // The string pushed here is the key used in the ManagementClass: the
                    // PropertyAttribute name when set, including that of an IdAttribute, otherwise
                    // the contract property's own name.
                    il.Emit(OpCodes.Ldstr, attribute == null || string.IsNullOrEmpty(attribute.Name) ? property.Name : attribute.Name);
                    PropertyBuilder defined;
                    // A getter and a setter arrive as separate methods; this lookup attaches both
                    // to one PropertyBuilder instead of defining the property twice.
                    if (!definedProperties.TryGetValue(property, out defined))
                    {
                        definedProperties.Add(property, defined = type.DefineProperty(property.Name, PropertyAttributes.None, property.PropertyType, null));
                    }
                    if (method.ReturnType != typeof(void))
                    {
                        // A non-void accessor is taken to be the getter; ReadProperty<T> is
                        // instantiated with the property type, so the value comes back already
                        // typed.
                        il.Emit(OpCodes.Call, typeof(DataContract).GetMethod("ReadProperty", all).MakeGenericMethod(method.ReturnType));
                        defined.SetGetMethod(body);
                    }
                    else
                    {
                        // A setter's value is argument 1, because argument 0 is the proxy itself;
                        // value types are boxed so WriteProperty's object parameter can take them.
                        il.Emit(OpCodes.Ldarg_1);
                        EmitBox(il, parameterTypes[0]);
                        il.Emit(OpCodes.Call, typeof(DataContract).GetMethod("WriteProperty", all));
                        defined.SetSetMethod(body);
                    }
                }
                else
                {
                    il.Emit(OpCodes.Ldstr, method.Name);
                    // Builds an object[] sized to the parameter count and fills slot i with
                    // argument i+1. For example, Run(int n, string s) yields new object[] {
                    // (object)n, s }.
                    il.Emit(OpCodes.Ldc_I4, parameterTypes.Length);
                    il.Emit(OpCodes.Newarr, typeof(object));
                    for (int i = 0; i < parameterTypes.Length; i++)
                    {
                        il.Emit(OpCodes.Dup);
                        il.Emit(OpCodes.Ldc_I4, i);
                        il.Emit(OpCodes.Ldarg, i + 1);
                        EmitBox(il, parameterTypes[i]);
                        il.Emit(OpCodes.Stelem_Ref);
                    }
                    // InvokeContractMethod maps the array back onto the contract method's
                    // parameter names and calls the session.
                    il.Emit(OpCodes.Call, typeof(DataContract).GetMethod("InvokeContractMethod", all));
                    if (method.ReturnType == typeof(void))
                    {
                        // A void method discards the object InvokeContractMethod returns, keeping
                        // the stack empty at Ret.
                        il.Emit(OpCodes.Pop);
                    }
                    else
                    {
                        // Unbox_Any unboxes value types and casts reference types, so the same
                        // instruction serves either kind of return type.
                        il.Emit(OpCodes.Unbox_Any, method.ReturnType);
                    }
                }
                il.Emit(OpCodes.Ret);
                if (isInterface)
                {
                    // Needed only for interfaces; abstract-class members override by virtual name
                    // matching.
                    type.DefineMethodOverride(body, method);
                }
            }
            // CreateType fails if any abstract or interface member was left without a body.
            return type.CreateType();
        }

        private static void EmitBox(ILGenerator il, Type type)
        {
            // Reference types already fit an object slot; only value types need boxing.
            if (type.IsValueType)
            {
                il.Emit(OpCodes.Box, type);
            }
        }

        private sealed class ContractProxyFactory : IProxyFactory
        {
            private readonly Dictionary<Type, ConstructorInfo> m_proxies;

            private readonly object m_methodContext;

            public ContractProxyFactory(Dictionary<Type, ConstructorInfo> proxies, object methodContext)
            {
                m_proxies = proxies;
                m_methodContext = methodContext;
            }

            public T CreateProxy<T>(params object[] arguments) where T : class, IContract
            {
                return (T)CreateProxy(typeof(T), arguments);
            }

            /// <summary>
            /// Arguments: the ManagementClass, then the object that carries contract method calls
            /// (when absent or null, the factory's own).
            /// </summary>
            public object CreateProxy(Type contract, params object[] arguments)
            {
                // A second argument that is present and non-null overrides the factory's context,
                // so a proxy can be bound to another session.
                object methodContext = arguments.Length > 1 && arguments[1] != null ? arguments[1] : m_methodContext;
                // At least one argument, the ManagementClass, is required. A contract type not in
                // the dictionary makes the indexer throw KeyNotFoundException.
                return m_proxies[contract].Invoke(new[] { arguments[0], methodContext });
            }
        }
    }
}
