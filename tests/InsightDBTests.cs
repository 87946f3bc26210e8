using System;
using System.Configuration;
using System.IO;
using InsightDB;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests
{
    /// <summary>
    /// DBImagingSettings keeps its adapter and table for the whole process, so both jobs run in one
    /// test, on the database that Tests.exe.config names, made afresh from InsightDB.sql.
    /// </summary>
    public class InsightDBTests
    {
        static string Query(SqliteConnection Connection, string Sql)
        {
            using (SqliteCommand command = new SqliteCommand(Sql, Connection))
                return Convert.ToString(command.ExecuteScalar());
        }

        [Fact]
        public void ImagingSettingsAreReadRefilledAndUpdated()
        {
            using (SqliteConnection db = new SqliteConnection(ConfigurationManager.ConnectionStrings["InsightDB"].ConnectionString))
            {
                db.Open();
                Query(db, "DROP TABLE IF EXISTS ImagingSettings");
                Query(db, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InsightDB.sql")));

                // New settings are stored as rows added to the table.
                InsightDBDataSet.ImagingSettingsDataTable table = DBImagingSettings.GetImagingSettings();
                Assert.Equal(0, table.Rows.Count);
                foreach (object[] setting in new[] { new object[] { 1L, "BlockSize", "256" }, new object[] { 2L, "Retries", "3" }, new object[] { 3L, "Verify", "no" } })
                    DBImagingSettings.UpdateImagingSettingsRow((InsightDBDataSet.ImagingSettingsRow)table.Rows.Add(setting));
                Assert.Same(table, DBImagingSettings.GetImagingSettings());
                Assert.Equal(3, table.Rows.Count);
                Assert.Equal("3", table.Rows.Find(2L)["Value"]);

                // The second call refills the same table: a row gone from the database is gone from it.
                Query(db, "DELETE FROM ImagingSettings WHERE Id = 3");
                Query(db, "UPDATE ImagingSettings SET Value = '5' WHERE Id = 2");
                Assert.Same(table, DBImagingSettings.GetImagingSettings());
                Assert.Equal(2, table.Rows.Count);
                Assert.Equal("5", table.Rows.Find(2L)["Value"]);

                InsightDBDataSet.ImagingSettingsRow row = (InsightDBDataSet.ImagingSettingsRow)table.Rows.Find(1L);
                row["Value"] = "512";
                DBImagingSettings.UpdateImagingSettingsRow(row);
                Assert.Equal("512", Query(db, "SELECT Value FROM ImagingSettings WHERE Id = 1"));
                Assert.Equal("5", Query(db, "SELECT Value FROM ImagingSettings WHERE Id = 2"));
            }
        }
    }
}
