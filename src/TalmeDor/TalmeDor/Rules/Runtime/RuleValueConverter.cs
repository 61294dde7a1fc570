using System.Globalization;
using ElviZo.Contracts.Sources;

namespace TalmeDor.Rules.Runtime;

public static class RuleValueConverter
{
    /// <summary>
    /// Converts raw text to a value of the given type (invariant culture). Text that does not
    /// parse as that type is kept as a string value.
    /// </summary>
    public static SourceValueData ConvertToSourceValueData(string raw, SourceValueType type)
    {
        var text = raw.Trim();
        return type switch
        {
            SourceValueType.Bool when bool.TryParse(text, out var b) => SourceValueData.FromBool(b),
            SourceValueType.Bool when text is "1" or "0" => SourceValueData.FromBool(text == "1"),
            SourceValueType.Int32 when int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => SourceValueData.FromInt32(i),
            SourceValueType.Int64 when long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) => SourceValueData.FromInt64(l),
            SourceValueType.Double when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => SourceValueData.FromDouble(d),
            SourceValueType.DateTimeOffset when DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) => SourceValueData.FromDateTimeOffset(t),
            SourceValueType.Json or SourceValueType.Collection => SourceValueData.FromJson(raw),
            _ => SourceValueData.FromString(raw),
        };
    }
}
