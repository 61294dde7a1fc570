/*
 * Runs a stored procedure chosen from the discovered procedure list by catalog item id, compared
 * case-insensitively. It opens its own connection from the schema service, then binds each
 * declared parameter the caller supplied plus every OUT parameter. Rows from the first result set
 * become column-name dictionaries, and output and in/out values are collected after the reader
 * closes. The result shape depends on which of these exist: outputs only, rows only, both, or
 * neither. Failures come back as unsuccessful results rather than exceptions.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Norrelio.Plugin.DbLink.Backend.Schema;
using ElviZo.Contracts.Sources;

namespace Norrelio.Plugin.DbLink.Backend.Operations;

/// <summary>
/// Executes stored procedures mapped from the catalog.
/// </summary>
public sealed class DbStoredProcExecutor
{
    private readonly DbLinkOptions _options;
    private readonly SchemaDiscoveryService _schema;
    /// <summary>
    /// Invoked on each ExecuteAsync, so the procedure list is read at call time rather than fixed
    /// when the executor is built.
    /// </summary>
    private readonly Func<List<DbStoredProcInfo>> _getProcCache;

    public DbStoredProcExecutor(DbLinkOptions options, SchemaDiscoveryService schema, Func<List<DbStoredProcInfo>> getProcCache)
    {
        _options = options;
        _schema = schema;
        _getProcCache = getProcCache;
    }

    /// <summary>Execute a stored procedure by its catalog ItemId.</summary>
    public async Task<SourceCommandResult> ExecuteAsync(
        string catalogItemId,
        Dictionary<string, SourceValueData> parameters,
        CancellationToken ct)
    {
        var procedures = _getProcCache();
        // If two procedures have ids differing only in case, the first one in the list wins.
        var proc = procedures.FirstOrDefault(p =>
            string.Equals(p.CatalogItemId, catalogItemId, StringComparison.OrdinalIgnoreCase));

        // An unknown id fails before any connection is opened.
        if (proc == null)
        {
            return new SourceCommandResult
            {
                Success = false,
                Error = $"Stored procedure '{catalogItemId}' not found in discovered schema.",
            };
        }

        try
        {
            await using var connection = _schema.CreateConnection();
            await connection.OpenAsync(ct).ConfigureAwait(false);

            await using var cmd = connection.CreateCommand();
            // With CommandType.StoredProcedure the text is just the quoted name, e.g.
            // dbo.GetOrders becomes "dbo"."GetOrders".
            cmd.CommandText = QuoteIdentifier(proc.FullName);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandTimeout = _options.CommandTimeoutSeconds;

            // Map parameters
            // An output parameter is bound even when the caller gives no value for it.
            foreach (var paramInfo in proc.Parameters)
            {
                // An IN or in/out parameter the caller omits is not added to the command at all.
                // Caller keys that the procedure does not declare are ignored.
                if (parameters.TryGetValue(paramInfo.Name, out var sourceValue) || paramInfo.Direction.Equals("OUT", StringComparison.OrdinalIgnoreCase))
                {
                    var dbParam = cmd.CreateParameter();
                    dbParam.ParameterName = paramInfo.Name;
                    // An OUT parameter with no caller value, or a value whose ToObject gives null,
                    // is sent as DBNull.
                    dbParam.Value = sourceValue?.ToObject() ?? DBNull.Value;

                    // Direction is matched uppercased; anything unlisted, including IN or an empty
                    // string, binds as input.
                    var direction = paramInfo.Direction.ToUpper() switch
                    {
                        "OUT" => ParameterDirection.Output,
                        // Oracle names an in/out parameter IN/OUT.
                        "INOUT" or "IN/OUT" => ParameterDirection.InputOutput,
                        _ => ParameterDirection.Input,
                    };
                    dbParam.Direction = direction;
                    cmd.Parameters.Add(dbParam);
                }
            }

            // Execute and serialize result
            var hasOutput = false;
            var rows = new List<Dictionary<string, object?>>();

            await using (var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                // Only the first result set is examined and read; the reader is not advanced to
                // later ones.
                if (reader.HasRows)
                {
                    hasOutput = true;
                    var columnNames = new List<string>();
                    for (var i = 0; i < reader.FieldCount; i++)
                        columnNames.Add(reader.GetName(i));

                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        var row = new Dictionary<string, object?>();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            // DateTime is written as zero-offset ISO 8601 and bytes as base64.
                            // Other values, including DateTimeOffset, go to the serializer
                            // unchanged.
                            if (value is DateTime dt)
                                value = new DateTimeOffset(dt, TimeSpan.Zero).ToString("o");
                            else if (value is byte[] bytes)
                                value = Convert.ToBase64String(bytes);
                            row[columnNames[i]] = value;
                        }
                        rows.Add(row);
                    }
                }
            }

            // Output and in/out parameters are read back once the reader is closed and come back as
            // one JSON object; with rows as well, the result is {"rows":[…],"outputs":{…}}.
            var outputs = cmd.Parameters.Cast<DbParameter>()
                .Where(p => p.Direction is ParameterDirection.Output or ParameterDirection.InputOutput)
                .ToDictionary(p => p.ParameterName, p => p.Value is DBNull ? null : p.Value);
            // With outputs but no rows, the result is a flat object keyed by parameter name, e.g.
            // {"total":42}. Two outputs with the same name make ToDictionary throw, which the
            // catch turns into a failure.
            if (!hasOutput && outputs.Count > 0)
            {
                return new SourceCommandResult
                {
                    Success = true,
                    Message = $"Executed {proc.FullName}, returned {outputs.Count} output parameter(s).",
                    ResultValue = SourceValueData.FromJson(JsonSerializer.Serialize(outputs)),
                };
            }

            // hasOutput is set only when the first result set has rows. An empty result with no
            // outputs falls through to a plain success message without a ResultValue.
            if (hasOutput)
            {
                // With rows and no outputs, the plain array form is kept.
                var json = outputs.Count > 0
                    ? JsonSerializer.Serialize(new { rows, outputs })
                    : JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = false });
                // E.g. "Executed dbo.GetOrders, returned 3 row(s) and 1 output parameter(s)."
                return new SourceCommandResult
                {
                    Success = true,
                    Message = $"Executed {proc.FullName}, returned {rows.Count} row(s)" + (outputs.Count > 0 ? $" and {outputs.Count} output parameter(s)." : "."),
                    ResultValue = SourceValueData.FromJson(json),
                };
            }

            // No result set
            return new SourceCommandResult
            {
                Success = true,
                Message = $"Executed {proc.FullName} successfully.",
            };
        }
        catch (Exception ex)
        {
            // Any exception, from opening, binding, executing or cancellation, becomes a failure
            // with its message prefixed.
            return new SourceCommandResult
            {
                Success = false,
                Error = $"Stored procedure execution failed: {ex.Message}",
            };
        }
    }

    /// <summary>
    /// Each dot-separated part is double-quoted; characters inside a part are left unchanged.
    /// </summary>
    private static string QuoteIdentifier(string identifier)
    {
        var parts = identifier.Split('.');
        return string.Join(".", parts.Select(p => $"\"{p}\""));
    }
}
