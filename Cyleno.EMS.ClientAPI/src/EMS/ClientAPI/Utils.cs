/*
 * Helpers for the client library. A serialization binder resolves type names against this
 * library's own types first. An extension unwraps a contract to its management data instance.
 * Guard methods raise argument, range, timeout and stream exceptions whose messages are formatted
 * from the Resources strings.
 */
using System;
using System.Reflection;

namespace Cyleno.EMS.ClientAPI
{
   internal sealed class DeserializationBinder : System.Runtime.Serialization.SerializationBinder
   {
      /// <summary>
      /// This library's types are loaded once in the static constructor, so each BindToType call
      /// only scans a cached array.
      /// </summary>
      private static readonly Assembly ClApiAsm = typeof(DeserializationBinder).Assembly;
      private static readonly Type[] ClApiTypes;

      static DeserializationBinder()
      {
         Instance = new DeserializationBinder();
         ClApiTypes = ClApiAsm.GetTypes();
      }

      internal static readonly DeserializationBinder Instance;

      /// <summary>
      /// The assembly name is ignored for this library's own types, so a stream that names another
      /// assembly or version still binds here. For example, 'Ns.Foo' with 'Lib' falls back to
      /// Type.GetType("Ns.Foo, Lib"), which gives null when that type cannot be loaded.
      /// </summary>
      public override Type BindToType(string assemblyName, string typeName)
      {
         Type typeToDeserialize = Array.Find(ClApiTypes, t => t.FullName.Equals(typeName, StringComparison.Ordinal));
         if (typeToDeserialize != null)
            return typeToDeserialize;
         return Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
      }
   }

   public static class ClApiConverter
   {
      public static ManagementClass ContractInst2ManagementClass(this IContract contractInst)
      {
         if (contractInst == null)
         {
            throw new ArgumentNullException("contractInst");
         }

         // The cast throws InvalidCastException for any IContract that is not a DataContract.
         var _contractInst = (DataContract)contractInst;
         return _contractInst.GetManagementDataInstance();
      }
   }

   internal static class ThrowHelper
   {
      public static void ThrowClApiCollectorInstanceNotFound(String instanceName)
      {
         throw new ClApiException<InstanceNotFound>(new InstanceNotFound(instanceName),
                                                   Cyleno.EMS.ClientAPI.Resources.ClApiCollectorInstanceNotFound);
      }

      public static void CheckTypeIsInterface(Type type)
      {
         if (!type.IsInterface)
         {
            throw new ArgumentException(String.Format(Resources.TypeIsNotInterface, type.FullName));
         }
      }

      public static void CheckArgumentInRange(int arg, int rangeLoverBound, int rangeUpperBound, String argumentName)
      {
         // Both bounds are inclusive: with 1 and 10, the values 1 and 10 pass while 0 and 11
         // throw.
         if (arg < rangeLoverBound || arg > rangeUpperBound)
         {
            throw new ArgumentOutOfRangeException(String.Format(Resources.ArgOutOfRangeEx, argumentName,
                                                                 rangeLoverBound, rangeUpperBound));
         }
      }

      internal static void CheckArgumenNotEmptyOrNull(String arg, String argumentName)
      {
         if (String.IsNullOrEmpty(arg))
         {
            throw new ArgumentException(String.Format(Resources.ArgNotNullOrEmpty, argumentName));
         }
      }

      internal static void CheckArgumenNotEmptyOrNull<T>(T[] arg, String argumentName)
      {
         // An array of length zero is refused as well as null.
         if (arg == null || arg.Length <= 0)
         {
            throw new ArgumentException(String.Format(Resources.ArgNotNullOrEmpty, argumentName));
         }
      }

      internal static void ThrowTimeoutException(TimeSpan milliseconds)
      {
         throw new TimeoutException(String.Format(Resources.OperationTimeoutEx, TimeSpanHelper.ToHumanString(milliseconds)));
      }

      internal static void ThrowArgumentMustBeGreaterThanZero(long arg, String argumentName)
      {
         // Throws without testing arg, so the caller must make the comparison itself.
         throw new ArgumentOutOfRangeException(argumentName, arg, Resources.ArgMustBeGreaterThanZero);
      }

      internal static void ThrowStreamNotWriteble()
      {
         throw new System.IO.IOException(Resources.StreamNotWritebleEx);
      }

      internal static void CheckStreamWritable(System.IO.Stream stream)
      {
         if (!stream.CanWrite) { throw new System.IO.IOException(Resources.StreamNotWritebleEx); }
      }

      internal static void CheckStreamReadable(System.IO.Stream stream)
      {
         if (!stream.CanRead) { throw new System.IO.IOException(Resources.StreamNotReadableEx); }
      }
   }
}
