/*
 * Turns a flat parameter dictionary into one parameterized INSERT, UPDATE or DELETE against a
 * table found in a cached list of discovered tables. Each public operation follows the same path:
 * TryGetTable resolves the table from the "Table" key, ExtractColumnValues keeps only keys that
 * name real columns and converts each value to the column's type, and then the SQL is built with
 * quoted identifiers and @pN placeholders. UPDATE and DELETE also require a value for every
 * primary-key column. Each call opens and disposes its own connection, and any exception is
 * returned as a failed result rather than thrown.
 */
namespace Norrelio.Plugin.DbLink.Backend.Operations;

using System.Data.Common;
using System.Globalization;
using Norrelio.Plugin.DbLink.Backend.Schema;
using ElviZo.Contracts.Sources;

/// <summary>
/// Executes INSERT/UPDATE/DELETE operations against a discovered table.
///
/// Parameters from plan resolution arrive as a flat dictionary where:
///   - Special keys: "Table" (string); "Where", "Operation" and "Action" are reserved and never used as columns.
///   - Column keys match column names case-insensitively (e.g. "id": "123", "content": "Hello").
///
/// The executor uses the schema's primary keys for safe UPDATE/DELETE targeting.
/// Queried columns from catalog emit have typed values; scalar 'let'
/// bindings arrive as strings and will be converted to the column type where feasible.
/// </summary>
public sealed class DbWriteExecutor
{
    private readonly DbLinkOptions _options;
    private readonly SchemaDiscoveryService _schema;
    /// <summary>
    /// Called on every TryGetTable, so each operation looks up tables in whatever list the delegate
    /// returns at that moment.
    /// </summary>
    private readonly Func<List<DbTableInfo>> _getTableCache;

    public DbWriteExecutor(
        DbLinkOptions options,
        SchemaDiscoveryService schema,
        Func<List<DbTableInfo>> getTableCache)
    {
        _options = options;
        _schema = schema;
        _getTableCache = getTableCache;
    }

    // ── INSERT ───────────────────────────────────────────────────────

    public async Task<SourceCommandResult> InsertAsync(
        Dictionary<string, SourceValueData> parameters, CancellationToken ct)
    {
        // An unknown or missing table ends the call here, before any connection is opened.
        if (!TryGetTable(parameters, out var table, out var error))
            return new SourceCommandResult { Success = false, Error = error };

        // This runs outside the try block below; a value that does not fit its column is returned
        // as a failure result.
        var columnValues = ExtractColumnValues(parameters, table!, out error);
        if (error != null)
            return new SourceCommandResult { Success = false, Error = error };

        // Keys that are reserved or that match no column are dropped during extraction, so a
        // request naming only unknown columns ends up here.
        if (columnValues.Count == 0)
            return new SourceCommandResult { Success = false, Error = "No column values provided for INSERT." };

        try
        {
            // A fresh connection per call; no transaction is opened, so the single statement
            // commits on its own.
            await using var connection = _schema.CreateConnection();
            await connection.OpenAsync(ct).ConfigureAwait(false);

            var quotedTable = QuoteIdentifier(table!.FullName);
            // Column names and placeholders both come from enumerating the same unchanged
            // dictionary, so the Nth column lines up with @pN; the parameter loop below walks it
            // in the same order.
            var columns = string.Join(", ", columnValues.Keys.Select(QuoteSingleIdentifier));
            var placeholders = string.Join(", ", columnValues.Keys.Select((_, i) => $"@p{i}"));
            var sql = $"INSERT INTO {quotedTable} ({columns}) VALUES ({placeholders})";

            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = _options.CommandTimeoutSeconds;

            var paramIndex = 0;
            foreach (var kvp in columnValues)
            {
                AddParameter(cmd, $"@p{paramIndex}", kvp.Value);
                paramIndex++;
            }

            // The result value is the provider's affected-row count.
            var affected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return new SourceCommandResult
            {
                Success = true,
                Message = $"Inserted {affected} row(s) into {table.FullName}.",
                ResultValue = SourceValueData.FromInt32(affected)
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through ct, becomes a failed result carrying
            // only the exception message.
            return new SourceCommandResult { Success = false, Error = $"INSERT failed: {ex.Message}" };
        }
    }

    // ── UPDATE ───────────────────────────────────────────────────────

    public async Task<SourceCommandResult> UpdateAsync(
        Dictionary<string, SourceValueData> parameters, CancellationToken ct)
    {
        if (!TryGetTable(parameters, out var table, out var error))
            return new SourceCommandResult { Success = false, Error = error };

        var columnValues = ExtractColumnValues(parameters, table!, out error);
        if (error != null)
            return new SourceCommandResult { Success = false, Error = error };

        if (columnValues.Count == 0)
            return new SourceCommandResult { Success = false, Error = "No column values provided for UPDATE." };

        // Determine WHERE clause: use primary key columns present in the values
        var pkColumns = table!.Columns
            .Where(c => c.IsPrimaryKey)
            .Select(c => c.Name)
            .ToList();

        // The row is found by its whole primary key: every key column must be given.
        var pkValues = columnValues
            .Where(kvp => pkColumns.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // A table with no primary key has an empty pkColumns list, so the Count == 0 test is what
        // rejects it; UPDATE can never run on a keyless table.
        if (pkValues.Count == 0 || pkValues.Count < pkColumns.Count)
        {
            return new SourceCommandResult
            {
                Success = false,
                Error = $"Primary key(s) required for UPDATE on table '{table.FullName}'."
            };
        }

        var nonPkValues = columnValues
            .Where(kvp => !pkColumns.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // Key values only go into WHERE, so without at least one other column there would be
        // nothing to SET.
        if (nonPkValues.Count == 0)
            return new SourceCommandResult { Success = false, Error = "No non-primary-key values provided to UPDATE." };

        try
        {
            await using var connection = _schema.CreateConnection();
            await connection.OpenAsync(ct).ConfigureAwait(false);

            var quotedTable = QuoteIdentifier(table.FullName);
            var setClauses = new List<string>();
            var whereClauses = new List<string>();

            await using var cmd = connection.CreateCommand();
            cmd.CommandTimeout = _options.CommandTimeoutSeconds;

            // One counter runs across SET and WHERE so the names stay unique; e.g. values {id
            // (key), content} give SET "content" = @p0 WHERE "id" = @p1.
            var paramIndex = 0;

            foreach (var kvp in nonPkValues)
            {
                setClauses.Add($"{QuoteSingleIdentifier(kvp.Key)} = @p{paramIndex}");
                AddParameter(cmd, $"@p{paramIndex}", kvp.Value);
                paramIndex++;
            }

            foreach (var kvp in pkValues)
            {
                whereClauses.Add($"{QuoteSingleIdentifier(kvp.Key)} = @p{paramIndex}");
                AddParameter(cmd, $"@p{paramIndex}", kvp.Value);
                paramIndex++;
            }

            // Every key column is joined with AND, so the statement can only match rows equal on
            // the whole primary key.
            cmd.CommandText = $"UPDATE {quotedTable} SET {string.Join(", ", setClauses)} WHERE {string.Join(" AND ", whereClauses)}";

            var affected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return new SourceCommandResult
            {
                Success = true,
                Message = $"Updated {affected} row(s) in {table.FullName}.",
                ResultValue = SourceValueData.FromInt32(affected)
            };
        }
        catch (Exception ex)
        {
            return new SourceCommandResult { Success = false, Error = $"UPDATE failed: {ex.Message}" };
        }
    }

    // ── DELETE ───────────────────────────────────────────────────────

    public async Task<SourceCommandResult> DeleteAsync(
        Dictionary<string, SourceValueData> parameters, CancellationToken ct)
    {
        if (!TryGetTable(parameters, out var table, out var error))
            return new SourceCommandResult { Success = false, Error = error };

        var columnValues = ExtractColumnValues(parameters, table!, out error);
        if (error != null)
            return new SourceCommandResult { Success = false, Error = error };

        var pkColumns = table!.Columns
            .Where(c => c.IsPrimaryKey)
            .Select(c => c.Name)
            .ToList();

        // DELETE only needs key values, every key column of them. Any other supplied columns are
        // extracted but ignored.
        var pkValues = columnValues
            .Where(kvp => pkColumns.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // As in UPDATE, a keyless table has nothing to match on and is refused here.
        if (pkValues.Count == 0 || pkValues.Count < pkColumns.Count)
        {
            return new SourceCommandResult
            {
                Success = false,
                Error = $"Primary key(s) required for DELETE on table '{table.FullName}'."
            };
        }

        try
        {
            await using var connection = _schema.CreateConnection();
            await connection.OpenAsync(ct).ConfigureAwait(false);

            var quotedTable = QuoteIdentifier(table.FullName);
            var whereClauses = new List<string>();

            await using var cmd = connection.CreateCommand();
            cmd.CommandTimeout = _options.CommandTimeoutSeconds;

            var paramIndex = 0;
            foreach (var kvp in pkValues)
            {
                whereClauses.Add($"{QuoteSingleIdentifier(kvp.Key)} = @p{paramIndex}");
                AddParameter(cmd, $"@p{paramIndex}", kvp.Value);
                paramIndex++;
            }

            // A key that matches no row still succeeds, with an affected count of 0.
            cmd.CommandText = $"DELETE FROM {quotedTable} WHERE {string.Join(" AND ", whereClauses)}";

            var affected = await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            return new SourceCommandResult
            {
                Success = true,
                Message = $"Deleted {affected} row(s) from {table.FullName}.",
                ResultValue = SourceValueData.FromInt32(affected)
            };
        }
        catch (Exception ex)
        {
            return new SourceCommandResult { Success = false, Error = $"DELETE failed: {ex.Message}" };
        }
    }

    // ── Helpers ──────────────────────────────────────────────────────

    private bool TryGetTable(
        Dictionary<string, SourceValueData> parameters, out DbTableInfo? table, out string? error)
    {
        table = null;
        error = null;

        // A present "Table" key with an empty or whitespace string is treated the same as a
        // missing one.
        if (!parameters.TryGetValue("Table", out var tableParam) ||
            string.IsNullOrWhiteSpace(tableParam.StringValue))
        {
            error = "Parameter 'Table' is required.";
            return false;
        }

        var tableName = tableParam.StringValue!;
        // The list is fetched fresh on every call rather than held by the executor.
        var cache = _getTableCache();

        // The name may be the catalog item id, the bare table name or the schema-qualified name;
        // the first table in list order wins, so a bare name shared by two schemas resolves to
        // whichever comes first.
        table = cache.FirstOrDefault(t =>
            string.Equals(t.CatalogItemId, tableName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t.FullName, tableName, StringComparison.OrdinalIgnoreCase));

        if (table is null)
        {
            error = $"Table '{tableName}' not found in discovered schema. Browse catalog first.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// These keys are skipped before the column lookup, so a table column named, for instance,
    /// "Where" can never be written through this executor.
    /// </summary>
    private static readonly HashSet<string> ReservedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Table", "Where", "Operation", "Action"
    };

    /// <summary>
    /// Extracts column=value pairs from the parameters dictionary,
    /// excluding reserved keys (Table, Where, Operation, Action).
    /// </summary>
    private static Dictionary<string, object?> ExtractColumnValues(
        Dictionary<string, SourceValueData> parameters, DbTableInfo table, out string? error)
    {
        error = null;
        // Keyed by the schema's own column name, so a parameter "ID" is stored under the column's
        // spelling "id" and later quoted that way.
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        // Map parameter names to column names (case-insensitive match)
        var columnNames = table.Columns
            .ToDictionary(c => c.Name, c => c, StringComparer.OrdinalIgnoreCase);

        // If two keys map to the same column, the later one in enumeration order overwrites the
        // earlier. If several values are out of range, the loop keeps going and only the last
        // message stays in error.
        foreach (var kvp in parameters)
        {
            if (ReservedKeys.Contains(kvp.Key))
                continue;

            // Keys that name no column are ignored silently, not reported.
            if (!columnNames.TryGetValue(kvp.Key, out var column))
                continue;

            var rawValue = kvp.Value?.ToObject();
            // A value out of the column type's range (a large long, NaN for an integer, a time in
            // milliseconds for a timestamp) is reported, not written.
            try { values[column.Name] = ConvertValueForColumn(rawValue, column); }
            catch (Exception ex) when (ex is OverflowException or ArgumentOutOfRangeException) { error = $"Value for column '{column.Name}' is out of range: {ex.Message}"; }
        }

        return values;
    }

    /// <summary>
    /// Converts a raw value (typically a string from a let binding) to the
    /// appropriate CLR type based on the target column DataType.
    /// If conversion fails, returns the original value untouched —
    /// the database driver will raise a proper type-mismatch error.
    /// </summary>
    private static object? ConvertValueForColumn(object? rawValue, DbColumnInfo column)
    {
        // Null becomes DBNull so the parameter is sent as SQL NULL.
        if (rawValue is null or DBNull)
            return DBNull.Value;

        // Matching is by substring or exact name on the lower-cased type, tested in the order
        // below; a missing DataType becomes an empty string that matches no branch, so the value
        // passes through unchanged.
        var dataType = column.DataType?.ToLowerInvariant() ?? "";

        // BIGINT / int8 / bigserial → long
        if (dataType.Contains("bigint") || dataType == "int8" || dataType.Contains("bigserial"))
        {
            if (rawValue is long l) return l;
            if (rawValue is int i) return (long)i;
            // Convert.ToInt64 rounds to the nearest integer with ties to even, so 2.5 becomes 2
            // and 3.5 becomes 4; NaN or a value beyond the long range throws OverflowException.
            if (rawValue is double d) return Convert.ToInt64(d);
            if (rawValue is float f) return Convert.ToInt64(f);
            if (rawValue is decimal dec) return Convert.ToInt64(dec);
            // NumberStyles.Any with the invariant culture accepts thousands separators, signs and
            // parentheses, so "1,234" parses to 1234 and "(5)" to -5. Text that fails to parse is
            // passed on as the string.
            if (rawValue is string s && long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return rawValue;
        }

        // INTEGER / int / int4 / serial → int
        if (dataType.Contains("integer") || dataType == "int" || dataType == "int4" || dataType.Contains("serial"))
        {
            if (rawValue is int i) return i;
            // A long outside the int range throws OverflowException, which ExtractColumnValues
            // reports as an out-of-range value.
            if (rawValue is long l) return Convert.ToInt32(l);
            if (rawValue is double d) return Convert.ToInt32(d);
            if (rawValue is float f) return Convert.ToInt32(f);
            if (rawValue is decimal dec) return Convert.ToInt32(dec);
            if (rawValue is string s && int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return rawValue;
        }

        // SMALLINT / int2 → short
        if (dataType.Contains("smallint") || dataType == "int2" || dataType.Contains("smallserial"))
        {
            if (rawValue is short s) return s;
            if (rawValue is int i) return Convert.ToInt16(i);
            if (rawValue is long l) return Convert.ToInt16(l);
            // Convert.ToInt16 rounds a double as above and throws OverflowException past ±32767.
            if (rawValue is double d) return Convert.ToInt16(d);
            if (rawValue is string str && short.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return rawValue;
        }

        // NUMERIC / DECIMAL → decimal, so exact amounts keep every digit
        if (dataType == "numeric" || dataType == "decimal")
        {
            // Only the bare names match exactly; a type string with precision, such as
            // "numeric(10,2)", matches none of the branches and passes through unchanged.
            if (rawValue is decimal dec) return dec;
            if (rawValue is string s && decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            // Convert.ToDecimal throws OverflowException for a double outside the decimal range,
            // and for NaN or infinity.
            if (rawValue is double or float or int or long) return Convert.ToDecimal(rawValue, CultureInfo.InvariantCulture);
            return rawValue;
        }

        // DOUBLE / FLOAT / REAL → double
        if (dataType.Contains("double") || dataType.Contains("float") ||
            dataType == "real")
        {
            if (rawValue is double d) return d;
            if (rawValue is float f) return (double)f;
            if (rawValue is int i) return (double)i;
            if (rawValue is long l) return (double)l;
            if (rawValue is decimal dec) return (double)dec;
            if (rawValue is string s && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return rawValue;
        }

        // BOOL / BOOLEAN / bit → bool
        if (dataType.Contains("bool") || dataType == "bit")
        {
            if (rawValue is bool b) return b;
            // Any non-zero number counts as true, so 2 becomes true.
            if (rawValue is int i) return i != 0;
            if (rawValue is long l) return l != 0;
            // bool.TryParse accepts only "true" or "false" in any case, so a string such as "1" or
            // "yes" is left as a string.
            if (rawValue is string s && bool.TryParse(s, out var parsed))
                return parsed;
            return rawValue;
        }

        // UUID → Guid
        if (dataType.Contains("uuid") || dataType.Contains("uniqueidentifier"))
        {
            if (rawValue is Guid g) return g;
            if (rawValue is string s && Guid.TryParse(s, out var parsed))
                return parsed;
            return rawValue;
        }

        // TIMESTAMP / DATETIME / DATE → DateTime
        if (dataType.Contains("timestamp") || dataType.Contains("datetime") ||
            dataType.Contains("date") || dataType.Contains("time"))
        {
            if (rawValue is DateTime dt) return dt;
            // Only the offset's clock time is kept; the offset itself is dropped.
            if (rawValue is DateTimeOffset dto) return dto.DateTime;
            // A long is read as whole seconds since the Unix epoch in UTC, so 0 becomes the epoch
            // itself; a value outside the range DateTimeOffset supports throws
            // ArgumentOutOfRangeException.
            if (rawValue is long l) return DateTimeOffset.FromUnixTimeSeconds(l).UtcDateTime;
            // The cast to long drops any fraction of a second, so 1.9 is read as 1 second.
            if (rawValue is double d) return DateTimeOffset.FromUnixTimeSeconds((long)d).UtcDateTime;
            // The parsed value keeps whatever date and time the text gives; DateTimeStyles.None
            // applies no time-zone adjustment.
            if (rawValue is string s && DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsed))
                return parsed;
            return rawValue;
        }

        // For text/varchar/char and unknown types, return rawValue as-is
        return rawValue;
    }

    private static void AddParameter(DbCommand cmd, string name, object? value)
    {
        var param = cmd.CreateParameter();
        param.ParameterName = name;
        // A null Value on an ADO.NET parameter is not sent as SQL NULL, so it is replaced with
        // DBNull.Value.
        param.Value = value ?? DBNull.Value;
        cmd.Parameters.Add(param);
    }

    private static string QuoteIdentifier(string identifier)
    {
        // Handle schema-qualified names: schema.table → "schema"."table"
        var parts = identifier.Split('.');
        // Each dot-separated part is quoted on its own, so public.notes becomes "public"."notes".
        return string.Join(".", parts.Select(QuoteSingleIdentifier));
    }

    /// <summary>
    /// Embedded double quotes are doubled, so a"b becomes "a""b" and the name cannot close the
    /// quoted identifier early.
    /// </summary>
    private static string QuoteSingleIdentifier(string name)
        => $"\"{name?.Replace("\"", "\"\"")}\"";
}
