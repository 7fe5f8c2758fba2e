// The parts of the stand-in's inventory that the collector (025) reads besides managed objects:
//   <object type="HostSystem" ...>
//     <perf counter="2" instance="" values="120 130 125"/>   values of a performance counter of
//                                                             the object, oldest first (QueryPerf)
//     <cim class="CIM_NumericSensor">                        CIM instances of the host for the
//       <instance ElementName="Fan 1" HealthState="5" .../>   CIM-XML stand-in (CimServer), one
//     </cim>                                                 attribute per CIM property
//   </object>
//   <events> Event elements (xsi:type for EventEx and the other subtypes), oldest first; an event
//            without createdTime was created when the file was loaded </events>
// The performance counters, event descriptions and custom fields are properties of objects of
// type PerformanceManager ("perfCounter"), EventManager ("description.eventInfo") and
// CustomFieldsManager ("field").
namespace Stubs.VCenter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using VimApi60;

    public sealed class PerfValues
    {
        public int Counter;
        public string Instance;
        public long[] Values;
    }

    public sealed partial class Inventory
    {
        public readonly List<Event> Events = new List<Event>();
        public readonly Dictionary<string, List<PerfValues>> Perf = new Dictionary<string, List<PerfValues>>();
        public readonly Dictionary<string, List<XElement>> Cim = new Dictionary<string, List<XElement>>();
        // CIM service tickets (session id) by the host they were issued for.
        public readonly Dictionary<string, ManagedObject> Tickets = new Dictionary<string, ManagedObject>();

        void LoadCollectorParts(XElement root)
        {
            XNamespace ns = Vim;
            var loaded = DateTime.UtcNow;
            var events = root.Element(ns + "events");
            if (events != null)
                foreach (Event e in (Event[])Read(typeof(Event[]), events))
                {
                    if (e.createdTime == default(DateTime))
                        e.createdTime = loaded;
                    Events.Add(e);
                }
            foreach (var e in root.Descendants(ns + "object"))
            {
                var id = (string)e.Attribute("id");
                var perf = e.Elements(ns + "perf").Select(p => new PerfValues
                {
                    Counter = (int)p.Attribute("counter"),
                    Instance = (string)p.Attribute("instance") ?? "",
                    Values = ((string)p.Attribute("values") ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToArray(),
                }).ToList();
                if (perf.Count > 0)
                    Perf[id] = perf;
                var cim = e.Elements(ns + "cim").ToList();
                if (cim.Count > 0)
                    Cim[id] = cim;
            }
        }

        // The first object of the type (the managers of the service content), or null.
        public ManagedObjectReference Ref(string type)
        {
            var mo = Objects.Values.FirstOrDefault(o => o.Type == type);
            return mo == null ? null : mo.Ref;
        }
    }
}
