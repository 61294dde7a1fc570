using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using ElviZo.Contracts.Sources;

namespace ElviZo.Contracts.Sources.Snmp;

/// <summary>
/// Static dictionary and helper methods to resolve OIDs to human-readable names.
/// </summary>
public static class SnmpOidDictionary
{
    /// <summary>
    /// Keys are compared case-insensitively and the dictionary is concurrent, so lookups can run
    /// while a custom file is being merged.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> _oids = new(StringComparer.OrdinalIgnoreCase);

    static SnmpOidDictionary()
    {
        // Standard MIB-2 generic OIDs
        AddDefault(".1.3.6.1.2.1.1.1.0", "sysDescr");
        AddDefault(".1.3.6.1.2.1.1.2.0", "sysObjectID");
        AddDefault(".1.3.6.1.2.1.1.3.0", "sysUpTime");
        AddDefault(".1.3.6.1.2.1.1.4.0", "sysContact");
        AddDefault(".1.3.6.1.2.1.1.5.0", "sysName");
        AddDefault(".1.3.6.1.2.1.1.6.0", "sysLocation");
        AddDefault(".1.3.6.1.2.1.1.7.0", "sysServices");

        // Interfaces
        AddDefault(".1.3.6.1.2.1.2.1.0", "ifNumber");
        AddDefault(".1.3.6.1.2.1.2.2.1.1", "ifIndex");
        AddDefault(".1.3.6.1.2.1.2.2.1.2", "ifDescr");
        AddDefault(".1.3.6.1.2.1.2.2.1.3", "ifType");
        AddDefault(".1.3.6.1.2.1.2.2.1.4", "ifMtu");
        AddDefault(".1.3.6.1.2.1.2.2.1.5", "ifSpeed");
        AddDefault(".1.3.6.1.2.1.2.2.1.6", "ifPhysAddress");
        AddDefault(".1.3.6.1.2.1.2.2.1.7", "ifAdminStatus");
        AddDefault(".1.3.6.1.2.1.2.2.1.8", "ifOperStatus");
        AddDefault(".1.3.6.1.2.1.2.2.1.9", "ifLastChange");
        AddDefault(".1.3.6.1.2.1.2.2.1.10", "ifInOctets");
        AddDefault(".1.3.6.1.2.1.2.2.1.11", "ifInUcastPkts");
        AddDefault(".1.3.6.1.2.1.2.2.1.16", "ifOutOctets");
        AddDefault(".1.3.6.1.2.1.2.2.1.17", "ifOutUcastPkts");

        // IP
        AddDefault(".1.3.6.1.2.1.4.1.0", "ipForwarding");
        AddDefault(".1.3.6.1.2.1.4.2.0", "ipDefaultTTL");
        AddDefault(".1.3.6.1.2.1.4.3.0", "ipInReceives");

        // TCP/UDP
        AddDefault(".1.3.6.1.2.1.6.1.0", "tcpRtoAlgorithm");
        AddDefault(".1.3.6.1.2.1.6.2.0", "tcpRtoMin");
        AddDefault(".1.3.6.1.2.1.6.3.0", "tcpRtoMax");
        AddDefault(".1.3.6.1.2.1.6.4.0", "tcpMaxConn");
        AddDefault(".1.3.6.1.2.1.6.5.0", "tcpActiveOpens");
        AddDefault(".1.3.6.1.2.1.6.6.0", "tcpPassiveOpens");
        AddDefault(".1.3.6.1.2.1.7.1.0", "udpInDatagrams");
        AddDefault(".1.3.6.1.2.1.7.4.0", "udpOutDatagrams");

        // SNMP Core
        AddDefault(".1.3.6.1.2.1.11.1.0", "snmpInPkts");
        AddDefault(".1.3.6.1.2.1.11.2.0", "snmpOutPkts");
        AddDefault(".1.3.6.1.2.1.11.3.0", "snmpInBadVersions");
    }

    /// <summary>
    /// Indexer assignment means a later entry for the same OID overwrites an earlier name instead
    /// of throwing.
    /// </summary>
    private static void AddDefault(string oid, string name) => _oids[oid] = name;

    /// <summary>
    /// Loads and merges custom OID dictionary definitions from an external text file.
    /// The file format is "OID,Name" (e.g. ".1.3.6.1.2.1.1.5.0,sysName").
    /// If the file does not exist, it creates a template file.
    /// </summary>
    public static int LoadCustomDictionary(string filePath)
    {
        // A missing file yields 0 loaded entries; a template is written for the next run but not
        // parsed now.
        if (!File.Exists(filePath))
        {
            // Create a file with some generic samples to guide users
            try
            {
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var template = new StringBuilder();
                template.AppendLine("# SNMP OID Dictionary Extensions");
                template.AppendLine("# Format: OID, Name");
                template.AppendLine(".1.3.6.1.2.1.1.1.0,sysDescr");
                template.AppendLine(".1.3.6.1.2.1.1.2.0,sysObjectID");
                template.AppendLine(".1.3.6.1.2.1.1.3.0,sysUpTime");
                template.AppendLine(".1.3.6.1.2.1.1.5.0,sysName");
                template.AppendLine("#.1.3.6.1.4.1.9999.1.1,MyPrivateSensor");

                File.WriteAllText(filePath, template.ToString());
            }
            catch
            {
                // Ignore saving template file errors
            }
            return 0;
        }

        int loaded = 0;
        try
        {
            var lines = File.ReadAllLines(filePath);
            foreach (var line in lines)
            {
                var trimmed = line.Trim();
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#"))
                    continue;

                // Splitting into at most two parts keeps any further commas inside the name, e.g.
                // ".1.2,a,b" gives name "a,b".
                var parts = trimmed.Split(',', 2);
                if (parts.Length < 2)
                    continue;

                var oid = parts[0].Trim();
                var name = parts[1].Trim();

                if (!string.IsNullOrEmpty(oid) && !string.IsNullOrEmpty(name))
                {
                    // Ensure OIDs start with '.'
                    if (!oid.StartsWith(".")) oid = "." + oid;
                    // File entries overwrite built-in names for the same OID.
                    _oids[oid] = name;
                    loaded++;
                }
            }
        }
        catch
        {
            // Suppress external load errors
        }

        return loaded;
    }

    /// <summary>
    /// Retrieves the friendly name of an OID, handling exact matches and sub-branches.
    /// </summary>
    public static string GetName(string oid)
    {
        if (string.IsNullOrWhiteSpace(oid))
            return string.Empty;

        // Exact match
        if (_oids.TryGetValue(oid, out var name))
            return name;

        // Ensure string starts with '.' for lookup
        var normalized = oid.StartsWith(".") ? oid : "." + oid;
        if (_oids.TryGetValue(normalized, out name))
            return name;

        // Sub-branch matching: use the longest known parent OID
        foreach (var kvp in _oids.OrderByDescending(k => k.Key.Length))
        {
            // Appending '.' stops ".1.3.6.1.2.1.2.2.1.1" from matching ".1.3.6.1.2.1.2.2.1.10";
            // e.g. ".1.3.6.1.2.1.2.2.1.2.5" gives "ifDescr.5".
            if (normalized.StartsWith(kvp.Key + "."))
            {
                var suffix = normalized.Substring(kvp.Key.Length);
                return kvp.Value + suffix;
            }
        }

        // Fallback: return the original OID if no custom name is found
        return oid;
    }
}
