using System;
using System.Data;

namespace Cyleno.EMS.Core.Upgrade
{
    /// <summary>
    /// A row being filled; disposing it adds a new row to its table.
    /// </summary>
    public sealed class DataSetDataRow : IDisposable
    {
        private readonly DataRow m_row;

        public DataSetDataRow(DataRow row)
        {
            m_row = row;
        }

        public object this[string column]
        {
            get { return m_row[column]; }
            set { m_row[column] = value; }
        }

        public void Dispose()
        {
            if (m_row.RowState == DataRowState.Detached)
                m_row.Table.Rows.Add(m_row);
        }
    }
}
