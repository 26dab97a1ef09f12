/*
 * Tests the data layer against throwaway SQLite files in the temp folder. The first test writes a
 * report, its generator and one sub-report through a UnitOfWork, then reads them back in a fresh
 * context so the values must come from the file and not the change tracker; it also checks that
 * Rollback undoes a pending edit and drops a pending add. The second test drives
 * SqliteScriptExecutor by calling PrepareScript first and then GetData, once with a named
 * parameter and once with a parameter left out. TestData builds the Sales table that both this
 * suite and the server tests use.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Models;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace MelroVan.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void ReportWithSubReportRoundTripsThroughUnitOfWork()
        {
            // A GUID file name gives each run its own database, so no rows carry over between
            // runs.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            var options = new DbContextOptionsBuilder<MelroVanDbContext>().UseSqlite("Data Source=" + file).Options;
            long reportId;
            // This first context only writes and is disposed before the second one opens, so the
            // read at 36 has to load from the file.
            using (var context = new MelroVanDbContext(options))
            {
                context.Database.EnsureCreated();
                var uow = new UnitOfWork(context, new GenericRepository(context));
                var report = new Report { Title = "Sales", Creator = "admin", Generator = new ReportGenerator { Name = "SqlReportGenerator" } };
                report.SubReports.Add(new SubReport { Title = "By region", SqlQuery = "select 1" });
                uow.Repository.Add(report);
                uow.Commit();
                // The id is read after Commit because it is assigned when the report is saved.
                reportId = report.Id;
            }
            using (var context = new MelroVanDbContext(options))
            {
                var repository = new GenericRepository(context);
                var report = repository.GetReport(reportId);
                Assert.Equal("Sales", report.Title);
                Assert.Equal("SqlReportGenerator", report.Generator.Name);
                Assert.Equal("By region", Assert.Single(report.SubReports).Title);
                // An id 100 past the saved one is not in the new file, so GetById is expected to
                // give null and not throw.
                Assert.Null(repository.GetById<Report>(reportId + 100));

                // Rollback restores a changed report and forgets an added one.
                report.Title = "Changed";
                // The draft reuses the generator that is already tracked, so the only new pending
                // row is the draft report itself.
                repository.Add(new Report { Title = "Draft", Creator = "admin", Generator = report.Generator });
                new UnitOfWork(context, repository).Rollback();
                Assert.Equal("Sales", report.Title);
                // After the rollback, the one loaded report is the only Report entry still
                // tracked.
                Assert.Single(context.ChangeTracker.Entries<Report>());
            }
        }

        [Fact]
        public void SqliteExecutorRunsParameterisedQuery()
        {
            var connectionString = TestData.CreateSalesDatabase();
            var executor = new SqliteScriptExecutor();
            var parameter = executor.CreateParameter();
            parameter.ParameterName = "@region";
            parameter.Value = "North";
            // The executor takes its parameters as a lookup, and here the single parameter is
            // grouped under the key "region".
            var parameters = new[] { parameter }.ToLookup(p => "region");

            // PrepareScript returns the result columns keyed by name in select order, and GetData
            // then yields the rows of the prepared script, so GetData must come second.
            var columns = executor.PrepareScript(connectionString, "select Region, Amount from Sales where Region = @region order by Amount", parameters, "test");
            var rows = executor.GetData().ToList();

            Assert.Equal(new[] { "Region", "Amount" }, columns.Keys);
            // SQLite returns integers as long, so the expected values are 10L and 30L; order by
            // Amount puts 10 first even though 30 was inserted first.
            Assert.Equal(new object[] { new object[] { "North", 10L }, new object[] { "North", 30L } }, rows);

            // $Amount, left out, becomes NULL without touching $AmountMax.
            var amountMax = executor.CreateParameter();
            // Trace: $Amount is not supplied, so coalesce gives 0 and no lower bound applies;
            // $AmountMax 25 drops 30, which leaves 10 and 20.
            amountMax.ParameterName = "AmountMax";
            amountMax.Value = 25;
            executor.PrepareScript(connectionString, "select Amount from Sales where Amount >= coalesce($Amount, 0) and Amount <= $AmountMax order by Amount", new[] { amountMax }.ToLookup(p => p.ParameterName), "test");
            Assert.Equal(new object[] { new object[] { 10L }, new object[] { 20L } }, executor.GetData().ToList());
        }
    }

    /// <summary>
    /// A SQLite data source with a Sales table, made for each test.
    /// </summary>
    public static class TestData
    {
        public static string CreateSalesDatabase()
        {
            // The rows North 30, South 20 and North 10 give North two rows and the totals North 40
            // and South 20 that the tests expect.
            var connectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (var connection = new SQLiteConnection(connectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "create table Sales (Id integer primary key, Region text, Amount integer);"
                    + "insert into Sales (Region, Amount) values ('North', 30), ('South', 20), ('North', 10);";
                command.ExecuteNonQuery();
            }
            // The result is the whole "Data Source=..." string, so callers that need the bare file
            // path strip that prefix.
            return connectionString;
        }
    }
}
