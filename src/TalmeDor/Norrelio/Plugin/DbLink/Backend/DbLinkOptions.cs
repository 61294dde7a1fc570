/*
 * Holds the DbLink source settings with their defaults and builds them from a source definition's
 * string settings. It also produces a connection string that gets a pool size limit appended when
 * none is present. From matches keys without regard to case. It overrides a default only when a
 * value is present, and for numeric settings only when the value parses as an int, which is then
 * clamped to a range.
 */
using System;
using System.Collections.Generic;
using ElviZo.Contracts.Sources;

namespace Norrelio.Plugin.DbLink.Backend;

public sealed class DbLinkOptions
{
    public string DbProvider { get; set; } = "PostgreSQL";
    public string ConnectionString { get; set; } = "";
    public string SchemaFilter { get; set; } = "";
    public int PollIntervalSeconds { get; set; } = 60;
    public int MaxRowsPerQuery { get; set; } = 1000;
    public int CommandTimeoutSeconds { get; set; } = 30;
    public int ConnectionPoolSize { get; set; } = 10;

    public static DbLinkOptions From(SourceDto definition)
    {
        var options = new DbLinkOptions();
        var settings = definition.Settings;
        // A definition with no settings gets all the defaults.
        if (settings == null) return options;

        // Keys such as connectionstring match here, but two source keys that differ only in case
        // make this constructor throw.
        var dictionary = new Dictionary<string, string>(settings, StringComparer.OrdinalIgnoreCase);
        // A blank provider keeps PostgreSQL, while ConnectionString and SchemaFilter accept any
        // value, including an empty one.
        if (dictionary.TryGetValue("DbProvider", out var provider) && !string.IsNullOrWhiteSpace(provider))
            options.DbProvider = provider;
        if (dictionary.TryGetValue("ConnectionString", out var cs)) options.ConnectionString = cs;
        if (dictionary.TryGetValue("SchemaFilter", out var schema)) options.SchemaFilter = schema;
        // A value that does not parse keeps the default, and a parsed value is bounded: a poll of
        // 2 becomes 5, rows of 0 become 1, and a pool of 500 becomes 200.
        if (dictionary.TryGetValue("PollIntervalSeconds", out var poll) && int.TryParse(poll, out var pollVal)) options.PollIntervalSeconds = Math.Max(5, pollVal);
        if (dictionary.TryGetValue("MaxRowsPerQuery", out var rows) && int.TryParse(rows, out var rowsVal)) options.MaxRowsPerQuery = Math.Clamp(rowsVal, 1, 100_000);
        if (dictionary.TryGetValue("CommandTimeoutSeconds", out var cmdTimeout) && int.TryParse(cmdTimeout, out var cmdTimeoutVal)) options.CommandTimeoutSeconds = Math.Max(1, cmdTimeoutVal);
        if (dictionary.TryGetValue("ConnectionPoolSize", out var poolSize) && int.TryParse(poolSize, out var poolSizeVal)) options.ConnectionPoolSize = Math.Clamp(poolSizeVal, 1, 200);
        return options;
    }

    public string GetEffectiveConnectionString()
    {
        var cs = ConnectionString ?? "";
        // Only this lowercased copy is used to detect keywords, so the returned string keeps the
        // user's casing.
        var lower = cs.ToLower();

        // Unknown providers return the connection string unchanged.
        switch (DbProvider.ToLower())
        {
            case "postgresql":
                // For example, Host=db with the default pool becomes Host=db;Maximum Pool Size=10,
                // and an empty string becomes ;Maximum Pool Size=10.
                if (!lower.Contains("maximum pool size") && !lower.Contains("maxpoolsize"))
                    cs += $";Maximum Pool Size={ConnectionPoolSize}";
                break;
            case "mysql":
                if (!lower.Contains("maximum pool size") && !lower.Contains("maxpoolsize") && !lower.Contains("max pool size"))
                    cs += $";Maximum Pool Size={ConnectionPoolSize}";
                break;
            case "mssql":
                // SQL Server and Oracle are checked only for the Max Pool Size spelling.
                if (!lower.Contains("max pool size"))
                    cs += $";Max Pool Size={ConnectionPoolSize}";
                break;
            case "oracle":
                if (!lower.Contains("max pool size"))
                    cs += $";Max Pool Size={ConnectionPoolSize}";
                break;
        }
        return cs;
    }
}
