/*
 * Reads state history and maintenance-mode history from a management group's data warehouse by
 * calling stored procedures. Each public method checks its id arrays for null, reconnects the
 * management group if it is disconnected, defaults a missing end time to the current UTC time, and
 * encodes the ids as XML lists. It then passes those lists and the time range as named procedure
 * parameters. The XML helpers share GetGuids to drop duplicate ids, and the warehouse ResultSet
 * goes back to the caller as is.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Microsoft.EnterpriseManagement;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Warehouse;

namespace Cyleno.Visualization.Library.DataProviders.DataProviders
{
    public static class StateDataReader
    {
        public static ResultSet GetStateHistory(ManagementGroup connection, Guid[] managedEntityIds, Guid[] monitorIds, DateTime startDateTime, DateTime? endDateTime)
        {
            // Arguments are checked before any connection work, so a null array fails without
            // reconnecting; a null connection is not checked and fails at IsConnected with a
            // NullReferenceException.
            if (managedEntityIds == null)
                throw new ArgumentNullException("managedEntityIds");
            if (monitorIds == null)
                throw new ArgumentNullException("monitorIds");

            if (!connection.IsConnected)
                connection.Reconnect();

            // With no end time the window runs up to now in UTC; for example, a start one day ago
            // covers the last 24 hours.
            if (endDateTime == null)
                endDateTime = DateTime.UtcNow;

            string managedEntityIdsXml = FormatManagedEntityIdsXml(managedEntityIds);
            string monitorIdsXml = FormatMonitorIdsXml(monitorIds);
            DataWarehouse dw = connection.Reporting.GetDataWarehouse();

            StoredProcedureParameterCollection parameters = new StoredProcedureParameterCollection();
            parameters.Add(new StoredProcedureParameter("ContainerManagedEntityXml", managedEntityIdsXml));
            parameters.Add(new StoredProcedureParameter("ContainerMonitorXml", monitorIdsXml));
            parameters.Add(new StoredProcedureParameter("StartTime", startDateTime));
            // EndTime is passed as the nullable value, which is always non-null by this point.
            parameters.Add(new StoredProcedureParameter("EndTime", endDateTime));
            return dw.GetDataWarehouseData("sdk.Cyleno_SystemCenter_Visualization_Library_StateGetByManagedEntityAndMonitor", parameters);
        }

        /// <summary>
        /// Follows the same flow as GetStateHistory without the monitor filter, so only entity ids
        /// and the time range reach the procedure.
        /// </summary>
        public static ResultSet GetMaintenanceModeHistory(ManagementGroup connection, Guid[] managedEntityIds, DateTime startDateTime, DateTime? endDateTime)
        {
            if (managedEntityIds == null)
                throw new ArgumentNullException("managedEntityIds");

            if (!connection.IsConnected)
                connection.Reconnect();

            if (endDateTime == null)
                endDateTime = DateTime.UtcNow;

            string managedEntityIdsXml = FormatManagedEntityIdsXml(managedEntityIds);
            DataWarehouse dw = connection.Reporting.GetDataWarehouse();

            StoredProcedureParameterCollection parameters = new StoredProcedureParameterCollection();
            parameters.Add(new StoredProcedureParameter("ContainerManagedEntityXml", managedEntityIdsXml));
            parameters.Add(new StoredProcedureParameter("StartTime", startDateTime));
            parameters.Add(new StoredProcedureParameter("EndTime", endDateTime));
            return dw.GetDataWarehouseData("sdk.Cyleno_SystemCenter_Visualization_Library_MaintenanceModeGetByManagedEntity", parameters);
        }
        #region Helper functions

        /// <summary>
        /// For ids {a, a, b} this yields an indented ManagedEntityIds element with one
        /// ManagedEntityId child each for a and b, in HashSet order, which need not match the
        /// input; an empty array gives an empty ManagedEntityIds element.
        /// </summary>
        private static string FormatManagedEntityIdsXml(Guid[] managedEntityIds)
        {
            var distinctIds = GetGuids(managedEntityIds);

            StringBuilder sb = new StringBuilder();
            XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true });
            writer.WriteStartElement("ManagedEntityIds");

            foreach (var id in distinctIds)
            {
                writer.WriteStartElement("ManagedEntityId");
                writer.WriteString(id.ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            // Close flushes the writer into sb; reading sb before this could return incomplete
            // XML.
            writer.Close();
            return sb.ToString();
        }

        /// <summary>
        /// Same shape as the entity list, using MonitorIds and MonitorId elements.
        /// </summary>
        private static string FormatMonitorIdsXml(Guid[] monitorIds)
        {
            var distinctIds = GetGuids(monitorIds);

            StringBuilder sb = new StringBuilder();
            XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true });
            writer.WriteStartElement("MonitorIds");

            foreach (var id in distinctIds)
            {
                writer.WriteStartElement("MonitorId");
                writer.WriteString(id.ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.Close();
            return sb.ToString();
        }

        /// <summary>
        /// Ids must be non-null; both public methods check this before reaching here.
        /// </summary>
        private static IEnumerable<Guid> GetGuids(Guid[] Ids)
        {
            var distinctIds = new HashSet<Guid>();
            for (int i = 0; i < Ids.Length; i++)
            {
                Guid id = Ids[i];
                distinctIds.Add(id);
            }

            return distinctIds;
        }
        #endregion

    }
}
