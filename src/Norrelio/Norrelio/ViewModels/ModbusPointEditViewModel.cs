/*
 * Holds one Modbus point's fields for the point dialog, editable through bindings, and turns them
 * back into a point. Null text fields are shown as empty strings, and GetPoint turns blank ones
 * back into null. The picker lists limit the choices the dialog offers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Modbus;

namespace Norrelio.ViewModels;

/// <summary>Edits one Modbus point in the point dialog.</summary>
public partial class ModbusPointEditViewModel : ObservableObject
{
    [ObservableProperty] private string _id;
    [ObservableProperty] private string _name;
    [ObservableProperty] private ModbusPointArea _area;
    [ObservableProperty] private int _address;
    [ObservableProperty] private SourceValueType _valueType;
    [ObservableProperty] private SourceItemAccess _access;
    [ObservableProperty] private string _category;
    [ObservableProperty] private string _unit;
    [ObservableProperty] private string _notes;

    public ModbusPointArea[] Areas { get; } = Enum.GetValues<ModbusPointArea>();
    /// <summary>
    /// Only Int32 and Bool are offered as value types.
    /// </summary>
    public SourceValueType[] ValueTypes { get; } = [SourceValueType.Int32, SourceValueType.Bool];
    public SourceItemAccess[] Accesses { get; } = [SourceItemAccess.Read, SourceItemAccess.Write, SourceItemAccess.ReadWrite];

    /// <summary>With no point, a new one with a fresh id, reading holding register 0.</summary>
    public ModbusPointEditViewModel(ModbusPointDto? point)
    {
        // A new point gets the name "New Modbus Point"; all its other fields come from
        // ModbusPointDto's own defaults.
        var p = point ?? new ModbusPointDto { Name = "New Modbus Point" };
        _id = p.Id;
        _name = p.Name;
        _area = p.Area;
        _address = p.Address;
        // A point with no stored type takes one from its area: Coils and DiscreteInputs give Bool,
        // any other area gives Int32. For example, a stored coil with a null ValueType opens as
        // Bool.
        _valueType = p.ValueType ?? (p.Area is ModbusPointArea.Coils or ModbusPointArea.DiscreteInputs ? SourceValueType.Bool : SourceValueType.Int32);
        _access = p.Access;
        // Null category, unit and notes become empty strings so the text boxes bind to text.
        _category = p.Category ?? "";
        _unit = p.Unit ?? "";
        _notes = p.Notes ?? "";
    }

    /// <summary>Text fields trimmed; blank optional fields become null.</summary>
    public ModbusPointDto GetPoint() => new()
    {
        Id = Id.Trim(),
        Name = Name.Trim(),
        Area = Area,
        Address = Address,
        ValueType = ValueType,
        Access = Access,
        Category = string.IsNullOrWhiteSpace(Category) ? null : Category.Trim(),
        Unit = string.IsNullOrWhiteSpace(Unit) ? null : Unit.Trim(),
        Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
    };
}
