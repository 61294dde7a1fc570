/*
 * Reads a relational database's catalog through ADO.NET and turns it into descriptions of tables,
 * columns, keys, row counts and routines. DiscoverAsync opens one connection from CreateConnection
 * and passes it down. The table list is read first, then each table gets its columns (after its
 * primary keys), foreign keys and a row count, and finally routines are listed and each gets its
 * parameters. Most queries are picked by a lower-cased switch on the provider: Oracle uses its
 * ALL_* views and colon placeholders, the others INFORMATION_SCHEMA. The static helpers at the end
 * turn the collected lists into semicolon-separated name:type strings.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;

namespace Norrelio.Plugin.DbLink.Backend.Schema;

/// <summary>
/// Multi-engine database schema discovery service.
/// Supports PostgreSQL, MySQL, MariaDB, SQL Server, Oracle.
/// Uses ADO.NET DbConnection with dynamic provider loading.
/// </summary>
public sealed class SchemaDiscoveryService
{
    /// <summary>
    /// Holds the provider name, connection string source, schema filter and command timeout that
    /// every method here reads; it is set once in the constructor.
    /// </summary>
    private readonly DbLinkOptions _options;

    public SchemaDiscoveryService(DbLinkOptions options)
    {
        // A null options object is rejected here, so every later method can read _options without
        // checking it.
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Discovers all tables, views, and stored procedures in the database.
    /// </summary>
    public async Task<(List<DbTableInfo> Tables, List<DbStoredProcInfo> StoredProcs)> DiscoverAsync(
        CancellationToken ct)
    {
        // The same open connection is used for both steps below and is disposed when the method
        // returns, whether or not an exception escapes. Tables are discovered before routines.
        await using var connection = CreateConnection();
        await connection.OpenAsync(ct).ConfigureAwait(false);

        var tables = await DiscoverTablesAsync(connection, ct).ConfigureAwait(false);
        var storedProcs = await DiscoverStoredProceduresAsync(connection, ct).ConfigureAwait(false);

        return (tables, storedProcs);
    }

    /// <summary>
    /// Tests database connection without loading schema. Returns success/failure and elapsed time.
    /// </summary>
    public async Task<(bool Success, string? Error, int ElapsedMs)> TestConnectionAsync(CancellationToken ct)
    {
        // The stopwatch starts before the connection is created, so the elapsed time covers
        // provider loading, opening and the probe query. A failure at any of those points is still
        // timed.
        var sw = Stopwatch.StartNew();
        try
        {
            await using var connection = CreateConnection();
            await connection.OpenAsync(ct).ConfigureAwait(false);
            await using var cmd = connection.CreateCommand();
            // Oracle rejects a SELECT without a FROM clause, so it probes against DUAL. Every
            // other provider value sends a bare SELECT 1.
            cmd.CommandText = _options.DbProvider.ToLower() == "oracle" ? "SELECT 1 FROM DUAL" : "SELECT 1";
            // The probe timeout is capped at ten seconds: a configured 30 becomes 10, and a
            // configured 5 stays 5.
            cmd.CommandTimeout = Math.Min(_options.CommandTimeoutSeconds, 10);
            await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            sw.Stop();
            return (true, null, (int)sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Every exception, cancellation included, is reported through the tuple as a failure
            // with its message. Nothing is rethrown to the caller.
            return (false, ex.Message, (int)sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Gets row count estimate for a table (faster than COUNT(*) for large tables).
    /// </summary>
    public async Task<long> GetRowCountAsync(DbConnection connection, DbTableInfo table, CancellationToken ct)
    {
        // The caller supplies an already opened connection. Any failure inside returns -1, which
        // keeps it apart from a genuine count of 0.
        try
        {
            // Wraps the schema and the table name each in double quotes and doubles any embedded
            // quote, so public.a"b becomes "public"."a""b". This quoted form is used by the
            // PostgreSQL regclass lookup and by the COUNT(*) fallback.
            var quotedName = string.Join(".", new[] { table.Schema, table.Name }
                .Where(part => !string.IsNullOrEmpty(part))
                .Select(part => "\"" + part.Replace("\"", "\"\"") + "\""));
            // PostgreSQL reads the planner estimate reltuples by casting the quoted name to
            // regclass. Single quotes are doubled because the name sits inside a string literal,
            // so schema sales and table o'rders become '"sales"."o''rders"'::regclass. MySQL reads
            // TABLE_ROWS for the current database. SQL Server sums partition rows of the heap or
            // clustered index (index_id 0 or 1), so nonclustered index rows are not counted again.
            // Oracle and any other value fall back to an exact COUNT(*).
            string countSql = _options.DbProvider.ToLower() switch
            {
                "postgresql" => $"SELECT reltuples::bigint FROM pg_class WHERE oid = '{quotedName.Replace("'", "''")}'::regclass",
                "mysql" => "SELECT TABLE_ROWS FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tableName",
                "mssql" => "SELECT SUM(p.rows) FROM sys.partitions p JOIN sys.tables t ON p.object_id = t.object_id WHERE t.name = @tableName AND p.index_id IN (0, 1)",
                _ => $"SELECT COUNT(*) FROM {quotedName}"
            };

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = countSql;
            cmd.CommandTimeout = _options.CommandTimeoutSeconds;

            // Only the MySQL and SQL Server texts contain the @tableName placeholder, so the
            // parameter is bound just for those two.
            if (countSql.Contains("@tableName"))
            {
                var param = cmd.CreateParameter();
                param.ParameterName = "@tableName";
                param.Value = table.Name;
                cmd.Parameters.Add(param);
            }

            var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // A NULL or missing scalar counts as 0 rows. Other values are widened to long whatever
            // numeric type the provider returns.
            return result is DBNull or null ? 0L : Convert.ToInt64(result);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Creates the appropriate DbConnection based on the configured provider.
    /// Uses dynamic type loading to avoid hard NuGet dependencies in the base project.
    /// </summary>
    public DbConnection CreateConnection()
    {
        // The connection is only constructed here, not opened. Callers open it themselves, as
        // DiscoverAsync and TestConnectionAsync do.
        var connectionString = _options.GetEffectiveConnectionString();

        // The provider name is matched case-insensitively against exactly four values. Anything
        // else throws NotSupportedException before a connection object exists.
        return _options.DbProvider.ToLower() switch
        {
            "postgresql" => CreateNpgsqlConnection(connectionString),
            "mysql" => CreateMySqlConnection(connectionString),
            "mssql" => CreateSqlServerConnection(connectionString),
            "oracle" => CreateOracleConnection(connectionString),
            _ => throw new NotSupportedException($"Unsupported database provider: '{_options.DbProvider}'")
        };
    }

    private async Task<List<DbTableInfo>> DiscoverTablesAsync(DbConnection connection, CancellationToken ct)
    {
        var tables = new List<DbTableInfo>();

        // Oracle's table list comes from ALL_TABLES without the listed system owners. OWNER is
        // aliased to TABLE_SCHEMA so the shared ORDER BY below works for every provider.
        string sql = _options.DbProvider.ToLower() switch
        {
            "oracle" => "SELECT OWNER AS TABLE_SCHEMA, TABLE_NAME FROM ALL_TABLES WHERE OWNER NOT IN ('SYS','SYSTEM','MDSYS','CTXSYS','XDB')",
            _ => "SELECT TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'",
        };

        if (!string.IsNullOrWhiteSpace(_options.SchemaFilter))
        {
            // Both base queries already have a WHERE clause, so the filter is joined with AND.
            // Oracle uses its colon placeholder.
            sql += _options.DbProvider.ToLower() switch
            {
                "oracle" => " AND OWNER = :schemaFilter",
                _ => " AND TABLE_SCHEMA = @schemaFilter"
            };
        }

        // The ORDER BY is appended last so the optional filter above stays inside the WHERE
        // clause.
        sql += " ORDER BY TABLE_SCHEMA, TABLE_NAME";

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = _options.CommandTimeoutSeconds;
        // This is the same whitespace test as the one that added the placeholder, so the parameter
        // is bound exactly when the SQL expects it.
        if (!string.IsNullOrWhiteSpace(_options.SchemaFilter))
            AddParameter(cmd, "schemaFilter", _options.SchemaFilter);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            tables.Add(new DbTableInfo
            {
                Schema = reader.GetString(0),
                Name = reader.GetString(1)
            });
        }

        // The reader is closed before the per-table queries run. Further commands on the same
        // connection generally cannot execute while a reader is still open on it.
        await reader.CloseAsync().ConfigureAwait(false);

        // Enrich tables with column, FK, and row count info
        foreach (var table in tables)
        {
            // Each table costs four more round trips: primary keys, columns, foreign keys and row
            // count. Fifty tables therefore mean two hundred extra queries, all run in sequence on
            // one connection.
            var columns = await DiscoverColumnsAsync(connection, table, ct).ConfigureAwait(false);
            table.Columns = columns;

            var fks = await DiscoverForeignKeysAsync(connection, table, ct).ConfigureAwait(false);
            table.ForeignKeys = fks;

            var rowCount = await GetRowCountAsync(connection, table, ct).ConfigureAwait(false);
            table.RowCount = rowCount;
        }

        return tables;
    }

    private async Task<List<DbColumnInfo>> DiscoverColumnsAsync(
        DbConnection connection, DbTableInfo table, CancellationToken ct)
    {
        var columns = new List<DbColumnInfo>();
        // The primary-key set is fetched before the column reader opens, for the same reason the
        // table reader was closed first.
        var primaryKeyColumns = await DiscoverPrimaryKeyColumnsAsync(connection, table, ct).ConfigureAwait(false);

        string sql = _options.DbProvider.ToLower() switch
        {
            "oracle" => @"SELECT COLUMN_NAME, DATA_TYPE, NULLABLE, DATA_LENGTH, COLUMN_ID
                          FROM ALL_TAB_COLUMNS 
                          WHERE OWNER = :schema AND TABLE_NAME = :tableName 
                          ORDER BY COLUMN_ID",
            _ => @"SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE, CHARACTER_MAXIMUM_LENGTH, ORDINAL_POSITION
                   FROM INFORMATION_SCHEMA.COLUMNS 
                   WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @tableName 
                   ORDER BY ORDINAL_POSITION",
        };

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = _options.CommandTimeoutSeconds;
        AddParameter(cmd, "schema", table.Schema);
        AddParameter(cmd, "tableName", table.Name);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);

        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var colName = reader.GetString(0);
            // INFORMATION_SCHEMA reports YES or NO and Oracle reports Y or N. True and 1 cover
            // providers that return a boolean or number. A NULL value counts as not nullable.
            var isNullable = !reader.IsDBNull(2) &&
                reader.GetValue(2)?.ToString() is "YES" or "Y" or "True" or "1";

            columns.Add(new DbColumnInfo
            {
                Name = colName,
                DataType = reader.GetString(1),
                IsNullable = isNullable,
                // MySQL reports 4294967295 for LONGTEXT and the like; such lengths are capped.
                MaxLength = reader.IsDBNull(3) ? null : (int)Math.Min(Convert.ToInt64(reader.GetValue(3)), int.MaxValue),
                OrdinalPosition = reader.IsDBNull(4) ? 0 : Convert.ToInt32(reader.GetValue(4)),
                IsPrimaryKey = primaryKeyColumns.Contains(colName, StringComparer.OrdinalIgnoreCase)
            });
        }

        return columns;
    }

    private async Task<HashSet<string>> DiscoverPrimaryKeyColumnsAsync(
        DbConnection connection, DbTableInfo table, CancellationToken ct)
    {
        var pkCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Only PostgreSQL and MySQL join or filter on the constraint's schema. MySQL identifies
        // the primary key by its fixed constraint name PRIMARY rather than by a constraint type.
        string sql = _options.DbProvider.ToLower() switch
        {
            "postgresql" => @"SELECT kcu.column_name
                              FROM information_schema.table_constraints tc
                              JOIN information_schema.key_column_usage kcu ON tc.constraint_name = kcu.constraint_name AND tc.table_schema = kcu.table_schema
                              WHERE tc.constraint_type = 'PRIMARY KEY' AND tc.table_schema = @schema AND tc.table_name = @tableName",
            "mysql" => @"SELECT COLUMN_NAME
                         FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE
                         WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = @tableName AND CONSTRAINT_NAME = 'PRIMARY'",
            "mssql" => @"SELECT c.COLUMN_NAME
                         FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                         JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE c ON tc.CONSTRAINT_NAME = c.CONSTRAINT_NAME
                         WHERE tc.CONSTRAINT_TYPE = 'PRIMARY KEY' AND tc.TABLE_SCHEMA = @schema AND tc.TABLE_NAME = @tableName",
            "oracle" => @"SELECT cols.column_name
                          FROM all_constraints cons JOIN all_cons_columns cols ON cons.constraint_name = cols.constraint_name AND cons.owner = cols.owner
                          WHERE cons.constraint_type = 'P' AND cons.owner = :schema AND cons.table_name = :tableName",
            _ => ""
        };

        // Any other provider value returns an empty set without querying, which leaves every
        // column marked as not a primary key.
        if (string.IsNullOrEmpty(sql)) return pkCols;

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = _options.CommandTimeoutSeconds;
        AddParameter(cmd, "schema", table.Schema);
        AddParameter(cmd, "tableName", table.Name);

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Composite keys add one row per column. The set ignores case, so names differing only
            // in case collapse into one entry.
            pkCols.Add(reader.GetString(0));
        }

        return pkCols;
    }

    private async Task<List<DbForeignKeyInfo>> DiscoverForeignKeysAsync(
        DbConnection connection, DbTableInfo table, CancellationToken ct)
    {
        var fks = new List<DbForeignKeyInfo>();

        // PostgreSQL, MySQL and SQL Server share one INFORMATION_SCHEMA query that follows each
        // referential constraint to the columns of the unique constraint it points at. Oracle
        // follows r_constraint_name and r_owner to the referenced primary or unique key.
        string sql = _options.DbProvider.ToLower() switch
        {
            "postgresql" or "mysql" or "mssql" => @"
                SELECT kcu.COLUMN_NAME, ccu.TABLE_NAME AS REFERENCED_TABLE, ccu.COLUMN_NAME AS REFERENCED_COLUMN
                FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS rc
                JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu ON rc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME AND rc.CONSTRAINT_SCHEMA = kcu.TABLE_SCHEMA
                JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE ccu ON rc.UNIQUE_CONSTRAINT_NAME = ccu.CONSTRAINT_NAME
                WHERE kcu.TABLE_SCHEMA = @schema AND kcu.TABLE_NAME = @tableName",
            "oracle" => @"
                SELECT a.column_name, c_pk.table_name AS referenced_table, b.column_name AS referenced_column
                FROM all_cons_columns a
                JOIN all_constraints c ON a.constraint_name = c.constraint_name AND a.owner = c.owner
                JOIN all_constraints c_pk ON c.r_constraint_name = c_pk.constraint_name AND c.r_owner = c_pk.owner
                JOIN all_cons_columns b ON c_pk.constraint_name = b.constraint_name AND c_pk.owner = b.owner
                WHERE c.constraint_type = 'R' AND a.owner = :schema AND a.table_name = :tableName",
            _ => ""
        };

        // Any other provider value returns an empty list without querying.
        if (string.IsNullOrEmpty(sql)) return fks;

        try
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = _options.CommandTimeoutSeconds;
            AddParameter(cmd, "schema", table.Schema);
            AddParameter(cmd, "tableName", table.Name);

            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            // Each result row is one column pair, so a two-column foreign key yields two entries.
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                fks.Add(new DbForeignKeyInfo
                {
                    ColumnName = reader.GetString(0),
                    ReferencedTable = reader.GetString(1),
                    ReferencedColumn = reader.GetString(2)
                });
            }
        }
        catch
        {
            // FK discovery is best-effort; some DBs restrict INFORMATION_SCHEMA
        }

        // If an exception cut the read short, any rows already read are kept, so the list may be
        // partial. Cancellation is swallowed here the same way.
        return fks;
    }

    private async Task<List<DbStoredProcInfo>> DiscoverStoredProceduresAsync(
        DbConnection connection, CancellationToken ct)
    {
        var procs = new List<DbStoredProcInfo>();

        string sql = _options.DbProvider.ToLower() switch
        {
            "postgresql" => @"SELECT routine_schema, routine_name FROM information_schema.routines 
                              WHERE routine_type = 'FUNCTION' AND routine_schema NOT IN ('pg_catalog','information_schema')",
            "mysql" => @"SELECT ROUTINE_SCHEMA, ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES 
                         WHERE ROUTINE_TYPE IN ('PROCEDURE','FUNCTION') AND ROUTINE_SCHEMA = DATABASE()",
            "mssql" => @"SELECT SPECIFIC_SCHEMA, SPECIFIC_NAME FROM INFORMATION_SCHEMA.ROUTINES 
                         WHERE ROUTINE_TYPE IN ('PROCEDURE','FUNCTION')",
            "oracle" => @"SELECT OWNER, OBJECT_NAME FROM ALL_PROCEDURES 
                          WHERE OBJECT_TYPE IN ('PROCEDURE','FUNCTION') AND OWNER NOT IN ('SYS','SYSTEM','MDSYS','CTXSYS','XDB')",
            _ => ""
        };

        if (string.IsNullOrEmpty(sql)) return procs;

        if (!string.IsNullOrWhiteSpace(_options.SchemaFilter))
        {
            // The filter is spliced in by exact text replacement, so the replaced fragments must
            // match the base queries character for character. MySQL is left as it is because it is
            // already scoped to DATABASE().
            sql = _options.DbProvider.ToLower() switch
            {
                "postgresql" => sql.Replace("routine_schema NOT IN ('pg_catalog','information_schema')",
                    "routine_schema = @schemaFilter"),
                "mssql" => sql + " AND SPECIFIC_SCHEMA = @schemaFilter",
                "oracle" => sql.Replace("OWNER NOT IN ('SYS','SYSTEM','MDSYS','CTXSYS','XDB')",
                    "OWNER = :schemaFilter"),
                _ => sql
            };
        }

        // Positional ordering is used because the schema and name columns carry different names
        // for each provider.
        sql += " ORDER BY 1, 2";

        try
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = _options.CommandTimeoutSeconds;
            // The parameter is bound only when the filter placeholder actually made it into the
            // SQL, which excludes MySQL and runs without a filter.
            if (sql.Contains("schemaFilter"))
                AddParameter(cmd, "schemaFilter", _options.SchemaFilter);

            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                var proc = new DbStoredProcInfo
                {
                    Schema = reader.GetString(0),
                    Name = reader.GetString(1)
                };
                procs.Add(proc);
            }

            // The reader is closed so the per-routine parameter queries can use the connection.
            await reader.CloseAsync().ConfigureAwait(false);

            // Discover parameters for each stored procedure
            foreach (var proc in procs)
            {
                // Parameter discovery catches its own errors, so one failing routine leaves that
                // routine with an empty list and the loop continues. The outer catch only covers
                // listing failures, which keep whatever routines were read.
                proc.Parameters = await DiscoverStoredProcParametersAsync(connection, proc, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // Stored procedure discovery is best-effort
        }

        return procs;
    }

    private async Task<List<DbStoredProcParameterInfo>> DiscoverStoredProcParametersAsync(
        DbConnection connection, DbStoredProcInfo proc, CancellationToken ct)
    {
        var parameters = new List<DbStoredProcParameterInfo>();

        string sql = _options.DbProvider.ToLower() switch
        {
            "postgresql" => @"SELECT parameter_name, data_type, parameter_mode, ordinal_position
                              FROM information_schema.parameters
                              WHERE specific_schema = @schema AND specific_name IN
                                  (SELECT specific_name FROM information_schema.routines WHERE routine_schema = @schema AND routine_name = @procName)
                              ORDER BY ordinal_position",
            "mysql" => @"SELECT PARAMETER_NAME, DATA_TYPE, PARAMETER_MODE, ORDINAL_POSITION
                         FROM INFORMATION_SCHEMA.PARAMETERS
                         WHERE SPECIFIC_SCHEMA = @schema AND SPECIFIC_NAME = @procName AND PARAMETER_NAME IS NOT NULL
                         ORDER BY ORDINAL_POSITION",
            "mssql" => @"SELECT PARAMETER_NAME, DATA_TYPE, PARAMETER_MODE, ORDINAL_POSITION
                         FROM INFORMATION_SCHEMA.PARAMETERS
                         WHERE SPECIFIC_SCHEMA = @schema AND SPECIFIC_NAME = @procName
                         ORDER BY ORDINAL_POSITION",
            "oracle" => @"SELECT ARGUMENT_NAME, DATA_TYPE, IN_OUT, POSITION
                          FROM ALL_ARGUMENTS
                          WHERE OWNER = :schema AND OBJECT_NAME = :procName AND ARGUMENT_NAME IS NOT NULL
                          ORDER BY POSITION",
            _ => ""
        };

        if (string.IsNullOrEmpty(sql)) return parameters;

        try
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = _options.CommandTimeoutSeconds;
            AddParameter(cmd, "schema", proc.Schema);
            AddParameter(cmd, "procName", proc.Name);

            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                parameters.Add(new DbStoredProcParameterInfo
                {
                    Name = reader.IsDBNull(0) ? "" : reader.GetString(0).TrimStart('@'),
                    DataType = reader.IsDBNull(1) ? "varchar" : reader.GetString(1),
                    Direction = reader.IsDBNull(2) ? "IN" : reader.GetString(2),
                    OrdinalPosition = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3))
                });
            }
        }
        catch
        {
            // Parameter discovery is best-effort
        }

        return parameters;
    }

    // ── Provider-specific connection factories (avoids hard NuGet dependencies) ──

    private static DbConnection CreateNpgsqlConnection(string connectionString)
    {
        // Type.GetType uses the assembly-qualified name and returns null when that assembly cannot
        // be resolved. The null becomes an InvalidOperationException, and the constructor taking a
        // connection string is invoked through reflection. The three factories below follow the
        // same pattern.
        var type = Type.GetType("Npgsql.NpgsqlConnection, Npgsql")
            ?? throw new InvalidOperationException(
                "Npgsql provider not found. Ensure Npgsql.EntityFrameworkCore.PostgreSQL is referenced.");
        return (DbConnection)Activator.CreateInstance(type, connectionString)!;
    }

    private static DbConnection CreateMySqlConnection(string connectionString)
    {
        var type = Type.GetType("MySqlConnector.MySqlConnection, MySqlConnector")
            ?? throw new InvalidOperationException(
                "MySqlConnector provider not found. Ensure Pomelo.EntityFrameworkCore.MySql is referenced.");
        return (DbConnection)Activator.CreateInstance(type, connectionString)!;
    }

    private static DbConnection CreateSqlServerConnection(string connectionString)
    {
        var type = Type.GetType("Microsoft.Data.SqlClient.SqlConnection, Microsoft.Data.SqlClient")
            ?? throw new InvalidOperationException(
                "SqlClient provider not found. Ensure Microsoft.EntityFrameworkCore.SqlServer is referenced.");
        return (DbConnection)Activator.CreateInstance(type, connectionString)!;
    }

    private static DbConnection CreateOracleConnection(string connectionString)
    {
        var type = Type.GetType("Oracle.ManagedDataAccess.Client.OracleConnection, Oracle.ManagedDataAccess")
            ?? throw new InvalidOperationException(
                "Oracle provider not found. Ensure Oracle.EntityFrameworkCore is referenced.");
        return (DbConnection)Activator.CreateInstance(type, connectionString)!;
    }

    private static void AddParameter(DbCommand cmd, string name, object? value)
    {
        // The name is passed without a prefix even though the SQL text uses @ or colon
        // placeholders. A null value is sent as DBNull, so an empty schema still binds.
        var param = cmd.CreateParameter();
        param.ParameterName = name;
        param.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(param);
    }

    /// <summary>
    /// Maps a SQL data type name to a DynamicEntity graph field type.
    /// </summary>
    public static string MapSqlTypeToGraphType(string sqlType)
    {
        // The type name is trimmed and lower-cased, then matched exactly. " BIGINT " maps to long,
        // while varchar(50), int unsigned or any unlisted name falls to string. A null input is
        // treated as an empty name and also gives string.
        var t = (sqlType ?? "").ToLower().Trim();
        return t switch
        {
            "int" or "integer" or "serial" or "int4" or "smallint" or "int2" or "mediumint" or "tinyint" or "number" => "int",
            "bigint" or "bigserial" or "int8" => "long",
            "boolean" or "bool" or "bit" => "bool",
            "real" or "float" or "float4" or "float8" or "double" or "double precision" or "numeric" or "decimal" or "money" or "smallmoney" => "double",
            _ => "string"
        };
    }

    /// <summary>
    /// Builds a DynamicEntity field string from discovered columns.
    /// </summary>
    public static string BuildGraphFields(DbTableInfo table)
    {
        // Columns appear in the order they were discovered. Two columns id of type integer and
        // title of type text produce id:int;title:string, and a table with no columns produces an
        // empty string.
        return string.Join(";", table.Columns.Select(c =>
            $"{c.Name}:{MapSqlTypeToGraphType(c.DataType)}"));
    }

    /// <summary>
    /// Builds a DynamicEntity field string from stored procedure parameters.
    /// </summary>
    public static string BuildGraphFieldsForProc(DbStoredProcInfo proc)
    {
        // Parameters use the same format. A parameter whose name came back NULL, and was stored as
        // an empty string, appears as :string.
        return string.Join(";", proc.Parameters.Select(p =>
            $"{p.Name}:{MapSqlTypeToGraphType(p.DataType)}"));
    }
}
