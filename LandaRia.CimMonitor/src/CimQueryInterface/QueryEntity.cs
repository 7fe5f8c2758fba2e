/*
 * Holds a settable namespace and class name pair, with no validation.
 */
namespace LandaRia.CimMonitor.CimQueryInterface
{
    public class QueryEntity
    {
        public string NameSpace { get; set; }
        public string ClassName { get; set; }
    }
}
