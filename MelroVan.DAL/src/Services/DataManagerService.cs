/*
 * Reads a SQLite database and writes it out as a SQL Server script that replaces the data in a
 * target database that has the same tables. The table and column lists come from the connection's
 * schema, with HangFire tables skipped, and each row read by select * becomes one INSERT
 * statement. The script runs as a single transaction, with constraint checks turned off during the
 * load. Connection string values flagged as encrypted are decrypted through IProtectorService, so
 * the script holds them as plaintext.
 */
using Microsoft.Extensions.Options;
using MelroVan.Interfaces;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System;
using Microsoft.AspNetCore.DataProtection;
using System.Collections.Generic;
using MelroVan.DAL.Models;

namespace MelroVan.DAL.Services
{
    public class DataManagerService : IDataManagerService
    {
        private readonly IProtectorService protectorService;

        public DataManagerService(IProtectorService protectorService)
        {
            this.protectorService = protectorService;
        }

        /// <summary>
        /// Returns an in-memory script rewound to position 0, ready for the caller to read from the
        /// start.
        /// </summary>
        public Stream ExportData(string dataSource)
        {
            var conn = new SQLiteConnection(dataSource);
            conn.Open();
            var tableSchema = conn.GetSchema("Tables");
            var allTables = new DataRow[tableSchema.Rows.Count];
            tableSchema.Rows.CopyTo(allTables, 0);
            // Keeps only entries whose TABLE_TYPE is exactly table and whose name does not start
            // with HangFire, sorted by name so the output order is stable.
            var tables = allTables.Where(x => x["TABLE_TYPE"].ToString() == "table" && !x["TABLE_NAME"].ToString().StartsWith("HangFire")).OrderBy(t => t["TABLE_NAME"].ToString()).ToList();

            var columnSchema = conn.GetSchema("Columns");
            var allColumns = new DataRow[columnSchema.Rows.Count];
            columnSchema.Rows.CopyTo(allColumns, 0);
            var allCols = allColumns.ToList();

            var ms = new MemoryStream();
            var sw = new StreamWriter(ms);

            // XACT_ABORT makes any failing statement roll back the whole transaction, so a partial
            // load is never committed.
            sw.WriteLine("SET XACT_ABORT ON;");
            sw.WriteLine("SET NOCOUNT ON;");
            sw.WriteLine("BEGIN TRANSACTION;");
            foreach (var table in tables)
            {
                // Constraint checks are turned off on each table first, so the deletes and inserts
                // can run in name order rather than in foreign-key order.
                sw.WriteLine("ALTER TABLE [" + table["TABLE_NAME"].ToString() + "] NOCHECK CONSTRAINT ALL;");
            }
            foreach (var table in tables)
            {
                var tableName = table["TABLE_NAME"].ToString();
                sw.WriteLine("-- " + tableName);
                // Existing target rows are deleted first, so the script replaces the data rather
                // than merging it.
                sw.WriteLine("DELETE FROM [" + tableName + "];");
                // A table counts as an identity table if any of its columns reports AUTOINCREMENT
                // as True; its explicit key values then need IDENTITY_INSERT turned on.
                bool isIdentity = allCols.Where(x => x["TABLE_NAME"].ToString() == tableName).Any(x => x["AUTOINCREMENT"].ToString() == "True");
                if (isIdentity)
                {
                    sw.WriteLine("SET IDENTITY_INSERT [" + tableName + "] ON;");
                }
                // The INSERT pairs this list with the reader's values by position, so its column
                // order has to match the order that select * returns.
                string tVALUES1 = string.Join(", ", allCols.Where(x => x["TABLE_NAME"].ToString() == tableName).Select(x => "[" + x["COLUMN_NAME"].ToString() + "]"));
                using (var cmd = (SQLiteCommand)conn.CreateCommand())
                {
                    cmd.CommandText = string.Format("select * from {0}", table["TABLE_NAME"]);
                    using (var rdr = cmd.ExecuteReader())
                    {
                        if (rdr.HasRows)
                        {
                            while (rdr.Read())
                            {
                                // GetValues yields a NameValueCollection of strings keyed by
                                // column name, so every value handled below is text.
                                var vals = rdr.GetValues();
                                IEnumerable<string> tVALUES = vals.AllKeys.Select(x =>
                                {
                                    // An empty string becomes SQL null, so an empty text value is
                                    // also exported as null.
                                    if (vals[x] == "")
                                    {
                                        return "null";
                                    }
                                    // Any column named Value in a row whose IsEncrypted is "1" is
                                    // decrypted. Because the temporary ConnectionString is already
                                    // marked encrypted, ProtectorService skips its
                                    // encrypt-and-commit branch and returns the stored text if
                                    // decryption fails; a null result exports as ''.
                                    if (x == "Value")
                                    {
                                        if (vals["IsEncrypted"]?.ToString() == "1")
                                        {
                                            ConnectionString oConnectionString = new ConnectionString() { Value = vals[x], IsEncrypted = true };
                                            return "'" + protectorService.UnprotectConnectionStringValue(oConnectionString)?.Replace("'", "''") + "'";
                                        }
                                    }
                                    // A row holding 0001-01-01 00:00:00 exports as '1900-01-01',
                                    // because the SQL Server datetime type cannot hold year 1.
                                    if (vals[x] == "0001-01-01 00:00:00")
                                    {
                                        return "'1900-01-01'";
                                    }
                                    // Every other value becomes a quoted string literal with its
                                    // single quotes doubled, so O'Neil becomes 'O''Neil', and the
                                    // target column type handles the conversion.
                                    return "'" + vals[x].ToString().Replace("'", "''") + "'";
                                });
                                string q = "INSERT INTO [" + tableName + "] (" + tVALUES1 + ") VALUES (" + string.Join(", ", tVALUES) + ");";
                                sw.WriteLine(q);
                            }
                        }
                    }
                }
                if (isIdentity)
                {
                    sw.WriteLine("SET IDENTITY_INSERT [" + tableName + "] OFF;");
                }
            }
            // Constraint checks are turned back on only after all tables are loaded, still inside
            // the transaction.
            foreach (var table in tables)
            {
                sw.WriteLine("ALTER TABLE [" + table["TABLE_NAME"].ToString() + "] CHECK CONSTRAINT ALL;");
            }
            sw.WriteLine("COMMIT;");
            // Flush pushes the buffered text into the MemoryStream before it is rewound; without
            // it, the stream could come back short or empty.
            sw.Flush();
            ms.Position = 0;
            return ms;
        }
    }
}
