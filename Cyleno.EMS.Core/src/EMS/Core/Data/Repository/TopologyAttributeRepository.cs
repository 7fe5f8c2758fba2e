/*
 * Persists name/value attributes of topology nodes as text rows that also record the CLR type name
 * of the value. On read, values recorded as int or string array are turned back into those types
 * and every other value stays a string. Rows are only ever read per node; reading the whole table
 * is not supported.
 */
using Cyleno.EMS.Common.Utils;
using Cyleno.EMS.Core.Data.Model;

namespace Cyleno.EMS.Core.Data.Repository
{
    public class TopologyAttributeRepository : RepositoryBase<TopologyAttribute>
    {
        public TopologyAttributeRepository(IDbContext context)
            : base(context)
        {
        }

        protected override System.Data.DataTable GetTable()
        {
            return this.Context.DataSet.TopologyNodeAttribute;
        }

        /// <summary>
        /// No topology attribute without node
        /// </summary>
        protected override System.Collections.Generic.List<TopologyAttribute> GetAllInternal()
        {
            throw new System.NotSupportedException();
        }


        /// <summary>
        /// Return attributes by node ID
        /// </summary>
        public System.Collections.Generic.List<TopologyAttribute> GetAttributesByNodeId(int nodeId)
        {
            // Builds one TopologyAttribute per row whose TopologyNode_ID matches; no matching rows
            // gives an empty list.
            var attributesList = new System.Collections.Generic.List<TopologyAttribute>();
            var rows = GetTable().Select(string.Format("TopologyNode_ID = '{0}'", nodeId));
            for (int i = 0; i < rows.Length; i++)
            {
                var name = (string)rows[i]["Name"];
                var val = (string)rows[i]["Value"];
                var attr = new TopologyAttribute(name, val);
                attr.DbId = GetRowID(rows[i]);

                var typeValue = (string)rows[i]["ClrType"];
                // Example: an int 5 written by UpdateDbEntry is stored as "5" with ClrType
                // "System.Int32" and comes back as the integer 5 here.
                if (typeof(int).FullName.Equals(typeValue))
                {
                    attr.Value = System.Convert.ToInt32(attr.Value);
                }
                else if (typeof(string[]).FullName.Equals(typeValue))
                {
                    // string[] values were stored through ArrayToString, and StringToArray turns
                    // them back; any other ClrType leaves the value as the stored string.
                    attr.Value = ((string)attr.Value).StringToArray();
                }

                attributesList.Add(attr);
            }
            return attributesList;
        }

        /// <summary>
        /// Value must not be null, since ToString and GetType are called on it.
        /// </summary>
        protected override void UpdateDbEntry(System.Data.DataRow row, TopologyAttribute entity)
        {
            row["Name"] = entity.Name;
            row["Value"] = entity.Value.ToString();
            // GetType().ToString() gives the same text as typeof(...).FullName for int and
            // string[], which is what the read side compares against.
            row["ClrType"] = entity.Value.GetType().ToString();
            row["TopologyNode_ID"] = entity.TopologyNodeID;
            // For arrays the ToString text written above is replaced with the ArrayToString form.
            if (entity.Value.GetType().IsArray)
            {
                row["Value"] = ((System.Array) entity.Value).ArrayToString();
            }
        }
    }
}
