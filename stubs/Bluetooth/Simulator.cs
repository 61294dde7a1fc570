// The simulated Bluetooth peripherals the Bluetooth stand-in (WinRt.cs) works against. One sensor
// is there from the start, so the part can be tried from the example host; tests add their own.
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Bluetooth.StandIn;

public static class BleSimulator
{
    private static readonly List<SimulatedPeripheral> Peripherals =
    [
        new SimulatedPeripheral(0xAABBCCDDEE01, "Norrelio Sensor", -55,
        [
            new SimulatedService(new Guid("0000180f-0000-1000-8000-00805f9b34fb"),
                [new SimulatedCharacteristic(new Guid("00002a19-0000-1000-8000-00805f9b34fb"), GattCharacteristicProperties.Read | GattCharacteristicProperties.Notify, [87])]),
            new SimulatedService(new Guid("0000181a-0000-1000-8000-00805f9b34fb"),
                [
                    new SimulatedCharacteristic(new Guid("00002a6e-0000-1000-8000-00805f9b34fb"), GattCharacteristicProperties.Read | GattCharacteristicProperties.Indicate, [0x34, 0x08]),
                    new SimulatedCharacteristic(new Guid("0000ff01-0000-1000-8000-00805f9b34fb"), GattCharacteristicProperties.Read | GattCharacteristicProperties.Write, [0]),
                ]),
        ]),
    ];

    public static void Add(SimulatedPeripheral peripheral)
    {
        lock (Peripherals) Peripherals.Add(peripheral);
    }

    public static void Remove(SimulatedPeripheral peripheral)
    {
        lock (Peripherals) Peripherals.Remove(peripheral);
    }

    internal static SimulatedPeripheral? Find(ulong address)
    {
        lock (Peripherals) return Peripherals.FirstOrDefault(p => p.Address == address && p.InRange);
    }

    internal static List<SimulatedPeripheral> InRange()
    {
        lock (Peripherals) return Peripherals.Where(p => p.InRange).ToList();
    }
}

public sealed class SimulatedPeripheral(ulong address, string name, short rssi, IReadOnlyList<SimulatedService> services)
{
    private bool _inRange = true;

    public ulong Address { get; } = address;
    public string Name { get; } = name;
    public short Rssi { get; } = rssi;
    public IReadOnlyList<SimulatedService> Services { get; } = services;

    /// <summary>Out of range, the peripheral cannot be found or read, and connected centrals see it disconnect.</summary>
    public bool InRange
    {
        get => _inRange;
        set
        {
            _inRange = value;
            RangeChanged?.Invoke();
        }
    }

    internal event Action? RangeChanged;
}

public sealed class SimulatedService(Guid uuid, IReadOnlyList<SimulatedCharacteristic> characteristics)
{
    public Guid Uuid { get; } = uuid;
    public IReadOnlyList<SimulatedCharacteristic> Characteristics { get; } = characteristics;
}

/// <summary>A characteristic with a value; Notify sends a new value to the centrals that subscribed.</summary>
public sealed class SimulatedCharacteristic(Guid uuid, GattCharacteristicProperties properties, byte[] value)
{
    private GattClientCharacteristicConfigurationDescriptorValue _subscription;

    public Guid Uuid { get; } = uuid;
    public GattCharacteristicProperties Properties { get; } = properties;
    public byte[] Value { get; private set; } = value;
    public bool Subscribed => _subscription != GattClientCharacteristicConfigurationDescriptorValue.None;

    internal event Action<byte[]>? Notified;

    public void Notify(byte[] value)
    {
        Value = value;
        if (Subscribed) Notified?.Invoke(value);
    }

    internal GattCommunicationStatus Configure(GattClientCharacteristicConfigurationDescriptorValue value)
    {
        var allowed = value switch
        {
            GattClientCharacteristicConfigurationDescriptorValue.Notify => Properties.HasFlag(GattCharacteristicProperties.Notify),
            GattClientCharacteristicConfigurationDescriptorValue.Indicate => Properties.HasFlag(GattCharacteristicProperties.Indicate),
            _ => true,
        };
        if (!allowed) return GattCommunicationStatus.ProtocolError;
        _subscription = value;
        return GattCommunicationStatus.Success;
    }

    internal bool CanRead(out byte[] value)
    {
        value = Value;
        return Properties.HasFlag(GattCharacteristicProperties.Read);
    }

    internal GattCommunicationStatus Write(byte[] value)
    {
        if (!Properties.HasFlag(GattCharacteristicProperties.Write) && !Properties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
            return GattCommunicationStatus.AccessDenied;
        Value = value;
        return GattCommunicationStatus.Success;
    }
}
