using System;
using System.Collections.Generic;
using System.Globalization;

namespace Norrelio.Plugin.BluetoothLe.Backend;

/// <summary>
/// Represents an internal lookup registry storing universal descriptive titles
/// matched against standard 16-bit Bluetooth SIG assignments.
/// </summary>
public static class GattUuidRegistry
{
    /// <summary>
    /// Keys use the hyphenated lowercase form that Guid.ToString() produces, so the lookups below
    /// match without reformatting.
    /// </summary>
    private static readonly Dictionary<string, string> StandardServices = new(StringComparer.OrdinalIgnoreCase)
    {
        { "00001800-0000-1000-8000-00805f9b34fb", "Generic Access (0x1800)" },
        { "00001801-0000-1000-8000-00805f9b34fb", "Generic Attribute (0x1801)" },
        { "0000180a-0000-1000-8000-00805f9b34fb", "Device Information (0x180A)" },
        { "0000180f-0000-1000-8000-00805f9b34fb", "Battery Service (0x180F)" },
        { "0000180d-0000-1000-8000-00805f9b34fb", "Heart Rate (0x180D)" },
        { "0000181a-0000-1000-8000-00805f9b34fb", "Environmental Sensing (0x181A)" },
        { "00001809-0000-1000-8000-00805f9b34fb", "Health Thermometer (0x1809)" },
        { "00001816-0000-1000-8000-00805f9b34fb", "Cycling Speed & Cadence (0x1816)" },
        { "00001814-0000-1000-8000-00805f9b34fb", "Running Speed & Cadence (0x1814)" },
        { "0000180e-0000-1000-8000-00805f9b34fb", "Phone Alert Status (0x180E)" },
        { "00001815-0000-1000-8000-00805f9b34fb", "Automation IO (0x1815)" },
        { "00001802-0000-1000-8000-00805f9b34fb", "Immediate Alert (0x1802)" },
        { "00001803-0000-1000-8000-00805f9b34fb", "Link Loss (0x1803)" },
        { "00001804-0000-1000-8000-00805f9b34fb", "Tx Power (0x1804)" }
    };

    private static readonly Dictionary<string, string> StandardCharacteristics = new(StringComparer.OrdinalIgnoreCase)
    {
        { "00002a00-0000-1000-8000-00805f9b34fb", "Device Name (0x2A00)" },
        { "00002a01-0000-1000-8000-00805f9b34fb", "Appearance (0x2A01)" },
        { "00002a19-0000-1000-8000-00805f9b34fb", "Battery Level (0x2A19)" },
        { "00002a37-0000-1000-8000-00805f9b34fb", "Heart Rate Measurement (0x2A37)" },
        { "00002a38-0000-1000-8000-00805f9b34fb", "Body Sensor Location (0x2A38)" },
        { "00002a6e-0000-1000-8000-00805f9b34fb", "Temperature (0x2A6E)" },
        { "00002a6f-0000-1000-8000-00805f9b34fb", "Humidity (0x2A6F)" },
        { "00002a6d-0000-1000-8000-00805f9b34fb", "Pressure (0x2A6D)" },
        { "00002a29-0000-1000-8000-00805f9b34fb", "Manufacturer Name (0x2A29)" },
        { "00002a24-0000-1000-8000-00805f9b34fb", "Model Number (0x2A24)" },
        { "00002a25-0000-1000-8000-00805f9b34fb", "Serial Number (0x2A25)" },
        { "00002a26-0000-1000-8000-00805f9b34fb", "Firmware Revision (0x2A26)" },
        { "00002a27-0000-1000-8000-00805f9b34fb", "Hardware Revision (0x2A27)" },
        { "00002a28-0000-1000-8000-00805f9b34fb", "Software Revision (0x2A28)" }
    };

    /// <summary>
    /// Attempts to fetch descriptive label for a service UUID.
    /// </summary>
    public static string GetServiceName(Guid serviceUuid)
    {
        // For example, 0x180F expanded gives "0000180f-0000-1000-8000-00805f9b34fb", which maps to
        // "Battery Service (0x180F)". A UUID that is not listed gets a "Custom Service" label.
        var uuidStr = serviceUuid.ToString();
        return StandardServices.TryGetValue(uuidStr, out var name) ? name : $"Custom Service ({serviceUuid})";
    }

    /// <summary>
    /// Attempts to fetch descriptive label for a characteristic UUID.
    /// </summary>
    public static string GetCharacteristicName(Guid charUuid)
    {
        var uuidStr = charUuid.ToString();
        return StandardCharacteristics.TryGetValue(uuidStr, out var name) ? name : $"Custom Characteristic ({charUuid})";
    }

    /// <summary>
    /// Expands a 16-bit short UUID (e.g. 0x180A) into its corresponding standard 128-bit UUID.
    /// </summary>
    public static Guid To128BitUuid(ushort shortUuid)
    {
        // "x8" pads to eight hex digits. Example: 0x2A37 gives
        // "00002a37-0000-1000-8000-00805f9b34fb", the Bluetooth base UUID carrying the short
        // value.
        var uuidStr = $"{shortUuid:x8}-0000-1000-8000-00805f9b34fb";
        return Guid.Parse(uuidStr);
    }

    /// <summary>
    /// Attempts to parse a string representing either a standard 16-bit hex value (e.g. "2A37", "0x2A37")
    /// or a full 128-bit Guid, resolving it to a valid 128-bit BLE Guid.
    /// </summary>
    public static bool TryParseBleUuid(string? input, out Guid result)
    {
        // On failure, result is always Guid.Empty.
        result = Guid.Empty;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        input = input.Trim();

        // 1. Try standard 128-bit Guid format first
        if (Guid.TryParse(input, out result))
        {
            return true;
        }

        // 2. Try short hex format (e.g. "2A37", "0x2A37", "2a37")
        var hexStr = input.Replace("0x", "").Replace("0X", "").Replace("-", "").Trim();
        // Up to eight digits pass the length check, but ushort limits the value to FFFF.
        // "00002A37" parses to 0x2A37, while "12345" overflows and fails.
        if (hexStr.Length <= 8 && ushort.TryParse(hexStr, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var shortVal))
        {
            result = To128BitUuid(shortVal);
            return true;
        }

        return false;
    }
}
