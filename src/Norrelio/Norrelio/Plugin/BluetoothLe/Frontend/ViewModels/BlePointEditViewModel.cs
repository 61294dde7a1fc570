/*
 * Backs an editor for a single BLE data point: the constructor fills the generated observable
 * properties from an existing BlePointDto or from defaults for a new point, the UI edits those
 * properties, and GetPoint builds a new DTO from the current values. Defaults are applied both
 * when loading and when saving, so blank type, access mode or Id fields never reach the returned
 * DTO.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using Norrelio.Plugin.BluetoothLe.Contracts;

namespace Norrelio.Plugin.BluetoothLe.Frontend.ViewModels
{
    public partial class BlePointEditViewModel : ObservableObject
    {
        /// <summary>
        /// These lists only feed the choices shown to the user; nothing here checks that DataType
        /// or AccessMode is one of them, and GetPoint passes through any non-blank value after
        /// trimming.
        /// </summary>
        public List<string> DataTypes { get; } = new()
        { "Int16", "UInt16", "Int32", "UInt32", "Int32BE", "UInt32BE", "Float", "Double", "Bool", "Byte", "String", "Hex" };

        public List<string> AccessModes { get; } = new() { "Notify", "Indicate", "ReadPolling", "Write", "WriteWithoutResponse" };

        [ObservableProperty]
        private string _id = string.Empty;

        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _dataType = "Int16";

        [ObservableProperty]
        private int _byteOffset = 0;

        [ObservableProperty]
        private int _byteLength = 0;

        [ObservableProperty]
        private string _serviceUuid = string.Empty;

        [ObservableProperty]
        private string _characteristicUuid = string.Empty;

        [ObservableProperty]
        private string _accessMode = "Notify";

        public BlePointEditViewModel(BlePointDto? point = null)
        {
            if (point != null)
            {
                // Backing fields are set directly rather than through the generated properties, so
                // no PropertyChanged events fire during construction; a blank Id gets a new GUID
                // in hyphenated "D" form.
                _id = string.IsNullOrWhiteSpace(point.Id) ? Guid.NewGuid().ToString("D") : point.Id;
                _name = point.Name ?? string.Empty;
                _dataType = string.IsNullOrWhiteSpace(point.DataType) ? "Int16" : point.DataType;
                _byteOffset = point.ByteOffset;
                _byteLength = point.ByteLength;
                _serviceUuid = point.ServiceUuid ?? string.Empty;
                _characteristicUuid = point.CharacteristicUuid ?? string.Empty;
                _accessMode = string.IsNullOrWhiteSpace(point.AccessMode) ? "Notify" : point.AccessMode;
            }
            else
            {
                _id = Guid.NewGuid().ToString("D");
                _name = "New Characteristic Point";
                _dataType = "Int16";
                _accessMode = "Notify";
            }
        }

        /// <summary>
        /// Normalizes on each call: Id and Name are trimmed, negative offsets and lengths are
        /// clamped (ByteOffset -3 gives 0), and " Notify " becomes "Notify"; a blank Id yields a
        /// fresh GUID each time, so two calls can return different Ids.
        /// </summary>
        public BlePointDto GetPoint()
        {
            return new BlePointDto
            {
                Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("D") : Id.Trim(),
                Name = Name.Trim(),
                DataType = string.IsNullOrWhiteSpace(DataType) ? "Int16" : DataType.Trim(),
                ByteOffset = ByteOffset < 0 ? 0 : ByteOffset,
                ByteLength = ByteLength < 0 ? 0 : ByteLength,
                ServiceUuid = ServiceUuid.Trim(),
                CharacteristicUuid = CharacteristicUuid.Trim(),
                AccessMode = string.IsNullOrWhiteSpace(AccessMode) ? "Notify" : AccessMode.Trim()
            };
        }
    }
}
