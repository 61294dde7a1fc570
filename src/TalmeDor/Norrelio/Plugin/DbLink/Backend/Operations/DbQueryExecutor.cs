/*
 * Turns database reads into JSON text. ReadTableAsync builds a row-limited SELECT for one catalog
 * table on a connection the caller supplies. QueryAsync opens its own connection from the schema
 * service and runs caller-supplied SQL, but only after checking that the SQL starts with SELECT
 * and batches no further statement. Both end in ExecuteQueryToJsonAsync, which reads every row
 * into a column-name dictionary and serialises the list as a JSON array. The provider name in the
 * options selects the row-limit syntax and how the statement scanner reads quotes and comments.
 */
using System.Data.Common;
using System.Text.Json;
using System.Text.RegularExpressions;
using Norrelio.Plugin.DbLink.Backend.Schema;
using ElviZo.Contracts.Sources;

namespace Norrelio.Plugin.DbLink.Backend.Operations;

/// <summary>
/// Executes read/query catalog commands via ad-hoc SELECT.
/// </summary>
public sealed class DbQueryExecutor
{
    /// <summary>
    /// Provider name, row cap and command timeout are read from here on every call.
    /// </summary>
    private readonly DbLinkOptions _options;
    /// <summary>
    /// Source of new connections for QueryAsync; ReadTableAsync uses the caller's connection
    /// instead.
    /// </summary>
    private readonly SchemaDiscoveryService _schema;

    public DbQueryExecutor(DbLinkOptions options, SchemaDiscoveryService schema)
    {
        _options = options;
        _schema = schema;
    }

    /// <summary>Read rows from a table and return as JSON.</summary>
    public async Task<string> ReadTableAsync(DbConnection connection, DbTableInfo table, CancellationToken ct)
    {
        // Each dot-separated part is double-quoted, e.g. sales.orders becomes "sales"."orders".
        var quotedName = QuoteIdentifier(table.FullName);
        var sql = $"SELECT * FROM {quotedName}";

        // Apply row limit
        switch (_options.DbProvider.ToLower())
        {
            // The provider name is lowercased before matching, so "MSSQL" also lands here; SQL
            // Server takes the cap as TOP n right after SELECT.
            case "mssql":
                sql = $"SELECT TOP {_options.MaxRowsPerQuery} * FROM {quotedName}";
                break;
            case "oracle":
                sql = $"SELECT * FROM {quotedName} FETCH FIRST {_options.MaxRowsPerQuery} ROWS ONLY";
                break;
            default:
                // Any provider other than mssql or oracle gets LIMIT appended, e.g. with a cap of
                // 500: SELECT * FROM "t" LIMIT 500.
                sql = $"{sql} LIMIT {_options.MaxRowsPerQuery}";
                break;
        }

        // The connection belongs to the caller and must already be open; this method does not
        // dispose it.
        return await ExecuteQueryToJsonAsync(connection, sql, ct).ConfigureAwait(false);
    }

    /// <summary>Execute a raw SELECT query and return rows as JSON. Only allows SELECT statements.</summary>
    public async Task<SourceCommandResult> QueryAsync(
        Dictionary<string, SourceValueData> parameters,
        CancellationToken ct)
    {
        // A missing key and a blank or whitespace-only value give the same failure, without
        // touching the database.
        if (!parameters.TryGetValue("Sql", out var sqlValue) || string.IsNullOrWhiteSpace(sqlValue.StringValue))
        {
            return new SourceCommandResult
            {
                Success = false,
                Error = "Parameter 'Sql' is required.",
            };
        }

        // Trimming lets leading whitespace pass the SELECT prefix check below.
        var sql = sqlValue.StringValue.Trim();

        // Safety: only allow a single SELECT statement
        if (!sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) || HasFurtherStatement(sql))
        {
            // The prefix check looks at text only, so a query that opens with WITH or with a
            // comment is rejected here.
            return new SourceCommandResult
            {
                Success = false,
                Error = "Only a single SELECT statement is allowed via the query command. Use insert/update/delete commands for mutations.",
            };
        }

        try
        {
            // A connection is created and disposed per call, so no connection is shared between
            // queries.
            await using var connection = _schema.CreateConnection();
            await connection.OpenAsync(ct).ConfigureAwait(false);

            var json = await ExecuteQueryToJsonAsync(connection, sql, ct).ConfigureAwait(false);
            return new SourceCommandResult
            {
                Success = true,
                ResultValue = SourceValueData.FromJson(json),
            };
        }
        catch (Exception ex)
        {
            // Any exception is returned as a failure carrying its message instead of being thrown,
            // including a failed open, a SQL error or cancellation.
            return new SourceCommandResult
            {
                Success = false,
                Error = ex.Message,
            };
        }
    }

    private async Task<string> ExecuteQueryToJsonAsync(DbConnection connection, string sql, CancellationToken ct)
    {
        // The command and reader are disposed when the method returns, after all rows are buffered
        // in memory.
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = _options.CommandTimeoutSeconds;

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var rows = new List<Dictionary<string, object?>>();
        var columnNames = new List<string>();

        // Column names are read once before the rows. If two columns share a name, they map to one
        // key, and the later column's value overwrites the earlier one in each row.
        for (var i = 0; i < reader.FieldCount; i++)
        {
            columnNames.Add(reader.GetName(i));
        }

        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                // A database NULL becomes a JSON null. A DateTime is wrapped with a zero offset,
                // so its clock value is written in round-trip ISO 8601 form ending in +00:00. Byte
                // arrays become base64 strings.
                var value = reader.IsDBNull(i) ? null : reader.GetValue(i);

                // Serialize complex types
                if (value is DateTime dt)
                    value = new DateTimeOffset(dt, TimeSpan.Zero).ToString("o");
                else if (value is DateTimeOffset dto)
                    value = dto.ToString("o");
                else if (value is byte[] bytes)
                    value = Convert.ToBase64String(bytes);

                row[columnNames[i]] = value;
            }
            rows.Add(row);
        }

        // The output is compact, e.g. [{"id":1,"name":null}]; no rows gives [].
        return JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// True when a ';' outside quotes and comments is followed by more text, i.e. the query batches
    /// a further statement; one trailing ';' is allowed. Quotes and comments are read in the
    /// provider's own forms: MySQL's backslash escapes, '#' and '-- ' comments and executable
    /// '/*!' comments, PostgreSQL's E'…' and $tag$…$tag$ strings. Whether a backslash escapes a
    /// MySQL string depends on the server's mode, so the text is read both ways.
    /// </summary>
    private bool HasFurtherStatement(string sql) => HasFurtherStatement(sql, false)
        || _options.DbProvider.Equals("mysql", StringComparison.OrdinalIgnoreCase) && HasFurtherStatement(sql, true);

    /// <summary>
    /// \G pins the match to the index passed to Match, so only a tag starting exactly at the '$'
    /// counts: either $$ or $name$, where name starts with a letter or underscore.
    /// </summary>
    private static readonly Regex DollarQuote = new(@"\G\$([A-Za-z_]\w*)?\$");

    private bool HasFurtherStatement(string sql, bool backslashEscapes)
    {
        var provider = _options.DbProvider.ToLower();
        var (mysql, pg) = (provider == "mysql", provider == "postgresql");
        // A preceding letter, digit, '_' or '$' means the character continues an identifier, so in
        // abc$x$ or nameE'…' no dollar tag or E-string prefix is seen.
        bool WordBefore(int at) => at > 0 && (char.IsLetterOrDigit(sql[at - 1]) || sql[at - 1] is '_' or '$');
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            // '\0' past the end makes the two-character checks fail on the last character.
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            if (c is '\'' or '"' or '`')
            {
                // Backticks never escape. Backslashes escape in MySQL's backslash pass, and in
                // PostgreSQL only inside E'…' strings.
                var escapes = c != '`' && (backslashEscapes && mysql
                    || pg && c == '\'' && i > 0 && sql[i - 1] is 'E' or 'e' && !WordBefore(i - 1));
                // An escaping backslash skips the next character. A doubled quote such as 'it''s'
                // closes and reopens the string, with the same outcome. An unclosed quote runs to
                // the end, so any later ';' is ignored.
                for (i++; i < sql.Length && sql[i] != c; i++)
                    if (escapes && sql[i] == '\\') i++;
            }
            else if (pg && c == '$' && !WordBefore(i) && DollarQuote.Match(sql, i) is { Success: true } tag)
                i = sql.IndexOf(tag.Value, i + tag.Length, StringComparison.Ordinal) is var end and >= 0 ? end + tag.Length - 1 : sql.Length;
            else if (c == '-' && next == '-' && (!mysql || i + 2 >= sql.Length || char.IsWhiteSpace(sql[i + 2]) || char.IsControl(sql[i + 2]))
                || mysql && c == '#')
                i = sql.IndexOf('\n', i) is var end and >= 0 ? end : sql.Length;
            else if (c == '/' && next == '*' && !(mysql && (sql.AsSpan(i + 2).StartsWith("!") || sql.AsSpan(i + 2).StartsWith("M!"))))
                i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal) is var end and >= 0 ? end + 1 : sql.Length;
            else if (c == ';' && !string.IsNullOrWhiteSpace(sql[(i + 1)..]))
                return true;
        }
        // Reached when every ';' outside quotes and comments has only whitespace after it: "SELECT
        // 1;  " gives false, while "SELECT 1; SELECT 2" gives true.
        return false;
    }

    /// <summary>
    /// The name is split on every '.', so n dots yield n+1 quoted parts; characters inside each
    /// part are left as they are.
    /// </summary>
    private static string QuoteIdentifier(string identifier)
    {
        var parts = identifier.Split('.');
        return string.Join(".", parts.Select(p => $"\"{p}\""));
    }
}
