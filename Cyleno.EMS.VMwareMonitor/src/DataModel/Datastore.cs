/*
 * A datastore node that registers one calculated attribute: it reads the summary property and
 * publishes a boolean under the alias MultipleHostAccess.
 */
using Cyleno.EMS.Common.ADT;
using VimApi50;

namespace Cyleno.EMS.VMwareMonitor.DataModel
{
    internal sealed class Datastore : NodeBase
    {
        public class MultipleHostAccess : AttributeDefinition<DatastoreSummary, bool>
        {
            public MultipleHostAccess(Datastore owner) :
                base("summary", "MultipleHostAccess", IsDatastoreUsedForMultipleHosts)
            {
                this.OwnerNode = owner;
            }

            /// <summary>
            /// A missing summary reaches the adapter as null and counts as not shared by several
            /// hosts.
            /// </summary>
            static private bool IsDatastoreUsedForMultipleHosts(DatastoreSummary summary)
            {
                if (summary == null)
                {
                    return false;
                }

                return summary.multipleHostAccess;
            }
        }

        public readonly MultipleHostAccess UsedForMultipleHosts;

        public Datastore(string id, PropertySet propertySet) : base(id, propertySet)
        {
            // Registering the attribute here makes InitAttributes evaluate it together with the
            // base name attribute.
            this.SetCalculateAttributes(
                this.UsedForMultipleHosts = new MultipleHostAccess(this));
        }

        public override NodeType GetNodeType()
        {
            return NodeType.Datastore;
        }

    }
}
