/*
 * Pairs a collector setting with a level and owner string, and acts as its own equality comparer,
 * so wrappers can be deduplicated or keyed by setting name, ignoring case.
 */
using System;
using System.Collections.Generic;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.ClientAPI
{
   internal struct CSWrapper : IEqualityComparer<CSWrapper>
   {
      internal ICollectorSetting CollectorSetting;
      internal string Level;
      internal string Owner;

      public CSWrapper(ICollectorSetting s, string level, string owner)
      {
         CollectorSetting = s;
         Level = level;
         Owner = owner;
      }

      public bool Equals(CSWrapper x, CSWrapper y)
      {
         return string.Equals(x.CollectorSetting.Name, y.CollectorSetting.Name, StringComparison.OrdinalIgnoreCase);
      }

      public override string ToString()
      {
         if (CollectorSetting == null) return "<NULL>";
         return $"[{CollectorSetting.Name}={CollectorSetting.Value}, Overriden={CollectorSetting.Overriden.ToString()}, Level={Level}]";
      }

      public int GetHashCode(CSWrapper s)
      {
         return StringComparer.OrdinalIgnoreCase.GetHashCode(s.CollectorSetting.Name);
      }

      /// <summary>
      /// A default struct works as the comparer because Equals and GetHashCode read only their
      /// arguments and never the instance fields.
      /// </summary>
      internal static IEqualityComparer<CSWrapper> Comparer = default(CSWrapper);
   }
}
