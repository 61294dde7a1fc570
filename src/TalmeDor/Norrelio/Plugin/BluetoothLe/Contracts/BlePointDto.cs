namespace Norrelio.Plugin.BluetoothLe.Contracts;

/// <summary>
/// One GATT characteristic read, subscribed or written by a BLE source: where it is (service and
/// characteristic UUID), how its bytes are read (DataType from ByteOffset) and how it is used
/// (AccessMode: Notify, Indicate, ReadPolling, Write, WriteWithoutResponse).
/// </summary>
public sealed class BlePointDto
{
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = "";
    public string? DataType { get; set; }
    public string? ServiceUuid { get; set; }
    public string CharacteristicUuid { get; set; } = "";
    public string? AccessMode { get; set; }
    public int ByteOffset { get; set; }
    public int ByteLength { get; set; }
}
