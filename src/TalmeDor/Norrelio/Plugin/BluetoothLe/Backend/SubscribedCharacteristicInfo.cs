using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Norrelio.Plugin.BluetoothLe.Backend;

/// <summary>
/// Represents a subscribed BLE characteristic and raises parsed values
/// whenever the characteristic value changes.
/// </summary>
internal sealed class SubscribedCharacteristicInfo : IDisposable
{
    public string PointId { get; }
    public string PointName { get; }
    public GattDeviceService Service { get; }
    public GattCharacteristic Characteristic { get; }

    /// <summary>The binary data type (e.g. "int16", "float", "byte").</summary>
    public string DataType { get; }

    /// <summary>The starting byte index to read in the GATT packet.</summary>
    public int ByteOffset { get; }

    /// <summary>The count of bytes expected for the target data type.</summary>
    public int ByteLength { get; }

    /// <summary>The GATT access method; defaults to "Notify".</summary>
    public string AccessMode { get; }

    /// <summary>
    /// Fired when the BLE characteristic value changes and has been successfully parsed.
    /// Parameters: PointId, ParsedTypedValue.
    /// </summary>
    public event Action<string, object>? ValueParsed;

    public SubscribedCharacteristicInfo(
        string pointId,
        string pointName,
        GattDeviceService service,
        GattCharacteristic characteristic,
        string dataType,
        int byteOffset,
        int byteLength,
        string accessMode)
    {
        PointId = pointId;
        PointName = pointName;
        Service = service;
        Characteristic = characteristic;
        DataType = dataType;
        ByteOffset = byteOffset;
        ByteLength = byteLength;
        // A null access mode falls back to "Notify"; every other value is kept as given.
        AccessMode = accessMode ?? "Notify";
    }

    /// <summary>
    /// BLE update handler. Parses incoming byte array based on mapped offset and data type.
    /// </summary>
    public void OnValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        // Any exception while reading or parsing drops this one update: ValueParsed is not raised
        // and nothing reaches the caller of the event.
        try
        {
            var buffer = args.CharacteristicValue;
            if (buffer == null) return;

            var data = buffer.ToArray();
            var typedValue = ParseValue(data);

            // ParseValue returns null only for an empty packet, so any non-empty packet raises
            // ValueParsed.
            if (typedValue != null)
            {
                ValueParsed?.Invoke(PointId, typedValue);
            }
        }
        catch
        {
            // Parsing failures of a single point are ignored
        }
    }

    /// <summary>
    /// Parses binary byte packets into target scalar values (Little Endian native maps).
    /// </summary>
    public object? ParseValue(byte[]? rawData)
    {
        if (rawData == null || rawData.Length == 0) return null;

        // Clamp ByteOffset to the last byte of rawData
        int safeOffset = Math.Min(ByteOffset, rawData.Length - 1);
        int availableBytes = rawData.Length - safeOffset;

        // Type names match case-insensitively. BitConverter reads in the machine's byte order; the
        // "be" types are big-endian and Hex gives the bytes from the offset as hex text. An unknown
        // type yields the byte at the offset as decimal text.
        return DataType.ToLowerInvariant() switch
        {
            "int16" => availableBytes >= 2 ? BitConverter.ToInt16(rawData, safeOffset) : rawData[safeOffset],
            "uint16" => availableBytes >= 2 ? BitConverter.ToUInt16(rawData, safeOffset) : rawData[safeOffset],
            "int32" => availableBytes >= 4 ? BitConverter.ToInt32(rawData, safeOffset) : rawData[safeOffset],
            "int32be" => availableBytes >= 4 ? System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(rawData.AsSpan(safeOffset)) : rawData[safeOffset],
            "uint32be" => availableBytes >= 4 ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(rawData.AsSpan(safeOffset)) : rawData[safeOffset],
            "hex" => Convert.ToHexString(rawData, safeOffset, availableBytes),
            "uint32" => availableBytes >= 4 ? BitConverter.ToUInt32(rawData, safeOffset) : rawData[safeOffset],
            "float" => availableBytes >= 4 ? BitConverter.ToSingle(rawData, safeOffset) : 0f,
            "double" => availableBytes >= 8 ? BitConverter.ToDouble(rawData, safeOffset) : 0d,
            "bool" or "boolean" => rawData[safeOffset] != 0,
            "byte" => rawData[safeOffset],
            "string" => Encoding.UTF8.GetString(rawData, safeOffset, availableBytes),
            _ => rawData[safeOffset].ToString(),
        };
    }

    public void Dispose()
    {
        // Subscribers are cleared first, so a change that still arrives during or after disposal
        // raises nothing.
        ValueParsed = null;
        // Failures while detaching the handler are ignored so Dispose never throws.
        try
        {
            Characteristic.ValueChanged -= OnValueChanged;
        }
        catch
        {
        }
    }
}
