using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElviZo.Utils;

/// <summary>
/// The project's JSON settings: property names match case-insensitively and enums are written as
/// their names (numbers are read too).
/// </summary>
public static class JsonUtil
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public static T? FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    public static string ToJson(object value) => JsonSerializer.Serialize(value, Options);
}
