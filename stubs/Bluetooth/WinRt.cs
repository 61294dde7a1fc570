// Stand-in for the Windows Bluetooth LE API (Windows.Devices.Bluetooth*, Windows.Storage.Streams,
// Windows.Foundation), which cannot run here: only the types and members the Bluetooth part calls,
// working against the simulated peripherals of BleSimulator instead of a radio.
using System.Runtime.CompilerServices;
using Bluetooth.StandIn;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>An asynchronous operation: awaitable, or turned into a Task with AsTask.</summary>
    public sealed class IAsyncOperation<T>(Task<T> task)
    {
        /// <summary>
        /// Windows declares IAsyncOperation as an interface, but in this stub it is a class
        /// wrapping a Task, and every operation here is already complete when returned because it
        /// is built with Task.FromResult.
        /// </summary>
        internal Task<T> Task { get; } = task;
        public TaskAwaiter<T> GetAwaiter() => Task.GetAwaiter();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this IAsyncOperation<T> operation) => operation.Task;
        /// <summary>
        /// Cancelling the token here only stops the wait, whereas the Windows AsTask overload also
        /// cancels the underlying operation.
        /// </summary>
        public static Task<T> AsTask<T>(this IAsyncOperation<T> operation, CancellationToken ct) => operation.Task.WaitAsync(ct);
        public static byte[] ToArray(this IBuffer buffer) => buffer.Data.ToArray();
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        /// <summary>
        /// The Windows IBuffer exposes Capacity and Length, not its bytes; Data exists only in this
        /// stub.
        /// </summary>
        byte[] Data { get; }
    }

    internal sealed class Buffer(byte[] data) : IBuffer
    {
        public byte[] Data { get; } = data;
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly List<byte> _bytes = new();
        public void WriteBytes(byte[] value) => _bytes.AddRange(value);
        public IBuffer DetachBuffer() => new Buffer(_bytes.ToArray());
        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }
    public enum BluetoothCacheMode { Cached, Uncached }
    public enum BluetoothError { Success, RadioNotAvailable, ResourceInUse, DeviceNotConnected, OtherError }

    /// <summary>A peripheral opened by address; null when no simulated peripheral is in range there.</summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedPeripheral _peripheral;

        private BluetoothLEDevice(SimulatedPeripheral peripheral)
        {
            _peripheral = peripheral;
            peripheral.RangeChanged += OnRangeChanged;
        }

        public string Name => _peripheral.Name;
        /// <summary>
        /// Connected whenever the peripheral is in range, even before any GATT call, whereas
        /// Windows reports Connected only while a connection is open.
        /// </summary>
        public BluetoothConnectionStatus ConnectionStatus => _peripheral.InRange ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;
        public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

        public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            new(Task.FromResult(BleSimulator.Find(bluetoothAddress) is { } p ? new BluetoothLEDevice(p) : null));

        /// <summary>
        /// cacheMode is ignored here, as it is by the service and characteristic calls below, so
        /// results always come from the simulated peripheral rather than a cache.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
            new(Task.FromResult(_peripheral.InRange
                ? new GattDeviceServicesResult(GattCommunicationStatus.Success, _peripheral.Services.Select(s => new GattDeviceService(s)).ToList())
                : new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, [])));

        private void OnRangeChanged() => ConnectionStatusChanged?.Invoke(this, new object());

        public void Dispose() => _peripheral.RangeChanged -= OnRangeChanged;
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }
    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }
    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    [Flags]
    public enum GattCharacteristicProperties
    {
        None = 0,
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16,
        Indicate = 32,
    }

    public sealed class GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
    {
        public GattCommunicationStatus Status { get; } = status;
        public IReadOnlyList<GattDeviceService> Services { get; } = services;
    }

    public sealed class GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
    {
        public GattCommunicationStatus Status { get; } = status;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; } = characteristics;
    }

    public sealed class GattReadResult(GattCommunicationStatus status, IBuffer? value)
    {
        public GattCommunicationStatus Status { get; } = status;
        public IBuffer? Value { get; } = value;
    }

    public sealed class GattWriteResult(GattCommunicationStatus status)
    {
        public GattCommunicationStatus Status { get; } = status;
    }

    public sealed class GattValueChangedEventArgs(IBuffer value)
    {
        public IBuffer CharacteristicValue { get; } = value;
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly SimulatedService _service;
        internal GattDeviceService(SimulatedService service) => _service = service;

        public Guid Uuid => _service.Uuid;

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) =>
            new(Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, _service.Characteristics.Select(c => new GattCharacteristic(c)).ToList())));

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode) =>
            new(Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, _service.Characteristics.Where(c => c.Uuid == characteristicUuid).Select(c => new GattCharacteristic(c)).ToList())));

        public void Dispose() { }
    }

    /// <summary>A characteristic; its value changes reach ValueChanged once notify or indicate is configured.</summary>
    public sealed class GattCharacteristic
    {
        private readonly SimulatedCharacteristic _characteristic;
        private TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? _valueChanged;

        internal GattCharacteristic(SimulatedCharacteristic characteristic)
        {
            _characteristic = characteristic;
            characteristic.Notified += value => _valueChanged?.Invoke(this, new GattValueChangedEventArgs(new Windows.Storage.Streams.Buffer(value)));
        }

        public Guid Uuid => _characteristic.Uuid;
        public GattCharacteristicProperties CharacteristicProperties => _characteristic.Properties;

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged
        {
            add => _valueChanged += value;
            remove => _valueChanged -= value;
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value) =>
            new(Task.FromResult(_characteristic.Configure(value)));

        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) =>
            new(Task.FromResult(_characteristic.CanRead(out var value)
                ? new GattReadResult(GattCommunicationStatus.Success, new Windows.Storage.Streams.Buffer(value))
                : new GattReadResult(GattCommunicationStatus.Unreachable, null)));

        /// <summary>
        /// The write option is ignored in this stub, and the simulated characteristic accepts
        /// either Write or WriteWithoutResponse for both options.
        /// </summary>
        public IAsyncOperation<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption option) =>
            new(Task.FromResult(new GattWriteResult(_characteristic.Write(value.Data))));
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }

    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; init; } = "";
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; init; }
        public short RawSignalStrengthInDBm { get; init; }
        public BluetoothLEAdvertisement Advertisement { get; init; } = new();
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
    {
        public Windows.Devices.Bluetooth.BluetoothError Error { get; init; }
    }

    /// <summary>Sees each simulated peripheral in range advertise, about every 100 ms, until stopped.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private CancellationTokenSource? _scan;

        /// <summary>
        /// ScanningMode is stored but never read in this stub, so Active scanning yields no scan
        /// responses.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

        public void Start()
        {
            _scan = new CancellationTokenSource();
            var token = _scan.Token;
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    foreach (var p in BleSimulator.InRange())
                        Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = p.Address, RawSignalStrengthInDBm = p.Rssi, Advertisement = new BluetoothLEAdvertisement { LocalName = p.Name } });
                    try { await Task.Delay(100, token); } catch (OperationCanceledException) { }
                }
            });
        }

        public void Stop()
        {
            _scan?.Cancel();
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs { Error = Windows.Devices.Bluetooth.BluetoothError.Success });
        }
    }
}
