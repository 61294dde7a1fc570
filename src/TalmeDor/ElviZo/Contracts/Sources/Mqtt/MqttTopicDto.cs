using ElviZo.Contracts.Sources;

namespace ElviZo.Contracts.Sources.Mqtt;

/// <summary>
/// Plugin's lightweight topic descriptor, serialized into SourceDto.Settings JSON.
/// Kept here so the plugin UI can list, add, and configure topics without requiring
/// a core model change.
/// </summary>
public sealed class MqttTopicDto
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Topic { get; set; } = "";

    /// <summary>Subscribe from broker into Norrelio (inbound).</summary>
    public bool Subscribe { get; set; } = true;

    /// <summary>Publish from Norrelio to broker (outbound).</summary>
    public bool Publish { get; set; }

    /// <summary>
    /// No range is enforced here; the editor offers 0, 1 and 2.
    /// </summary>
    public int QoS { get; set; }

    public bool Retain { get; set; }

    /// <summary>
    /// String is the default when the stored JSON has no ValueType, and it is also the value used
    /// for "(auto)" in the topic editor.
    /// </summary>
    public SourceValueType ValueType { get; set; } = SourceValueType.String;

    public string? Category { get; set; }

    public string? Unit { get; set; }

    public string? Notes { get; set; }
}
