namespace ElviZo.Contracts.Sources.Modbus;

/// <summary>
/// The shape the Modbus editor binds to; ModbusSourceSettingsCodec converts it to and from a
/// SourceDto. The defaults match the codec's fallbacks.
/// </summary>
public sealed class ModbusSourceEditorModel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? HostOrUrl { get; set; }
    public int Port { get; set; } = 502;
    public string? Notes { get; set; }
    public int UnitId { get; set; } = 1;
    public int ConnectTimeoutMs { get; set; } = 3000;
    public int PollIntervalMs { get; set; } = 1000;
    public int ReconnectIntervalMs { get; set; } = 5000;
    public int HealthCheckIntervalMs { get; set; } = 5000;
    public List<ModbusPointDto> Points { get; set; } = [];

    /// <summary>Setting keys the codec does not know, kept through a load and save.</summary>
    public Dictionary<string, string>? ExtraSettings { get; set; }
}
