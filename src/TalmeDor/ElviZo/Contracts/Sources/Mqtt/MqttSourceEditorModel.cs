namespace ElviZo.Contracts.Sources.Mqtt;

/// <summary>
/// Shape the UI editor will bind to. Decoupled from SourceDto so the editor can
/// store things like cert paths, cert passwords, and auth mode without needing
/// core model changes. Codec converts to/from SourceDto for persistence.
/// </summary>
public sealed class MqttSourceEditorModel
{
    /// <summary>
    /// The defaults here match the fallbacks in MqttSourceSettingsCodec, so a new model and one
    /// read from empty settings agree.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New MQTT Source";
    public bool Enabled { get; set; } = true;
    public string BrokerHost { get; set; } = "localhost";
    public int Port { get; set; } = 1883;
    public string Notes { get; set; } = "";

    public MqttAuthMode AuthMode { get; set; } = MqttAuthMode.Anonymous;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool UseTls { get; set; }
    public string ClientCertPath { get; set; } = "";
    public string ClientCertPassword { get; set; } = "";

    public string ClientId { get; set; } = "";
    public bool CleanSession { get; set; } = true;
    public int KeepAliveSeconds { get; set; } = 60;
    public int ConnectTimeoutMs { get; set; } = 5000;
    public int ReconnectIntervalMs { get; set; } = 5000;

    public List<MqttTopicDto> Topics { get; set; } = [];

    /// <summary>
    /// Holds every setting key not in the codec's known list, so keys owned by others survive a
    /// load and save.
    /// </summary>
    public Dictionary<string, string> ExtraSettings { get; set; } = [];
}
