/*
 * Holds a typed DataSet of four tables and the SqlDataAdapter wrappers that fill them and record
 * alerts. Each adapter builds its select command in its constructor and shares a base Fill that
 * attaches the Connection property at call time, so Connection must be set before Fill or Update.
 * The log-entry and Alerts adapters use the same NOT IN filter, so both load the same entries when
 * nothing is inserted between the two fills. After Fill, Alerts rows are Unchanged; setting
 * Processed makes a row Modified, and only those rows reach the INSERT run by Update.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace SBend
{
    /// <summary>
    /// Typed DataSet of the Configuration Logging entries that have not been alerted yet, their
    /// objects and reference lists, and the Alerts rows that record what has been mailed.
    /// </summary>
    public class DataSetConfigChanges : DataSet
    {
        /// <summary>
        /// Tables are added before the relation because the relation reads its columns through the
        /// typed getters, which return null until their table is present.
        /// </summary>
        public DataSetConfigChanges()
        {
            this.DataSetName = "DataSetConfigChanges";
            this.Tables.Add(new CtxLog_AdminTask_LogEntryDataTable());
            this.Tables.Add(new CtxLog_AdminTask_ObjectDataTable());
            this.Tables.Add(new CtxLog_AdminTask_ReferenceListDataTable());
            this.Tables.Add(new AlertsDataTable());

            // the designer relates without constraints, so objects of other entries may load
            this.Relations.Add(new DataRelation("FK__CtxLog_AdminTask__014935CB", CtxLog_AdminTask_LogEntry.Columns["LogEntry_RecordID"], CtxLog_AdminTask_Object.Columns["LogEntry_RecordID"], false));
        }

        public CtxLog_AdminTask_LogEntryDataTable CtxLog_AdminTask_LogEntry
        {
            // Each getter finds its table by the name passed to that table's base constructor, so
            // both strings must change together or the getter returns null.
            get { return (CtxLog_AdminTask_LogEntryDataTable)this.Tables["CtxLog_AdminTask_LogEntry"]; }
        }

        public CtxLog_AdminTask_ObjectDataTable CtxLog_AdminTask_Object
        {
            get { return (CtxLog_AdminTask_ObjectDataTable)this.Tables["CtxLog_AdminTask_Object"]; }
        }

        public CtxLog_AdminTask_ReferenceListDataTable CtxLog_AdminTask_ReferenceList
        {
            get { return (CtxLog_AdminTask_ReferenceListDataTable)this.Tables["CtxLog_AdminTask_ReferenceList"]; }
        }

        public AlertsDataTable Alerts
        {
            get { return (AlertsDataTable)this.Tables["Alerts"]; }
        }

        public class CtxLog_AdminTask_LogEntryDataTable : DataTable
        {
            public CtxLog_AdminTask_LogEntryDataTable() : base("CtxLog_AdminTask_LogEntry")
            {
                this.Columns.Add("LogEntry_RecordID", typeof(int));
                this.Columns.Add("DateTime", typeof(DateTime));
                this.Columns.Add("LogonUserName", typeof(string));
            }

            /// <summary>
            /// With these two overrides, NewRow and Fill build typed rows, so casts such as the one
            /// in FindByLogEntry_RecordID succeed.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(CtxLog_AdminTask_LogEntryRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new CtxLog_AdminTask_LogEntryRow(builder);
            }
        }

        public class CtxLog_AdminTask_LogEntryRow : DataRow
        {
            internal CtxLog_AdminTask_LogEntryRow(DataRowBuilder rb) : base(rb) { }

            public int LogEntry_RecordID
            {
                // The getters cast the raw value, so a DBNull in the column throws
                // InvalidCastException rather than returning a default.
                get { return (int)this["LogEntry_RecordID"]; }
            }

            public DateTime DateTime
            {
                get { return (DateTime)this["DateTime"]; }
            }

            public string LogonUserName
            {
                get { return (string)this["LogonUserName"]; }
            }
        }

        public class CtxLog_AdminTask_ObjectDataTable : DataTable
        {
            public CtxLog_AdminTask_ObjectDataTable() : base("CtxLog_AdminTask_Object")
            {
                this.Columns.Add("LogEntry_RecordID", typeof(int));
                this.Columns.Add("ObjectName", typeof(string));
            }

            protected override Type GetRowType()
            {
                return typeof(CtxLog_AdminTask_ObjectRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new CtxLog_AdminTask_ObjectRow(builder);
            }
        }

        public class CtxLog_AdminTask_ObjectRow : DataRow
        {
            internal CtxLog_AdminTask_ObjectRow(DataRowBuilder rb) : base(rb) { }

            public string ObjectName
            {
                get { return (string)this["ObjectName"]; }
            }
        }

        // The service loads the reference lists but reads none of their columns.
        public class CtxLog_AdminTask_ReferenceListDataTable : DataTable
        {
            /// <summary>
            /// No columns are declared; a Fill with the default MissingSchemaAction adds them from
            /// the result of the SELECT *.
            /// </summary>
            public CtxLog_AdminTask_ReferenceListDataTable() : base("CtxLog_AdminTask_ReferenceList") { }
        }

        public class AlertsDataTable : DataTable
        {
            public AlertsDataTable() : base("Alerts")
            {
                DataColumn colRecordID = this.Columns.Add("LogEntry_RecordID", typeof(int));
                this.Columns.Add("Processed", typeof(bool));
                // The key lets Rows.Find work, and Fill merges rows with an equal
                // LogEntry_RecordID into one instead of adding a second.
                this.PrimaryKey = new DataColumn[] { colRecordID };
            }

            public AlertsRow FindByLogEntry_RecordID(int LogEntry_RecordID)
            {
                // Returns null when no loaded row has that ID, for example an entry alerted before
                // this fill.
                return (AlertsRow)this.Rows.Find(LogEntry_RecordID);
            }

            protected override Type GetRowType()
            {
                return typeof(AlertsRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new AlertsRow(builder);
            }
        }

        public class AlertsRow : DataRow
        {
            internal AlertsRow(DataRowBuilder rb) : base(rb) { }

            public bool Processed
            {
                get { return (bool)this["Processed"]; }
                // Assigning through the indexer marks the row Modified, which is the state Update
                // picks up.
                set { this["Processed"] = value; }
            }
        }
    }
}

namespace SBend.DataSetConfigChangesTableAdapters
{
    /// <summary>
    /// Fills a table of DataSetConfigChanges with the rows of its select command.
    /// </summary>
    public class TableAdapter
    {
        /// <summary>
        /// Each adapter instance owns one SqlDataAdapter; subclasses configure its commands in
        /// their constructors.
        /// </summary>
        protected SqlDataAdapter adapter = new SqlDataAdapter();

        protected TableAdapter(string selectCommandText)
        {
            adapter.SelectCommand = new SqlCommand(selectCommandText);
        }

        public SqlConnection Connection { get; set; }

        public int Fill(DataTable dataTable)
        {
            // The connection is attached on every call, so Connection may be assigned or replaced
            // after construction. Fill opens a closed connection itself and closes it again
            // afterwards.
            adapter.SelectCommand.Connection = Connection;
            return adapter.Fill(dataTable);
        }
    }

    public class CtxLog_AdminTask_LogEntryTableAdapter : TableAdapter
    {
        public CtxLog_AdminTask_LogEntryTableAdapter()
            : base("SELECT LogEntry_RecordID, [DateTime], LogonUserName FROM CtxLog_AdminTask_LogEntry WHERE LogEntry_RecordID NOT IN (SELECT LogEntry_RecordID FROM Alerts)") { }
    }

    public class CtxLog_AdminTask_ObjectTableAdapter : TableAdapter
    {
        /// <summary>
        /// Loads every object row, including those of entries already alerted.
        /// </summary>
        public CtxLog_AdminTask_ObjectTableAdapter()
            : base("SELECT LogEntry_RecordID, ObjectName FROM CtxLog_AdminTask_Object") { }
    }

    public class CtxLog_AdminTask_ReferenceListTableAdapter : TableAdapter
    {
        public CtxLog_AdminTask_ReferenceListTableAdapter()
            : base("SELECT * FROM CtxLog_AdminTask_ReferenceList") { }
    }

    /// <summary>
    /// Loads one unprocessed Alerts row per log entry not yet alerted; Update inserts each row
    /// whose Processed flag was set, so a mailed change is never loaded again.
    /// </summary>
    public class AlertsTableAdapter : TableAdapter
    {
        /// <summary>
        /// CAST(0 AS bit) gives each loaded row Processed false, and the filled rows start
        /// Unchanged.
        /// </summary>
        public AlertsTableAdapter()
            : base("SELECT LogEntry_RecordID, CAST(0 AS bit) AS Processed FROM CtxLog_AdminTask_LogEntry WHERE LogEntry_RecordID NOT IN (SELECT LogEntry_RecordID FROM Alerts)")
        {
            // The INSERT sits in UpdateCommand because filled rows are treated as existing ones; a
            // Modified row therefore adds a new Alerts row instead of updating one.
            adapter.UpdateCommand = new SqlCommand("INSERT INTO Alerts (LogEntry_RecordID, Processed) VALUES (@LogEntry_RecordID, @Processed)");
            // Size 0 and the source column make each parameter take the row's current value of
            // that column.
            adapter.UpdateCommand.Parameters.Add("@LogEntry_RecordID", SqlDbType.Int, 0, "LogEntry_RecordID");
            adapter.UpdateCommand.Parameters.Add("@Processed", SqlDbType.Bit, 0, "Processed");
        }

        public int Update(SBend.DataSetConfigChanges.AlertsDataTable dataTable)
        {
            // Returns the number of rows the INSERTs affected, zero when no Processed flag was
            // set.
            adapter.UpdateCommand.Connection = Connection;
            return adapter.Update(dataTable);
        }
    }
}
