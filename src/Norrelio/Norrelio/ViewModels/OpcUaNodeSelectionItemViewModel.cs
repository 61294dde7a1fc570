/*
 * Wraps one source item descriptor as a selectable row, exposing its fields as strings and
 * reporting each change of the checked state through an optional callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElviZo.Contracts.Sources;

namespace Norrelio.ViewModels
{
    public partial class OpcUaNodeSelectionItemViewModel : ObservableObject
    {
        private readonly System.Action? _onSelectionChanged;

        public SourceItemDescriptor Descriptor { get; }

        [ObservableProperty]
        private bool _isSelected;

        public string NodeId => Descriptor.Id;
        public string Path => Descriptor.Path;
        public string DisplayName => Descriptor.DisplayName;
        public string ValueType => Descriptor.ValueType.ToString();
        public string Access => Descriptor.Access.ToString();

        public OpcUaNodeSelectionItemViewModel(SourceItemDescriptor desc, bool isChecked, System.Action? onSelectionChanged = null)
        {
            Descriptor = desc;
            // Sets the backing field directly, so the initial value raises no change notification
            // and does not invoke the callback.
            _isSelected = isChecked;
            _onSelectionChanged = onSelectionChanged;
        }

        partial void OnIsSelectedChanged(bool value)
        {
            _onSelectionChanged?.Invoke();
        }
    }
}
