namespace ElviZo.Contracts.Sources.Modbus;

public enum ModbusPointArea
{
    Coils,
    DiscreteInputs,
    HoldingRegisters,
    InputRegisters,
}

/// <summary>
/// One Modbus address read or written by a source. Registers are Int32 unless ValueType says
/// Bool; coils and discrete inputs are Bool.
/// </summary>
public sealed class ModbusPointDto
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public ModbusPointArea Area { get; set; } = ModbusPointArea.HoldingRegisters;
    public int Address { get; set; }
    public SourceValueType? ValueType { get; set; }
    public SourceItemAccess Access { get; set; } = SourceItemAccess.Read;
    public string? Category { get; set; }
    public string? Unit { get; set; }
    public string? Notes { get; set; }
    public IDictionary<string, string>? Metadata { get; set; }
}
