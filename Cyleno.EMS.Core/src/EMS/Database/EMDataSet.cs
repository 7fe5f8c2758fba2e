/*
 * Defines the state database's schema in code. The constructor builds each table through AddTable,
 * which gives every table an auto-incrementing integer ID as its primary key and then adds the
 * listed columns. No relation or constraint links the tables, so deleting a row leaves other rows
 * still holding its ID. MaintenanceJobs is the only typed table: its rows are MaintenanceJobsRow,
 * so code can read Action and CommandLine as properties and enumerate the table directly. The
 * dataset's name and Namespace name the root element of the XML file and give its namespace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Cyleno.EMS.Database
{
    /// <summary>
    /// The enterprise manager's state database: one XML file of these tables (WriteXml/ReadXml),
    /// each keyed by an auto-numbered integer ID. Foreign keys are plain nullable int columns
    /// named Table_ID. The file has a default namespace, which the installer's upgrade binds to
    /// a prefix.
    /// </summary>
    public class EMDataSet : DataSet
    {
        public EMDataSet()
            : base("EMDataSet")
        {
            // ReadXml matches elements to these tables by this namespace, so a file written under
            // a different one would not map onto them.
            Namespace = "http://tempuri.org/EMDataSet.xsd";
            MonitoringGroup = AddTable(new DataTable("MonitoringGroup"), "Name");
            // A column's type comes from its suffix: "MonitoringGroup_ID:int" makes an int column,
            // and "Version" makes a string column.
            Collector = AddTable(new DataTable("Collector"), "Name", "GUID", "MonitoringGroup_ID:int", "Available:bool", "Version", "InstallDir");
            Target = AddTable(new DataTable("Target"), "Type", "AutoBalance:bool", "Available:bool", "Notes", "Version", "Collector_ID:int", "MonitoringGroup_ID:int");
            ConnectionSetting = AddTable(new DataTable("ConnectionSetting"), "Target_ID:int", "Host", "Port:int", "User", "Password");
            TopologyNode = AddTable(new DataTable("TopologyNode"), "VI_ID", "Name", "Target_ID:int", "Type", "ParentID:int", "MonitoringGroup_ID:int", "Collector_ID:int");
            TopologyNodeAttribute = AddTable(new DataTable("TopologyNodeAttribute"), "TopologyNode_ID:int", "Name", "Value", "ClrType");
            CollectorSetting = AddTable(new DataTable("CollectorSetting"), "Object_ID:int", "Name", "Level", "Value", "Overriden:bool");
            // Unlike CollectorSetting, whose Value is a string, this table stores Value as an int.
            CollectionSetting = AddTable(new DataTable("CollectionSetting"), "Object_ID:int", "Name", "Level", "Value:int", "Enabled:bool", "Overriden:bool");
            EMSetting = AddTable(new DataTable("EMSetting"), "Name", "Value");
            ScomGateway = AddTable(new DataTable("ScomGateway"), "Enabled:bool", "Host", "User", "Password");
            // The typed table goes through the same AddTable, so it gets the ID key just as the
            // plain tables do.
            MaintenanceJobs = AddTable(new MaintenanceJobsDataTable(), "Action", "CommandLine");
            DbSettings = AddTable(new DataTable("DbSettings"), "Version");
        }

        public DataTable MonitoringGroup { get; private set; }
        public DataTable Collector { get; private set; }
        public DataTable Target { get; private set; }
        public DataTable ConnectionSetting { get; private set; }
        public DataTable TopologyNode { get; private set; }
        public DataTable TopologyNodeAttribute { get; private set; }
        public DataTable CollectorSetting { get; private set; }
        public DataTable CollectionSetting { get; private set; }
        public DataTable EMSetting { get; private set; }
        public DataTable ScomGateway { get; private set; }
        public MaintenanceJobsDataTable MaintenanceJobs { get; private set; }
        public DataTable DbSettings { get; private set; }

        /// <summary>
        /// Columns are "Name" (string) or "Name:int" / "Name:bool".
        /// </summary>
        private T AddTable<T>(T table, params string[] columns) where T : DataTable
        {
            // ID is added first, so it is column 0 in every table. With the default seed and step,
            // new rows are numbered 0, 1, 2 and so on within this dataset.
            var id = table.Columns.Add("ID", typeof(int));
            id.AutoIncrement = true;
            // As the primary key, ID must be unique and non-null, and Rows.Find can look rows up
            // by it.
            table.PrimaryKey = new[] { id };
            foreach (var column in columns)
            {
                var parts = column.Split(':');
                // Any suffix other than "int" gives bool, so "Port:Int" would make a bool column.
                // A name without a colon becomes a string column, and any part after a second
                // colon is ignored.
                var type = parts.Length == 1 ? typeof(string) : parts[1] == "int" ? typeof(int) : typeof(bool);
                table.Columns.Add(parts[0], type);
            }
            Tables.Add(table);
            return table;
        }

        /// <summary>
        /// Jobs queued for the next start, e.g. Action "BalanceTopology" with the element ids in
        /// CommandLine.
        /// </summary>
        public sealed class MaintenanceJobsDataTable : DataTable, IEnumerable<MaintenanceJobsRow>
        {
            public MaintenanceJobsDataTable()
                : base("MaintenanceJobs")
            {
            }

            /// <summary>
            /// Together with NewRowFromBuilder, this makes NewRow and ReadXml create
            /// MaintenanceJobsRow objects for this table.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(MaintenanceJobsRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new MaintenanceJobsRow(builder);
            }

            public IEnumerator<MaintenanceJobsRow> GetEnumerator()
            {
                // Casting each row works because every row in this table is built by
                // NewRowFromBuilder.
                foreach (MaintenanceJobsRow row in Rows)
                    yield return row;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        public sealed class MaintenanceJobsRow : DataRow
        {
            internal MaintenanceJobsRow(DataRowBuilder builder)
                : base(builder)
            {
            }

            public string Action
            {
                // A DBNull value reads as null instead of making the string cast throw.
                get { return IsNull("Action") ? null : (string)this["Action"]; }
                set { this["Action"] = value; }
            }

            public string CommandLine
            {
                get { return IsNull("CommandLine") ? null : (string)this["CommandLine"]; }
                set { this["CommandLine"] = value; }
            }
        }
    }
}
