/*
 * Holds one device row in the BLE browser: name, MAC text and its numeric form, signal strength,
 * and whether it is configured or has an active GATT session.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Norrelio.Plugin.BluetoothLe.Frontend.ViewModels
{
    public partial class DiscoveredBleDeviceViewModel : ObservableObject
    {
        [ObservableProperty]
        private string _name = "";

        [ObservableProperty]
        private string _macAddress = "";

        [ObservableProperty]
        private ulong _rawAddress;

        [ObservableProperty]
        private short _rssi;

        [ObservableProperty]
        private bool _isConfigured;

        [ObservableProperty]
        private bool _isConnected;
    }
}
