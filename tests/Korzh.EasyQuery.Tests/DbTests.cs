using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.DbGates;
using Korzh.EasyQuery.Services;
using Microsoft.Data.Sqlite;
using MySql.Data.MySqlClient;
using Npgsql;
using Xunit;

public class DbTests
{
    static DbTests()
    {
        foreach (var gate in new[] { typeof(SqLiteGate), typeof(NpgSqlGate), typeof(MySqlGate), typeof(OdbcGate), typeof(SqlServerGate) })
            DbGate.Register(gate);
    }

    static readonly string[] Schema =
    {
        "CREATE TABLE {0}customers (id INTEGER NOT NULL PRIMARY KEY, name VARCHAR(50) NOT NULL, country VARCHAR(20) NOT NULL)",
        "CREATE TABLE {0}orders (id INTEGER NOT NULL PRIMARY KEY, customer_id INTEGER NOT NULL, amount DECIMAL(10,2) NOT NULL, " +
            "FOREIGN KEY (customer_id) REFERENCES {0}customers (id))",
        "INSERT INTO {0}customers VALUES (1, 'Ann', 'UK'), (2, 'Bob', 'UK'), (3, 'Cid', 'US')",
        "INSERT INTO {0}orders VALUES (1, 1, 10), (2, 1, 15.5), (3, 2, 7), (4, 3, 100)",
    };

    static void Exec(DbConnection connection, string sql)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }

    static DbModel LoadModel(DbConnection connection, string prefix, params string[] schemas)
    {
        if (connection.State != System.Data.ConnectionState.Open) connection.Open();
        foreach (var sql in Schema)
            Exec(connection, string.Format(sql, prefix));
        var model = new DbModel();
        var options = new DbConnectionModelLoaderOptions();
        if (schemas.Length > 0) options.UseSchemas(schemas);
        model.LoadFromConnection(connection, options);
        return model;
    }

    /// <summary>
    /// UK customers' order sums by name: a condition, a column of the linked table, a sum per group, a sort.
    /// </summary>
    static DbQuery MakeQuery(DbModel model)
    {
        var query = (DbQuery)model.CreateQuery();
        var country = AttrByCaption(model, "Country");
        var name = AttrByCaption(model, "Name");
        var amount = AttrByCaption(model, "Amount");
        query.Root.Conditions.Add(query.CreateSimpleCondition(country.ID, "Equal", "UK"));
        query.AddSimpleColumn(name.ID, "Name", SortDirection.Ascending);
        var sum = query.CreateColumn();
        sum.Expr = query.CreateAggrFuncExpr("SUM", query.CreateEntityAttrExpr(amount.ID));
        sum.Caption = "Total";
        query.Columns.Add(sum);
        return query;
    }

    static EntityAttr AttrByCaption(DataModel model, string caption)
    {
        return model.EntityRoot.FindAttribute(attr => attr.Caption == caption);
    }

    static List<string> Run(DbConnection connection, DbQuery query, string extraColumns = "")
    {
        var builder = new SqlQueryBuilder(query);
        builder.Formats.SetDefaultFormats(DbGateFormat(connection));
        Assert.True(builder.BuildSQLEx(extraColumns, ""));
        var rows = new List<string>();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = builder.Result.SQL;
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    rows.Add(reader.GetValue(0) + "=" + Convert.ToDecimal(reader.GetValue(1)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
        }
        return rows;
    }

    static FormatType DbGateFormat(DbConnection connection)
    {
        if (connection is NpgsqlConnection) return FormatType.PostgreSql;
        if (connection is OdbcConnection) return FormatType.Universal;
        return FormatType.MySql;
    }

    static void CheckModelAndQuery(DbConnection connection, string prefix, params string[] schemas)
    {
        var model = LoadModel(connection, prefix, schemas);
        model.ID = "shop";
        Assert.Equal(new[] { "Customer", "Order" }, model.EntityRoot.SubEntities.Select(e => e.Name).OrderBy(n => n).ToArray());
        Assert.Single(model.Links);
        Assert.NotNull(AttrByCaption(model, "Amount"));
        Assert.False(AttrByCaption(model, "Id").UseInResult);
        Assert.IsType<SqlListValueEditor>(model.EntityRoot.FindAttribute(attr => attr.Expr == "customer_id").DefaultEditor);

        // the model file keeps its DBParams, tables, links and operators' tables
        model.DbParams.ConnectionString = "cs";
        model.DbParams.GateClass = "gate";
        ((DbOperator)model.Operators.FindByID("Equal")).Tables.Add(model.Tables.FindByAlias("customers"));
        var xml = model.SaveToXmlString();
        var fromXml = new DbModel();
        fromXml.LoadFromXmlString(xml);
        Assert.Equal("cs", fromXml.DbParams.ConnectionString);
        Assert.Single(((DbOperator)fromXml.Operators.FindByID("Equal")).Tables);
        Assert.Equal(2, fromXml.Tables.Count);
        Assert.Single(fromXml.Links);
        Assert.Equal(xml, fromXml.SaveToXmlString());
        var json = model.SaveToJsonStringAsync().Result;
        var fromJson = new DbModel();
        fromJson.LoadFromJsonStringAsync(json).Wait();
        Assert.Equal(json, fromJson.SaveToJsonStringAsync().Result);

        Assert.Equal(new[] { "Ann=25.5", "Bob=7.0" }, Run(connection, MakeQuery(fromXml)));

        // every column hidden: the extra columns alone make the select list
        var extra = MakeQuery(fromXml);
        foreach (var column in extra.Columns) column.IsHidden = true;
        Assert.Equal(new[] { "3=32.5" }, Run(connection, extra, "COUNT(*), SUM(orders.amount)"));
    }

    [Fact]
    public void SqliteModelAndQuery()
    {
        var file = System.IO.Path.GetTempFileName();
        try
        {
            using (var connection = new SqliteConnection("Data Source=" + file))
                CheckModelAndQuery(connection, "");
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            File.Delete(file);
        }
    }

    static string Env(string name, string fallback)
    {
        return Environment.GetEnvironmentVariable(name) ?? fallback;
    }

    // Each target gets its own database, as the two targets' tests may run at once.
#if NETCOREAPP
    const string DbName = "eqtest";
#else
    const string DbName = "eqtest_net48";
#endif

    /// <summary>
    /// A fresh database DbName on the server of the given connection string, and a connection to it.
    /// </summary>
    static T FreshDatabase<T>(string connectionString, Func<string, T> create) where T : DbConnection
    {
        using (var admin = create(connectionString))
        {
            admin.Open();
            Exec(admin, "DROP DATABASE IF EXISTS " + DbName);
            Exec(admin, "CREATE DATABASE " + DbName);
        }
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        builder["Database"] = DbName;
        return create(builder.ConnectionString);
    }

    [Fact]
    public void PostgresModelAndQuery()
    {
        var cs = Env("TEST_POSTGRES", "Host=127.0.0.1;Port=55432;Username=postgres;Database=test");
        using (var connection = FreshDatabase(cs, c => new NpgsqlConnection(c)))
        {
            CheckModelAndQuery(connection, "");

            // a table's fields: a column named as another table's foreign key is no key, and double
            // precision and timestamp with time zone columns are typed
            Exec(connection, "CREATE TABLE visits (id INTEGER NOT NULL PRIMARY KEY, customer_id INTEGER NOT NULL, " +
                "length DOUBLE PRECISION NOT NULL, since TIMESTAMP WITH TIME ZONE NOT NULL)");
            DbGate fieldsGate = new NpgSqlGate();
            fieldsGate.Connection = connection;
            var fields = fieldsGate.GetFields(DbName, "", "visits");
            Assert.Equal(new[] { "id" }, fields.Where(field => field.IsKey).Select(field => field.Name).ToArray());
            Assert.Equal(DataType.Float, fields.Single(field => field.Name == "length").FieldType);
            Assert.Equal(DataType.DateTime, fields.Single(field => field.Name == "since").FieldType);
        }
        NpgsqlConnection.ClearAllPools();

        // a model that asks for a login: the gate asks its handler for the user
        var builder = new DbConnectionStringBuilder { ConnectionString = cs };
        var user = builder["Username"].ToString();
        builder.Remove("Username");
        var gate = new NpgSqlGate { ConnectionString = builder.ConnectionString, LoginPrompt = true };
        gate.LoginRequest += (sender, e) => e.UserID = user;
        Assert.Contains(gate.GetDatabases(), db => db.Name == DbName);
    }

    [Fact]
    public void MariaDbModelAndQuery()
    {
        var cs = Env("TEST_MARIADB", "Server=127.0.0.1;Port=53306;Uid=test;Pwd=test;Database=test");
        using (var connection = FreshDatabase(cs, c => new MySqlConnection(c)))
        {
            CheckModelAndQuery(connection, "");

            // three links to customers, the last two on the same column: one alias per column
            Exec(connection, "CREATE TABLE notes (id INTEGER NOT NULL PRIMARY KEY, author_id INTEGER NOT NULL, reader_id INTEGER NOT NULL, " +
                "FOREIGN KEY (author_id) REFERENCES customers (id), FOREIGN KEY (reader_id) REFERENCES customers (id), " +
                "FOREIGN KEY (reader_id) REFERENCES customers (id))");
            var model = new DbModel();
            model.LoadFromConnection(connection, new DbConnectionModelLoaderOptions());
            Assert.Equal(4, model.Tables.Count);

            // a value list read twice over the same connection
            var resolver = new SqlValueListResolver(() => connection, null);
            var countries = new SqlListValueEditor("countries", "SELECT DISTINCT country FROM customers ORDER BY 1");
            for (var i = 0; i < 2; i++)
            {
                Assert.True(resolver.TryGetValues(countries, out var values));
                Assert.Equal(new[] { "UK", "US" }, values.Select(item => item.id).ToArray());
            }

            // a row with a NULL time of day
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT CAST(NULL AS TIME)";
                using (var reader = command.ExecuteReader())
                {
                    var result = new GdtDbResultSet(null);
                    result.AddColumn("t", "t", reader.GetFieldType(0));
                    reader.Read();
                    result.AddRow(reader);
                    Assert.Equal(DBNull.Value, Assert.Single(result.Rows).C[0].V);
                }
            }
        }

        // a gate connected to another database gives the links of the database asked for
        var gate = new MySqlGate { ConnectionString = cs };
        Assert.Contains(gate.GetLinks(DbName, ""), link => link.Table1Name == "orders");
        gate.Connection.Dispose();
    }

    [Fact]
    public void OdbcModelAndQuery()
    {
        var file = System.IO.Path.GetTempFileName();
        try
        {
            using (var connection = new OdbcConnection("Driver=SQLite3;Database=" + file))
                CheckModelAndQuery(connection, "");
        }
        finally
        {
            File.Delete(file);
        }
    }

    static string SqliteFile()
    {
        var file = System.IO.Path.GetTempFileName();
        using (var connection = new SqliteConnection("Data Source=" + file))
        {
            connection.Open();
            foreach (var sql in Schema)
                Exec(connection, string.Format(sql, ""));
        }
        SqliteConnection.ClearAllPools();
        return file;
    }

    [Fact]
    public void SqlServerAndOracleDialects()
    {
        var model = new DbModel();
        using (var connection = new SqliteConnection("Data Source=:memory:"))
            model = LoadModel(connection, "");
        var expected = new Dictionary<FormatType, string>
        {
            [FormatType.MsSqlServer] = "SELECT [customers].[name] AS Name, SUM([orders].[amount]) AS Total FROM ([customers] AS [customers] " +
                "INNER JOIN [orders] AS [orders] ON ([orders].[customer_id] = [customers].[id] )) WHERE ( [customers].[country] = 'UK' ) " +
                "GROUP BY [customers].[name] ORDER BY [customers].[name] OFFSET 10 ROWS FETCH NEXT 5 ROWS ONLY",
            [FormatType.Oracle] = "SELECT \"customers\".\"name\" AS Name, SUM(\"orders\".\"amount\") AS Total FROM \"customers\" \"customers\", " +
                "\"orders\" \"orders\" WHERE (\"orders\".\"customer_id\" = \"customers\".\"id\" ) AND ( \"customers\".\"country\" = 'UK' ) " +
                "GROUP BY \"customers\".\"name\" ORDER BY \"customers\".\"name\"",
        };
        foreach (var pair in expected)
        {
            var builder = new SqlQueryBuilder(MakeQuery(model));
            builder.Formats.SetDefaultFormats(pair.Key);
            builder.Formats.AlwaysQuote = true;
            builder.Options.Offset = 10;
            builder.Options.Limit = 5;
            Assert.True(builder.Build());
            Assert.Equal(pair.Value, System.Text.RegularExpressions.Regex.Replace(builder.Result.SQL, @"\s+", " ").Trim());
        }

        // legacy paging without a row limit keeps the sort
        var legacy = new SqlQueryBuilder(MakeQuery(model));
        legacy.Formats.SetDefaultFormats(FormatType.MsSqlServer);
        legacy.Formats.LegacyPaging = true;
        Assert.True(legacy.Build());
        Assert.EndsWith("ORDER BY customers.name", legacy.Result.SQL.Trim());

        // a sub-query rendered without extras
        var subQuery = new QueryExpr(model) { Query = MakeQuery(model) };
        Assert.StartsWith("SELECT customersSQ1.name, SUM(ordersSQ1.amount)", subQuery.GetSqlExpr(new SqlFormats()));

        // a custom SQL column made with no SQL uses no table
        var custom = MakeQuery(model);
        custom.Columns.Add(custom.CreateColumn(new CustomSqlColumnDescriptor("")));
        Assert.Equal(2, custom.GetUsedTables().Count);

        // a switched link stays in both tables' links
        var link = model.Links[0];
        link.SwitchTables();
        Assert.All(new[] { link.Table1, link.Table2 }, table => Assert.Contains(link, table.Links));
    }

    [Fact]
    public void LazyCrossJoinAndCutAliases()
    {
        using (var connection = new SqliteConnection("Data Source=:memory:"))
        {
            // no link between the tables: a cross join, its ON clause left out under lazy joins
            var model = LoadModel(connection, "");
            model.Links.Clear();
            var query = MakeQuery(model);
            query.NoPathResolution = NoPathResolution.AddCrossJoins;
            query.Options.LazyJoins = true;
            Assert.Equal(new[] { "Ann=132.5", "Bob=132.5" }, Run(connection, query));

            // two captions alike in their first 28 characters get two Oracle aliases
            foreach (var column in query.Columns)
                column.Caption = "CustomerNameWrittenInTheLongForm";
            var builder = new SqlQueryBuilder(query);
            builder.Formats.SetDefaultFormats(FormatType.Oracle);
            Assert.True(builder.Build());
            Assert.Equal(new[] { "CustomerNameWrittenInTheLong", "CustomerNameWrittenInTheLon2" }, query.Columns.Select(c => c.Alias));
        }
    }

    [Fact]
    public void AutoOuterJoinsLeaveModelLinks()
    {
        using (var connection = new SqliteConnection("Data Source=:memory:"))
        {
            // orders outer joined to customers, items inner joined to orders: the build joins items outer too
            LoadModel(connection, "");
            Exec(connection, "CREATE TABLE items (id INTEGER NOT NULL PRIMARY KEY, order_id INTEGER NOT NULL, FOREIGN KEY (order_id) REFERENCES orders (id))");
            var model = new DbModel();
            model.LoadFromConnection(connection, new DbConnectionModelLoaderOptions());
            var orders = model.Links.First(link => link.ContainsTable(model.Tables.FindByAlias("customers")));
            orders.LinkType = TableLinkType.Left;
            var query = MakeQuery(model);
            query.AddSimpleColumn(model.EntityRoot.FindAttribute(attr => attr.Expr == "order_id").ID, "Order");
            var builder = new SqlQueryBuilder(query);
            builder.Formats.AutoOuterJoins = true;
            Assert.True(builder.Build());
            Assert.DoesNotContain("INNER", builder.Result.SQL);

            // the model's link stays inner for later queries
            Assert.All(model.Links.Where(link => link != orders), link => Assert.Equal(TableLinkType.Inner, link.LinkType));
        }
    }

    [Fact]
    public void FormatsSwitchCompareAndRoundTrip()
    {
        var switched = new SqlFormats(FormatType.Oracle);
        switched.SetDefaultFormats(FormatType.MySql);
        Assert.Equal("@", switched.ParameterPrefix);
        Assert.Equal(0, switched.MaxIdentLen);
        Assert.NotEqual(new SqlFormats(FormatType.MySql), new SqlFormats(FormatType.MySql) { UseAsInFrom = false });

        var oracle = new SqlFormats(FormatType.Oracle);
        var xml = new StringWriter();
        using (var writer = System.Xml.XmlWriter.Create(xml))
            oracle.SaveToXmlWriter(writer, "Formats");
        var loaded = new SqlFormats();
        using (var reader = System.Xml.XmlReader.Create(new StringReader(xml.ToString())))
        {
            reader.MoveToContent();
            loaded.LoadFromXmlReader(reader);
        }
        Assert.Equal(oracle, loaded);

        // a query's XML keeps its formats beside its options
        Assert.Contains("<Formats", new DbModel().CreateQuery().SaveToXmlString(QueryReadWriteOptions.All));
    }

    [Fact]
    public void OffsetDateColumnAndModelFileWithoutDbParams()
    {
        var model = new DbModel();
        using (var connection = new SqliteConnection("Data Source=:memory:"))
        {
            connection.Open();
            Exec(connection, "CREATE TABLE visits (id INTEGER NOT NULL PRIMARY KEY, since DATETIMEOFFSET NOT NULL, length DOUBLE PRECISION NOT NULL)");
            model.LoadFromConnection(connection, new DbConnectionModelLoaderOptions());
        }
        Assert.Equal(DataType.DateTime, model.EntityRoot.FindAttribute(attr => attr.Expr == "since").DataType);
        Assert.Equal(DataType.Float, model.EntityRoot.FindAttribute(attr => attr.Expr == "length").DataType);
        Assert.Equal(DataType.DateTime, SqlUtils.SqlServerTypeToDataType("datetimeoffset"));

        model.DbParams.ConnectionString = "Data Source=visits.db";
        Assert.DoesNotContain("visits.db", model.SaveToXmlString(ModelReadWriteOptions.All & ~ModelReadWriteOptions.DbParams));
    }

    [Fact]
    public void RefusedSqlServerAndOracleConnections()
    {
        var sqlServer = new SqlServerGate { ConnectionString = "Data Source=127.0.0.1,1;Initial Catalog=test;User ID=sa;Password=x;Connect Timeout=5" };
        Assert.Throws<System.Data.SqlClient.SqlException>(() => sqlServer.GetDatabases());
#if NETCOREAPP
        var oracle = new OdpCoreGate { ConnectionString = "Data Source=127.0.0.1:1/test;User Id=test;Password=x;Connection Timeout=5" };
        Assert.Throws<Oracle.ManagedDataAccess.Client.OracleException>(() => oracle.GetDatabases());
#endif
    }

    class ListResolver : SqlValueListResolver
    {
        public ListResolver(Func<DbConnection> connection) : base(connection, null) { }

        public IEnumerable<ListItem> GetList(string sql, ListRequestOptions options) => GetListBySql(sql, options);
    }

    [Fact]
    public void ManagerRunsQueryAndListsValues()
    {
        var file = SqliteFile();
        try
        {
            var options = new EasyQueryOptions(new EmptyServiceProvider());
            Microsoft.AspNetCore.Builder.EasyQueryOptionsExtentionsDb.UseDbConnection<SqliteConnection>(options, "Data Source=" + file);
            Microsoft.AspNetCore.Builder.EasyQueryOptionsExtentionsDb.UseDbConnectionModelLoader(options);
            Microsoft.AspNetCore.Builder.EasyQueryOptionsExtentionsDb.UseSqlFormats(options, formats =>
            {
                formats.SetDefaultFormats(FormatType.MySql);
                formats.SupportPaging = true;
            });
            var manager = new EasyQueryManagerSql(options);
            var query = manager.CreateQuery("shop");
            query.LoadFromJsonString(MakeQuery(manager.Model).SaveToJsonString());
            var result = (GdtDbResultSet)manager.ExecuteQuery();
            Assert.Equal(2, result.RecordCount);
            Assert.Equal(new object[] { "Ann", 25.5m }, new object[] { result.Rows[0].C[0].V, Convert.ToDecimal(result.Rows[0].C[1].V) });

            // HAVING on the sum, built with parameters, one row a page, and the count
            options.BuildWithParameters = true;
            manager.Paging.Enabled = true;
            manager.Paging.PageSize = 1;
            var total = query.CreateSimpleCondition();
            total.BaseExpr = query.CreateAggrFuncExpr("SUM", query.CreateEntityAttrExpr(AttrByCaption(manager.Model, "Amount")));
            total.Operator = manager.Model.Operators.FindByID("GreaterThan");
            total.SetValueExpr(1, new ConstExpr(manager.Model, DataType.Currency, DataKind.Scalar, "5"));
            query.Root.Conditions.Add(total);
            query.Root.Conditions[0].IsParameterized = true;
            manager.Paging.PageIndex = 2;
            result = (GdtDbResultSet)manager.ExecuteQuery();
            Assert.Equal("Bob", Assert.Single(result.Rows).C[0].V);
            Assert.Equal(2, manager.Paging.TotalRecords);

            manager.Model.Editors.Add(new SqlListValueEditor("countries", "SELECT DISTINCT country FROM customers ORDER BY 1"));
            Assert.Equal(new[] { "UK", "US" }, manager.GetValueList("shop", "countries").Select(item => item.id).ToArray());

            // an extra param filters the whole WHERE of the list's SQL, OR and all
            var request = new ListRequestOptions("shop", "countries") { Editor = manager.Model.Editors.FindByID("countries") as ListValueEditor };
            request.ExtraParams = new Dictionary<string, string> { ["country"] = "UK" };
            var list = new ListResolver(manager.GetConnection).GetList("SELECT name FROM customers WHERE id = 1 OR id = 3 ORDER BY 1", request);
            Assert.Equal(new[] { "Ann" }, list.Select(item => item.id).ToArray());
            manager.GetConnection().Dispose();
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            File.Delete(file);
        }
    }
}
