/*
 * Holds the editable fields of one MQTT topic for an editor form and turns them into a
 * MqttTopicDto. The constructor copies an existing topic into the observable properties, or gives
 * a new topic a fresh GUID id. GetTopic later builds a separate DTO from whatever the form now
 * holds, trimming text and mapping the value-type choice back to the enum. The two lists supply
 * the choices for the QoS and value-type pickers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Mqtt;

namespace Norrelio.ViewModels;

public partial class MqttTopicEditViewModel : ObservableObject
{
    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _topic = string.Empty;

    [ObservableProperty]
    private bool _subscribe = true;

    [ObservableProperty]
    private bool _publish = false;

    /// <summary>
    /// Written by hand because the toolkit generator would name a property for _qos as Qos, while
    /// this one exposes QoS, the name MqttTopicDto uses. SetProperty raises change notification
    /// only when the new value differs.
    /// </summary>
    private int _qos = 0;
    public int QoS
    {
        get => _qos;
        set => SetProperty(ref _qos, value);
    }

    [ObservableProperty]
    private bool _retain = false;

    [ObservableProperty]
    private string _valueTypeString = "(auto)";

    [ObservableProperty]
    private string _category = string.Empty;

    [ObservableProperty]
    private string _unit = string.Empty;

    [ObservableProperty]
    private string _notes = string.Empty;

    public List<int> QoSLevels { get; } = [0, 1, 2];

    public List<string> ValueTypes { get; } = ["(auto)"];

    /// <summary>
    /// Initializes a new instance of the <see cref="MqttTopicEditViewModel"/> class.
    /// </summary>
    /// <param name="topicDto">Optional existing topic DTO, or null for a new topic.</param>
    public MqttTopicEditViewModel(MqttTopicDto? topicDto = null)
    {
        // Distinct drops enum members that share a numeric value, so each value gets a single
        // entry after "(auto)".
        foreach (var vt in Enum.GetValues<SourceValueType>().Distinct())
        {
            ValueTypes.Add(vt.ToString());
        }

        if (topicDto != null)
        {
            Id = topicDto.Id ?? string.Empty;
            Name = topicDto.Name ?? string.Empty;
            Topic = topicDto.Topic ?? string.Empty;
            Subscribe = topicDto.Subscribe;
            Publish = topicDto.Publish;
            QoS = topicDto.QoS;
            Retain = topicDto.Retain;
            // A loaded topic shows its stored enum name, so a topic saved from "(auto)" reappears
            // as String.
            ValueTypeString = topicDto.ValueType.ToString();
            Category = topicDto.Category ?? string.Empty;
            Unit = topicDto.Unit ?? string.Empty;
            Notes = topicDto.Notes ?? string.Empty;
        }
        else
        {
            Id = Guid.NewGuid().ToString();
        }
    }

    /// <summary>
    /// Returns a new <see cref="MqttTopicDto"/> built from current editor state.
    /// </summary>
    public MqttTopicDto GetTopic()
    {
        var valueType = SourceValueType.String;
        // Both "(auto)" and any text that does not parse as a SourceValueType fall back to String.
        if (ValueTypeString != "(auto)" &&
            Enum.TryParse<SourceValueType>(ValueTypeString, out var parsed))
        {
            valueType = parsed;
        }

        // Id, Name and Topic are trimmed but kept even when empty. The optional fields become null
        // when blank: for example, Unit "  " gives null and " kWh " gives "kWh".
        return new MqttTopicDto
        {
            Id = Id.Trim(),
            Name = Name.Trim(),
            Topic = Topic.Trim(),
            Subscribe = Subscribe,
            Publish = Publish,
            QoS = QoS,
            Retain = Retain,
            ValueType = valueType,
            Category = string.IsNullOrWhiteSpace(Category) ? null : Category.Trim(),
            Unit = string.IsNullOrWhiteSpace(Unit) ? null : Unit.Trim(),
            Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
        };
    }
}
