using System;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using Mono.Data.Sqlite;


namespace InsightDB
{
    /// <summary>
    /// Typed DataSet of the Insight database, holding only the types DBImagingSettings uses.
    /// </summary>
    public class InsightDBDataSet : DataSet
    {
        /// <summary>
        /// The ImagingSettings table (see InsightDB.sql); its rows are ImagingSettingsRow.
        /// </summary>
        public class ImagingSettingsDataTable : DataTable
        {
            public ImagingSettingsDataTable() : base("ImagingSettings")
            {
                DataColumn id = Columns.Add("Id", typeof(long));
                Columns.Add("Name", typeof(string));
                Columns.Add("Value", typeof(string));
                PrimaryKey = new DataColumn[] { id };
            }

            protected override Type GetRowType()
            {
                return typeof(ImagingSettingsRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder Builder)
            {
                return new ImagingSettingsRow(Builder);
            }
        }

        public class ImagingSettingsRow : DataRow
        {
            internal ImagingSettingsRow(DataRowBuilder Builder) : base(Builder)
            {
            }
        }

        public class ImageReportsRow : DataRow
        {
            internal ImageReportsRow(DataRowBuilder Builder) : base(Builder)
            {
            }
        }
    }
}

namespace InsightDB.InsightDBDataSetTableAdapters
{
    /// <summary>
    /// Reads, inserts and updates the ImagingSettings table of the database that the connection string
    /// "InsightDB" in the program's config names.
    /// </summary>
    internal class ImagingSettingsTableAdapter : Component
    {
        private SqliteDataAdapter __Adapter;

        public ImagingSettingsTableAdapter()
        {
            SqliteConnection connection = new SqliteConnection(ConfigurationManager.ConnectionStrings["InsightDB"].ConnectionString);
            __Adapter = new SqliteDataAdapter("SELECT Id, Name, Value FROM ImagingSettings", connection);

            SqliteCommand update = new SqliteCommand("UPDATE ImagingSettings SET Name = @Name, Value = @Value WHERE Id = @Original_Id", connection);
            update.Parameters.Add(new SqliteParameter("@Name", DbType.String, "Name"));
            update.Parameters.Add(new SqliteParameter("@Value", DbType.String, "Value"));
            update.Parameters.Add(new SqliteParameter("@Original_Id", DbType.Int64, 0, "Id", DataRowVersion.Original));
            __Adapter.UpdateCommand = update;

            SqliteCommand insert = new SqliteCommand("INSERT INTO ImagingSettings (Id, Name, Value) VALUES (@Id, @Name, @Value)", connection);
            insert.Parameters.Add(new SqliteParameter("@Id", DbType.Int64, "Id"));
            insert.Parameters.Add(new SqliteParameter("@Name", DbType.String, "Name"));
            insert.Parameters.Add(new SqliteParameter("@Value", DbType.String, "Value"));
            __Adapter.InsertCommand = insert;
        }

        /// <summary>
        /// Clears the table, then loads every row of ImagingSettings into it.
        /// </summary>
        public int Fill(InsightDBDataSet.ImagingSettingsDataTable DataTable)
        {
            DataTable.Clear();
            return __Adapter.Fill(DataTable);
        }

        /// <summary>
        /// Writes a changed or added row back to the database.
        /// </summary>
        public int Update(DataRow DataRow)
        {
            return __Adapter.Update(new DataRow[] { DataRow });
        }
    }
}
