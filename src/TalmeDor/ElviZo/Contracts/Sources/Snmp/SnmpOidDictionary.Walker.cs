using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElviZo.Contracts.Sources.Snmp;

/// <summary>
/// Process-wide OID-to-name map. Defaults load once, and custom files add or overwrite entries.
/// </summary>
public static class SnmpOidDictionary
{
    private static readonly ConcurrentDictionary<string, string> _oids;

    static SnmpOidDictionary()
    {
        // Case-insensitive lookup of OIDs
        _oids = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Add standard system defaults in .1.3.6.1.2.1
        AddDefault(".1.3.6.1.2.1.1.1.0", "sysDescr");
        AddDefault(".1.3.6.1.2.1.1.2.0", "sysObjectID");
        AddDefault(".1.3.6.1.2.1.1.3.0", "sysUpTime");
        AddDefault(".1.3.6.1.2.1.1.4.0", "sysContact");
        AddDefault(".1.3.6.1.2.1.1.5.0", "sysName");
        AddDefault(".1.3.6.1.2.1.1.6.0", "sysLocation");
        AddDefault(".1.3.6.1.2.1.1.7.0", "sysServices");

        AddDefault(".1.3.6.1.2.1.2.1.0", "ifNumber");
        // Table column OIDs have no .0 suffix. GetName matches their rows by prefix, e.g.
        // .1.3.6.1.2.1.2.2.1.2.3 gives ifDescr.3.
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

        AddDefault(".1.3.6.1.2.1.4.1.0", "ipForwarding");
        AddDefault(".1.3.6.1.2.1.4.2.0", "ipDefaultTTL");
        AddDefault(".1.3.6.1.2.1.4.3.0", "ipInReceives");

        AddDefault(".1.3.6.1.2.1.6.1.0", "tcpRtoAlgorithm");
        AddDefault(".1.3.6.1.2.1.6.2.0", "tcpRtoMin");
        AddDefault(".1.3.6.1.2.1.6.3.0", "tcpRtoMax");
        AddDefault(".1.3.6.1.2.1.6.4.0", "tcpMaxConn");
        AddDefault(".1.3.6.1.2.1.6.5.0", "tcpActiveOpens");
        AddDefault(".1.3.6.1.2.1.6.6.0", "tcpPassiveOpens");

        AddDefault(".1.3.6.1.2.1.7.1.0", "udpInDatagrams");
        AddDefault(".1.3.6.1.2.1.7.4.0", "udpOutDatagrams");

        AddDefault(".1.3.6.1.2.1.11.1.0", "snmpInPkts");
        AddDefault(".1.3.6.1.2.1.11.2.0", "snmpOutPkts");
        AddDefault(".1.3.6.1.2.1.11.3.0", "snmpInBadVersions");
    }

    private static void AddDefault(string oid, string name) => _oids[oid] = name;

    /// <summary>
    /// Loads external OID mappings from a CSV file at the specified path.
    /// If the file does not exist, a default one is automatically created.
    /// </summary>
    public static int LoadCustomDictionary(string filePath)
    {
        // A missing file is created with a sample and returns 0; its entries load only on a later
        // call.
        if (!File.Exists(filePath))
        {
            try
            {
                var dir = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# SNMP OID Dictionary Extensions");
                sb.AppendLine("# Format: OID, Name");
                sb.AppendLine(".1.3.6.1.2.1.1.1.0,sysDescr");
                sb.AppendLine(".1.3.6.1.2.1.1.2.0,sysObjectID");
                sb.AppendLine(".1.3.6.1.2.1.1.3.0,sysUpTime");
                sb.AppendLine(".1.3.6.1.2.1.1.5.0,sysName");
                sb.AppendLine("#.1.3.6.1.4.1.9999.1.1,MyPrivateSensor");
                File.WriteAllText(filePath, sb.ToString());
            }
            catch
            {
                // Ignore failure to create the dictionary file
            }
            return 0;
        }

        int added = 0;
        // A read failure keeps the entries already added and returns their count.
        try
        {
            var lines = File.ReadAllLines(filePath);
            foreach (var lineRaw in lines)
            {
                var line = lineRaw.Trim();
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                {
                    continue;
                }

                // Splits at the first comma only, so a name may itself contain commas.
                var parts = line.Split(new[] { ',' }, 2);
                if (parts.Length < 2)
                {
                    continue;
                }

                var oid = parts[0].Trim();
                var name = parts[1].Trim();

                if (string.IsNullOrEmpty(oid) || string.IsNullOrEmpty(name))
                {
                    continue;
                }

                // Normalize leading dot
                if (!oid.StartsWith(".")) oid = "." + oid;

                // Overwrites defaults and earlier lines. The count is of lines, so a duplicate OID
                // is counted twice.
                _oids[oid] = name;
                added++;
            }
        }
        catch
        {
            // Ignore loading exceptions silently
        }

        return added;
    }

    /// <summary>
    /// Returns the name for a given OID. If not found directly, checks partial matches for arrays/subindexes.
    /// </summary>
    public static string GetName(string oid)
    {
        // Blank input gives an empty string, not the input.
        if (string.IsNullOrWhiteSpace(oid)) return string.Empty;

        // 1. Direct match
        if (_oids.TryGetValue(oid, out var name))
        {
            return name;
        }

        // 2. Normalize leading dot and check again
        var normalized = oid.StartsWith(".") ? oid : "." + oid;
        // Matching ignores case, but the missing leading dot is added only for this second lookup.
        if (_oids.TryGetValue(normalized, out name))
        {
            return name;
        }

        // 3. Prefix match for arrays/indexed values (e.g. ifDescr.1)
        foreach (var kvp in _oids.OrderByDescending(k => k.Key.Length))
        {
            // Longest keys are tried first so the most specific entry wins. The trailing dot stops
            // .1.3.6.1.2.1.2.2.1.10 from matching the key .1.3.6.1.2.1.2.2.1.1.
            if (normalized.StartsWith(kvp.Key + "."))
            {
                // The suffix keeps its leading dot, so ifDescr and ".5" give "ifDescr.5".
                var suffix = normalized.Substring(kvp.Key.Length);
                return kvp.Value + suffix;
            }
        }

        // Unknown OIDs come back exactly as given, without the added dot.
        return oid; // Fallback to raw OID
    }
}
