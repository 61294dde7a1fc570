/*
 * Node types for a tree of a device's GATT services and characteristics, plus a small record for
 * imported points. Service nodes own a live collection of characteristic nodes, and each
 * characteristic carries read/write/notify/indicate flags fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;

namespace Norrelio.Plugin.BluetoothLe.Frontend.ViewModels
{
    public class GattServiceNodeViewModel : ObservableObject
    {
        public Guid Uuid { get; }
        public string Name { get; }
        /// <summary>
        /// Get-only but mutable; adding or removing characteristics raises CollectionChanged, so a
        /// bound tree view updates without replacing the collection.
        /// </summary>
        public ObservableCollection<GattCharacteristicNodeViewModel> Characteristics { get; } = new();

        public GattServiceNodeViewModel(Guid uuid, string name)
        {
            Uuid = uuid;
            Name = name;
        }
    }

    public partial class GattCharacteristicNodeViewModel : ObservableObject
    {
        /// <summary>
        /// IsSelected is the only member that raises change notifications; the identity and
        /// capability flags below cannot change after construction.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;

        public Guid Uuid { get; }
        public string Name { get; }
        public bool CanRead { get; }
        public bool CanWrite { get; }
        public bool CanNotify { get; }
        public bool CanIndicate { get; }

        public GattCharacteristicNodeViewModel(
            Guid uuid,
            string name,
            bool canRead,
            bool canWrite,
            bool canNotify,
            bool canIndicate)
        {
            Uuid = uuid;
            Name = name;
            CanRead = canRead;
            CanWrite = canWrite;
            CanNotify = canNotify;
            CanIndicate = canIndicate;
        }
    }

    public class ImportedBlePoint
    {
        public string Name { get; set; } = "";
        public string ServiceUuid { get; set; } = "";
        public string CharacteristicUuid { get; set; } = "";
        /// <summary>
        /// These defaults match the fallbacks BlePointEditViewModel uses for blank access mode and
        /// data type.
        /// </summary>
        public string AccessMode { get; set; } = "Notify";
        public string DataType { get; set; } = "Int16";
    }
}
