/*
 * Reflection helpers that fetch a single custom attribute of a given type from a type or any other
 * attribute provider, searching base classes when asked.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Cyleno.EMS.ClientAPI.Utils
{
   public static class ReflexIL
   {
      public static T GetAttribute<T>(this Type type) where T : Attribute
      {
         var attr = GetCustomAttribute<T>(type, true);
         return attr;
      }

      public static T GetCustomAttribute<T>(this ICustomAttributeProvider customAttributeProvider, bool inherit) where T : Attribute
      {
         T attribute = default(T);
         // When several attributes match, only the first is returned; when none match, the result
         // is null, since T is a reference type.
         T[] attrubutes = (T[])customAttributeProvider.GetCustomAttributes(typeof(T), inherit);
         if (attrubutes != null && attrubutes.Length > 0)
         {
            attribute = attrubutes[0];
         }

         return attribute;
      }
   }
}
