using System.Data.Common;
using System.Text.Json;
using Norrelio.Plugin.DbLink.Backend.Schema;
using ElviZo.Contracts.Sources;

namespace Norrelio.Plugin.DbLink.Backend.Operations;

/// <summary>
/// Executes read/query catalog commands via ad-hoc SELECT.
/// </summary>
public sealed class DbQueryExecutor
{
    private readonly DbLinkOptions _options;
    private readonly SchemaDiscoveryService _schema;

    public DbQueryExecutor(DbLinkOptions options, SchemaDiscoveryService schema)
    {
        _options = options;
        _schema = schema;
    }

    /// <summary>Read rows from a table and return as JSON.</summary>
    public async Task<string> ReadTableAsync(DbConnection connection, DbTableInfo table, CancellationToken ct)
    {
        var quotedName = QuoteIdentifier(table.FullName);
        var sql = $"SELECT * FROM {quotedName}";

        // Apply row limit
        switch (_options.DbProvider.ToLower())
        {
            case "mssql":
                sql = $"SELECT TOP {_options.MaxRowsPerQuery} * FROM {quotedName}";
                break;
            case "oracle":
                sql = $"SELECT * FROM {quotedName} FETCH FIRST {_options.MaxRowsPerQuery} ROWS ONLY";
                break;
            default:
                sql = $"{sql} LIMIT {_options.MaxRowsPerQuery}";
                break;
        }

        return await ExecuteQueryToJsonAsync(connection, sql, ct).ConfigureAwait(false);
    }

    /// <summary>Execute a raw SELECT query and return rows as JSON. Only allows SELECT statements.</summary>
    public async Task<SourceCommandResult> QueryAsync(
        Dictionary<string, SourceValueData> parameters,
        CancellationToken ct)
    {
        if (!parameters.TryGetValue("Sql", out var sqlValue) || string.IsNullOrWhiteSpace(sqlValue.StringValue))
        {
            return new SourceCommandResult
            {
                Success = false,
                Error = "Parameter 'Sql' is required.",
            };
        }

        var sql = sqlValue.StringValue.Trim();

        // Safety: only allow a single SELECT statement
        if (!sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) || HasFurtherStatement(sql))
        {
            return new SourceCommandResult
            {
                Success = false,
                Error = "Only a single SELECT statement is allowed via the query command. Use insert/update/delete commands for mutations.",
            };
        }

        try
        {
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
            return new SourceCommandResult
            {
                Success = false,
                Error = ex.Message,
            };
        }
    }

    private async Task<string> ExecuteQueryToJsonAsync(DbConnection connection, string sql, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = _options.CommandTimeoutSeconds;

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var rows = new List<Dictionary<string, object?>>();
        var columnNames = new List<string>();

        for (var i = 0; i < reader.FieldCount; i++)
        {
            columnNames.Add(reader.GetName(i));
        }

        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < reader.FieldCount; i++)
            {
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

        return JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = false });
    }

    /// <summary>
    /// True when a ';' outside quotes and comments is followed by more text, i.e. the query batches
    /// a further statement; one trailing ';' is allowed.
    /// </summary>
    private static bool HasFurtherStatement(string sql)
    {
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            if (c is '\'' or '"' or '`')
                i = sql.IndexOf(c, i + 1) is var end and >= 0 ? end : sql.Length;
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                i = sql.IndexOf('\n', i) is var end and >= 0 ? end : sql.Length;
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal) is var end and >= 0 ? end + 1 : sql.Length;
            else if (c == ';' && !string.IsNullOrWhiteSpace(sql[(i + 1)..]))
                return true;
        }
        return false;
    }

    private static string QuoteIdentifier(string identifier)
    {
        var parts = identifier.Split('.');
        return string.Join(".", parts.Select(p => $"\"{p}\""));
    }
}
