/*
 * Runs the dblink source plugin end to end through the test host against live PostgreSQL and
 * MySQL-family servers. Seed rebuilds a small schema of customers, orders and order_lines over a
 * direct provider connection and inserts fixed rows. It then upserts the plugin source and waits
 * for it to connect, so every test starts from the same known counts. The tests read published
 * values, browse the catalog, or run commands and routines through the returned adapter, and
 * compare the JSON results exactly. A test that switches provider disposes the host first, so the
 * "db" source can be seeded again.
 */
using System.Data.Common;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using MySqlConnector;
using Norrelio.ViewModels;
using Npgsql;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>
/// Part 018, DbLink, run through the host against PostgreSQL and MariaDB on 127.0.0.1 (user and
/// database dblink / dblink_test, made by .ci/test). Each test seeds the same schema afresh.
/// </summary>
public sealed class DbLinkTests : HostTests
{
    /// <summary>
    /// Seed uses these strings for its direct connection and Source uses them for the plugin.
    /// Test_connection swaps "=dblink;" in them to build a failing variant, and the editor test
    /// compares a saved string against PgConnection.
    /// </summary>
    private const string PgConnection = "Host=127.0.0.1;Port=5432;Database=dblink_test;Username=dblink;Password=dblink";
    private const string MyConnection = "Server=127.0.0.1;Port=3306;Database=dblink_test;Uid=dblink;Pwd=dblink";

    /// <summary>
    /// The drops come first, so seeding again after an earlier test starts from empty tables.
    /// order_lines has only a two-column key, which the update and delete tests use to check
    /// rejection. order_total sums one customer's order amounts: for customer 1 that is 10.5 + 4.5
    /// = 15.00.
    /// </summary>
    private static readonly string[] PgSeed =
    [
        "DROP TABLE IF EXISTS orders, customers, order_lines",
        "DROP FUNCTION IF EXISTS order_total",
        "CREATE TABLE order_lines (order_id int, line int, qty int, PRIMARY KEY (order_id, line))",
        "CREATE TABLE customers (id serial PRIMARY KEY, name text NOT NULL)",
        "CREATE TABLE orders (id serial PRIMARY KEY, customer_id int REFERENCES customers(id), amount numeric(20,2), note text)",
        "CREATE FUNCTION order_total(cust int) RETURNS numeric LANGUAGE sql AS $$ SELECT coalesce(sum(amount), 0) FROM orders WHERE customer_id = cust $$",
    ];

    /// <summary>
    /// MySQL uses procedures instead of a function: one with an IN parameter, one with only an OUT
    /// parameter, and one that returns a row set and also sets an OUT value. These match the three
    /// result shapes the routine test asserts.
    /// </summary>
    private static readonly string[] MySeed =
    [
        "DROP TABLE IF EXISTS orders, customers, order_lines",
        "DROP PROCEDURE IF EXISTS add_customer",
        "DROP PROCEDURE IF EXISTS count_customers",
        "DROP PROCEDURE IF EXISTS first_customer",
        "CREATE TABLE order_lines (order_id int, line int, qty int, PRIMARY KEY (order_id, line))",
        "CREATE TABLE customers (id int AUTO_INCREMENT PRIMARY KEY, name varchar(100) NOT NULL)",
        "CREATE TABLE orders (id int AUTO_INCREMENT PRIMARY KEY, customer_id int, amount decimal(20,2), note LONGTEXT, FOREIGN KEY (customer_id) REFERENCES customers(id))",
        "CREATE PROCEDURE add_customer(IN n varchar(100)) INSERT INTO customers (name) VALUES (n)",
        "CREATE PROCEDURE count_customers(OUT n int) SELECT count(*) INTO n FROM customers",
        "CREATE PROCEDURE first_customer(OUT n int) BEGIN SELECT name FROM customers WHERE id = 1; SELECT count(*) INTO n FROM customers; END",
    ];

    /// <summary>
    /// Opens a direct ADO.NET connection for the chosen provider and runs the seed script. It
    /// inserts three customers and three orders, then registers the plugin source and blocks until
    /// it reports Connected. The tests drive the adapter it returns.
    /// </summary>
    private async Task<ISourceAdapter> Seed(string provider)
    {
        await using DbConnection db = provider == "PostgreSQL" ? new NpgsqlConnection(PgConnection) : new MySqlConnection(MyConnection);
        await db.OpenAsync();
        // Local helper that binds values by position as @p0, @p1 and so on. The insert statements
        // below refer to them by those names.
        async Task Exec(string sql, params object[] values)
        {
            await using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            for (var i = 0; i < values.Length; i++)
            {
                var p = cmd.CreateParameter();
                (p.ParameterName, p.Value) = ($"@p{i}", values[i]);
                cmd.Parameters.Add(p);
            }
            await cmd.ExecuteNonQueryAsync();
        }
        // Runs the seed statements in array order. The drops must run before the creates, and
        // customers must exist before orders because of the foreign key.
        foreach (var sql in provider == "PostgreSQL" ? PgSeed : MySeed) await Exec(sql);
        // Auto-numbered keys give these customers ids 1, 2 and 3. The later update, delete and
        // routine assertions address them by those numbers.
        foreach (var name in new[] { "Ada", "Bob", "Cy" }) await Exec("INSERT INTO customers (name) VALUES (@p0)", name);
        // Customer 1 gets two orders totalling 15.00 and customer 2 gets one of 7. That leaves 3
        // rows in orders and 3 in customers.
        foreach (var (customer, amount, note) in new[] { (1, 10.5m, "first"), (1, 4.5m, "second"), (2, 7m, "third") })
            await Exec("INSERT INTO orders (customer_id, amount, note) VALUES (@p0, @p1, @p2)", customer, amount, note);
        // Refreshes table statistics after the inserts. The discovery test expects row counts of
        // exactly 3, 0 and 3.
        await Exec(provider == "PostgreSQL" ? "ANALYZE customers, orders, order_lines" : "ANALYZE TABLE customers, orders, order_lines");
        var adapter = await _host.UpsertAsync(Source(provider));
        _host.WaitForState("db", SourceConnectionState.Connected);
        return adapter;
    }

    /// <summary>
    /// Builds the "db" source definition. With MaxRowsPerQuery "2", the discovery test expects only
    /// 2 of the 3 orders in the table value. SchemaFilter picks the schema that prefixes table and
    /// routine item ids.
    /// </summary>
    private static SourceDto Source(string provider, string? connection = null) => new()
    {
        Name = "db", SourceType = "norrelio.plugin.dblink",
        Settings =
        {
            ["DbProvider"] = provider,
            ["ConnectionString"] = connection ?? (provider == "PostgreSQL" ? PgConnection : MyConnection),
            ["SchemaFilter"] = provider == "PostgreSQL" ? "public" : "dblink_test",
            ["MaxRowsPerQuery"] = "2",
            ["PollIntervalSeconds"] = "5",
        },
    };

    /// <summary>
    /// Gives the schema name that forms part of item ids such as dblink:table:public_orders or
    /// dblink:sp:dblink_test_add_customer.
    /// </summary>
    private static string Schema(string provider) => provider == "PostgreSQL" ? "public" : "dblink_test";

    /// <summary>
    /// Turns name/value tuples into command parameters whose keys ignore case. A repeated name
    /// makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, SourceValueData> Args(params (string Name, object Value)[] args) =>
        args.ToDictionary(a => a.Name, a => SourceValueData.FromObject(a.Value), StringComparer.OrdinalIgnoreCase);

    [Theory]
    [InlineData("PostgreSQL")]
    [InlineData("MySQL")]
    public async Task Test_connection_opens_and_selects(string provider)
    {
        // The outer await gets the adapter from UpsertAsync and the inner await runs its
        // connection test. Any error text becomes the assertion message.
        var ok = await (await _host.UpsertAsync(Source(provider))).TestConnectionAsync();
        Assert.True(ok.Success, ok.Error);
        // The replacement hits only the user-name pair (Username=dblink; or Uid=dblink;). The
        // database value ends in "_test;" and the password has no trailing semicolon, so neither
        // matches. The connection then fails on a wrong user.
        var bad = await (await _host.UpsertAsync(Source(provider, (provider == "PostgreSQL" ? PgConnection : MyConnection).Replace("=dblink;", "=wrong;")))).TestConnectionAsync();
        Assert.False(bad.Success);
    }

    /// <summary>
    /// Port 1 and a two-second timeout make these connections fail fast. The test checks only that
    /// each error comes from that provider's own client, matched by "SQL Server" or the "ORA-"
    /// prefix.
    /// </summary>
    [Theory]
    [InlineData("MSSQL", "Server=127.0.0.1,1;Database=x;User Id=sa;Password=p;Connect Timeout=2", "SQL Server")]
    [InlineData("Oracle", "Data Source=127.0.0.1:1/ORCL;User Id=s;Password=p;Connection Timeout=2", "ORA-")]
    public async Task Mssql_and_oracle_load_their_provider(string provider, string connection, string providerError)
    {
        var source = Source(provider, connection);
        // The source is stored disabled. The assertion uses only the result of the explicit
        // TestConnectionAsync call.
        source.Enabled = false;
        Assert.Contains(providerError, (await (await _host.UpsertAsync(source)).TestConnectionAsync()).Error);
    }

    [Theory]
    [InlineData("PostgreSQL")]
    [InlineData("MySQL")]
    public async Task Discovery_publishes_tables_rows_counts_and_routines(string provider)
    {
        var adapter = await Seed(provider);
        // dblink:tables holds a JSON array with one entry per table, each carrying Name and
        // RowCount.
        var tables = JsonDocument.Parse(_host.WaitForValue("db", "dblink:tables").Value.JsonValue!).RootElement;
        // Sorting by name keeps the comparison independent of publish order. The empty order_lines
        // table must report 0.
        Assert.Equal([("customers", 3L), ("order_lines", 0L), ("orders", 3L)], tables.EnumerateArray().Select(t => (t.GetProperty("Name").GetString()!, t.GetProperty("RowCount").GetInt64())).OrderBy(t => t.Item1));
        // Table item ids join schema and table with an underscore. Adding ":count" names that
        // table's row count.
        var orders = $"dblink:table:{Schema(provider)}_orders";
        Assert.Equal(3L, _host.WaitForValue("db", orders + ":count").Value.Int64Value);
        // Three orders exist, but the table value must hold 2 rows, matching MaxRowsPerQuery.
        Assert.Equal(2, JsonDocument.Parse(_host.WaitForValue("db", orders).Value.JsonValue!).RootElement.GetArrayLength());
        // The routine list is matched on parameter names: cust for the PostgreSQL function, n for
        // the MySQL procedures.
        Assert.Contains(provider == "PostgreSQL" ? "\"Parameters\":\"cust\"" : "\"Parameters\":\"n\"", _host.WaitForValue("db", "dblink:storedprocs").Value.JsonValue);
        // A direct read of the count item must agree with the published count of 3.
        Assert.Equal(3L, (await adapter.ReadAsync(new SourceReadRequest { ItemId = orders + ":count" })).ItemValue!.Value.Int64Value);
        var catalog = (await adapter.BrowseCatalogAsync(false))!.Items.Select(i => i.Id).ToList();
        Assert.Contains($"dblink:table:{Schema(provider)}_customers", catalog);
        Assert.Contains("dblink:cmd:query", catalog);
    }

    [Theory]
    [InlineData("PostgreSQL")]
    [InlineData("MySQL")]
    public async Task Rows_are_inserted_updated_and_deleted_by_primary_key(string provider)
    {
        var adapter = await Seed(provider);
        // Run sends a command item with tuple parameters. Names reads the customer names back in
        // id order as JSON.
        Task<SourceCommandResult> Run(string command, params (string, object)[] args) =>
            adapter.ExecuteAsync(new SourceCommandRequest { ItemId = command, Parameters = Args(args) });
        async Task<string> Names() => (await Run("dblink:cmd:query", ("Sql", "SELECT name FROM customers ORDER BY id"))).ResultValue!.JsonValue!;

        // Insert takes the table plus column values. Update and delete locate the row by the
        // primary-key value among the parameters: id 2 is renamed and id 3 is removed.
        Assert.True((await Run("dblink:cmd:insert", ("Table", "customers"), ("name", "Dee"))).Success);
        Assert.True((await Run("dblink:cmd:update", ("Table", "customers"), ("id", 2), ("name", "Bobby"))).Success);
        Assert.True((await Run("dblink:cmd:delete", ("Table", "customers"), ("id", 3))).Success);
        // Writing an object with Action, Table and Data to the dblink:tables item must perform the
        // same kind of update as the command form, here on id 1.
        var write = await adapter.WriteAsync(new SourceWriteRequest { ItemId = "dblink:tables", Value = SourceValueData.FromJson("{\"Action\":\"UPDATE\",\"Table\":\"customers\",\"Data\":{\"id\":1,\"name\":\"Ada L\"}}") });
        Assert.True(write.Success, write.Error);
        // After one insert, two renames and one delete, ids 1, 2 and 4 remain in that order.
        Assert.Equal("[{\"name\":\"Ada L\"},{\"name\":\"Bobby\"},{\"name\":\"Dee\"}]", await Names());
        // A decimal column keeps every digit of the amount.
        Assert.True((await Run("dblink:cmd:insert", ("Table", "orders"), ("customer_id", 1), ("amount", "123456789012345678.91"))).Success);
        // The three seeded orders make the new row id 4. The amount goes in as a string and must
        // come back as a JSON number with all 20 digits, more than a double can hold exactly.
        Assert.Equal("[{\"amount\":123456789012345678.91}]", (await Run("dblink:cmd:query", ("Sql", "SELECT amount FROM orders WHERE id = 4"))).ResultValue!.JsonValue);

        // Update and delete without the key column must fail. So must order_lines when given only
        // one of its two key columns, and an insert into an unknown table.
        Assert.False((await Run("dblink:cmd:update", ("Table", "customers"), ("name", "x"))).Success);
        Assert.False((await Run("dblink:cmd:delete", ("Table", "customers"))).Success);
        Assert.False((await Run("dblink:cmd:update", ("Table", "order_lines"), ("order_id", 1), ("qty", 5))).Success);
        Assert.False((await Run("dblink:cmd:delete", ("Table", "order_lines"), ("line", 1))).Success);
        Assert.False((await Run("dblink:cmd:insert", ("Table", "nope"), ("name", "x"))).Success);
    }

    [Fact]
    public async Task Queries_run_selects_only()
    {
        var adapter = await Seed("PostgreSQL");
        var select = await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:cmd:query", Parameters = Args(("Sql", "SELECT count(*) AS n FROM orders")) });
        Assert.Equal("[{\"n\":3}]", select.ResultValue!.JsonValue);
        // Each statement must be refused: two data-changing statements, a lowercase drop with
        // leading spaces, and a SELECT followed by a second statement.
        foreach (var sql in new[] { "DELETE FROM orders", "UPDATE orders SET amount = 0", "  drop table orders", "SELECT 1; DELETE FROM orders" })
            Assert.False((await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:cmd:query", Parameters = Args(("Sql", sql)) })).Success, sql);
        // The count still reads 3, so none of the refused statements changed data.
        Assert.Equal("[{\"n\":3}]", (await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:cmd:query", Parameters = Args(("Sql", "SELECT count(*) AS n FROM orders")) })).ResultValue!.JsonValue);
        // A ';' inside a string literal and a single trailing ';' are accepted, and the literal
        // comes back intact.
        Assert.Equal("[{\"s\":\";\"}]", (await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:cmd:query", Parameters = Args(("Sql", "SELECT ';' AS s;")) })).ResultValue!.JsonValue);

        // A ';' after a quote in the database's own string and comment forms still ends the statement.
        foreach (var (provider, sql) in new[] { ("PostgreSQL", "SELECT E'it\\'s'; DELETE FROM orders"), ("PostgreSQL", "SELECT $$it's$$; DELETE FROM orders"),
                     ("MySQL", "SELECT 'it\\'s'; DELETE FROM orders"), ("MySQL", "SELECT 1 # it's\n; DELETE FROM orders") })
        {
            // The host is disposed so the "db" source can be upserted again for this case's
            // provider. In E'it\'s' the backslash escapes the quote, and in $$it's$$ the
            // apostrophe sits inside dollar quotes. In the MySQL # comment the apostrophe runs
            // only to the newline. In every case the ';' after it starts a second statement.
            await _host.DisposeAsync();
            adapter = await Seed(provider);
            // The query must be refused, and the count afterwards must still be 3, showing the
            // DELETE never ran.
            Assert.False((await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:cmd:query", Parameters = Args(("Sql", sql)) })).Success, sql);
            Assert.Equal("[{\"n\":3}]", (await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:cmd:query", Parameters = Args(("Sql", "SELECT count(*) AS n FROM orders")) })).ResultValue!.JsonValue);
        }
    }

    [Fact]
    public async Task Routines_run_with_their_parameters()
    {
        var pg = await Seed("PostgreSQL");
        // The routine item id is dblink:sp: plus schema, underscore and routine name. The argument
        // key matches the function's parameter name.
        var total = await pg.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:sp:public_order_total", Parameters = Args(("cust", 1)) });
        Assert.True(total.Success, total.Error);
        // Customer 1's orders, 10.5 and 4.5, sum to 15.00 with the numeric scale kept. The column
        // is named after the function.
        Assert.Equal("[{\"order_total\":15.00}]", total.ResultValue!.JsonValue);

        // Disposing the host frees the "db" name so Seed can register the source again for MySQL.
        await _host.DisposeAsync();
        var my = await Seed("MySQL");
        // This adds a fourth customer, who gets id 4; the query below reads it back by that id.
        Assert.True((await my.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:sp:dblink_test_add_customer", Parameters = Args(("n", "Eve")) })).Success);
        var names = await my.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:cmd:query", Parameters = Args(("Sql", "SELECT name FROM customers WHERE id = 4")) });
        Assert.Equal("[{\"name\":\"Eve\"}]", names.ResultValue!.JsonValue);
        // An output parameter is bound without a value from the caller and comes back in the result.
        var count = await my.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:sp:dblink_test_count_customers" });
        Assert.True(count.Success, count.Error);
        // An output-only result is a JSON object keyed by parameter name rather than an array. 4
        // counts the three seeded customers plus the one just added.
        Assert.Equal("{\"n\":4}", count.ResultValue!.JsonValue);
        // Rows and output parameters together come back side by side.
        var first = await my.ExecuteAsync(new SourceCommandRequest { ItemId = "dblink:sp:dblink_test_first_customer" });
        // When a call returns both rows and outputs, they come back as "rows" and "outputs". Id 1
        // is still the first seeded customer.
        Assert.Equal("{\"rows\":[{\"name\":\"Ada\"}],\"outputs\":{\"n\":4}}", first.ResultValue!.JsonValue);
    }

    [Fact]
    public async Task Editor_save_upserts_a_source_that_connects()
    {
        // Gets the editor view model from the dblink plugin; a null definition means a new source.
        var vm = (DbLinkSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.dblink").CreateEditorViewModel(_host.Host, null)!;
        (vm.Name, vm.DbProvider, vm.Host, vm.Port, vm.Database, vm.Username, vm.Password, vm.SchemaFilter) =
            ("db", "PostgreSQL", "127.0.0.1", "5432", "dblink_test", "dblink", "dblink", "public");
        // Saving builds the connection string from the separate fields. It must equal
        // PgConnection, ignoring case, and the saved source must reach Connected.
        await vm.SaveCommand.ExecuteAsync(null);
        _host.WaitForState("db", SourceConnectionState.Connected);
        Assert.Equal(PgConnection, _host.Host.Sources.GetDefinitions().Single().Settings["ConnectionString"], ignoreCase: true);

        // MSSQL and Oracle take port and database in their own forms, and load them back.
        foreach (var (provider, port, written) in new[] { ("MSSQL", "1433", "Server=127.0.0.1,1433;Database=d"), ("Oracle", "1521", "Data Source=127.0.0.1:1521/d") })
        {
            // MSSQL writes host and port as "host,port", and Oracle writes "host:port/database".
            // These sources are saved disabled. A fresh editor opened on the saved definition must
            // split the string back into host, port and database.
            var other = (DbLinkSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.dblink").CreateEditorViewModel(_host.Host, null)!;
            (other.Name, other.Enabled, other.DbProvider, other.Host, other.Port, other.Database) = (provider, false, provider, "127.0.0.1", port, "d");
            await other.SaveCommand.ExecuteAsync(null);
            var saved = _host.Host.Sources.GetDefinitions().Single(d => d.Name == provider);
            Assert.StartsWith(written, saved.Settings["ConnectionString"]);
            var loaded = (DbLinkSourceEditorViewModel)_host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.dblink").CreateEditorViewModel(_host.Host, saved)!;
            Assert.Equal(("127.0.0.1", port, "d"), (loaded.Host, loaded.Port, loaded.Database));
        }
    }

}
