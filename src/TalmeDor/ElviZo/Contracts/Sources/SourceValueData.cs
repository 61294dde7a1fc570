/*
 * Carries one typed value in a set of nullable slots, and ValueType says which slot is meaningful.
 * The From* factories each fill the slot for one CLR type. FromObject picks a factory from the
 * runtime type of any value, and ToObject reads back the slot that ValueType names.
 */
using System.Globalization;

namespace ElviZo.Contracts.Sources;

/// <summary>
/// One value of a source item. <see cref="ValueType"/> says which slot holds it; JSON is kept in
/// both <see cref="JsonValue"/> and <see cref="StringValue"/>, since readers use either.
/// </summary>
public class SourceValueData
{
    public SourceValueType ValueType { get; set; }
    public string? StringValue { get; set; }
    public string? JsonValue { get; set; }
    public bool? BoolValue { get; set; }
    public int? Int32Value { get; set; }
    public long? Int64Value { get; set; }
    public double? DoubleValue { get; set; }
    public byte[]? ByteArrayValue { get; set; }

    /// <summary>
    /// FromObject also uses this for null, giving a String value whose StringValue is null.
    /// </summary>
    public static SourceValueData FromString(string? value) =>
        new() { ValueType = SourceValueType.String, StringValue = value };

    public static SourceValueData FromBool(bool value) =>
        new() { ValueType = SourceValueType.Bool, BoolValue = value };

    public static SourceValueData FromInt32(int value) =>
        new() { ValueType = SourceValueType.Int32, Int32Value = value };

    public static SourceValueData FromInt64(long value) =>
        new() { ValueType = SourceValueType.Int64, Int64Value = value };

    public static SourceValueData FromDouble(double value) =>
        new() { ValueType = SourceValueType.Double, DoubleValue = value };

    public static SourceValueData FromJson(string json) =>
        new() { ValueType = SourceValueType.Json, JsonValue = json, StringValue = json };

    /// <summary>
    /// Kept as round-trip "O" text in invariant culture, so ToObject hands back that string, not a
    /// DateTimeOffset.
    /// </summary>
    public static SourceValueData FromDateTimeOffset(DateTimeOffset value) =>
        new() { ValueType = SourceValueType.DateTimeOffset, StringValue = value.ToString("O", CultureInfo.InvariantCulture) };

    /// <summary>Raw bytes; the string slot holds them as hex pairs ("16 FF").</summary>
    public static SourceValueData FromBytes(byte[] value) =>
        new() { ValueType = SourceValueType.String, ByteArrayValue = value, StringValue = BitConverter.ToString(value).Replace("-", " ") };

    /// <summary>
    /// Arms are tried in order. Small integer types widen to Int32, and uint and ulong go to Int64.
    /// float widens to double, so 0.1f becomes 0.10000000149011612. A DateTime takes its offset
    /// from its Kind: zero for Utc, the local offset otherwise. Enum, Guid and TimeSpan become
    /// their ToString text, so 90 seconds is "00:01:30". Anything unmatched, char included, is
    /// serialized to JSON with default options, so 'a' becomes "\"a\"".
    /// </summary>
    public static SourceValueData FromObject(object? value) => value switch
    {
        null => FromString(null),
        SourceValueData data => data,
        string s => FromString(s),
        bool b => FromBool(b),
        int i => FromInt32(i),
        long l => FromInt64(l),
        double d => FromDouble(d),
        float f => FromDouble(f),
        decimal m => FromDouble((double)m),
        byte or sbyte or short or ushort => FromInt32(Convert.ToInt32(value, CultureInfo.InvariantCulture)),
        uint or ulong => FromInt64(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
        DateTimeOffset dto => FromDateTimeOffset(dto),
        DateTime dt => FromDateTimeOffset(new DateTimeOffset(dt)),
        byte[] bytes => FromBytes(bytes),
        System.Text.Json.JsonElement e => FromJson(e.GetRawText()),
        Enum or Guid or TimeSpan => FromString(value.ToString()),
        _ => FromJson(System.Text.Json.JsonSerializer.Serialize(value)),
    };

    /// <summary>
    /// A slot whose value is null returns null even when ValueType names it. Collection reads like
    /// Json. String, DateTimeOffset and any other type fall to the last arm, which prefers
    /// ByteArrayValue, so a FromBytes value comes back as byte[] even though its ValueType says
    /// String.
    /// </summary>
    public object? ToObject() => ValueType switch
    {
        SourceValueType.Bool => BoolValue,
        SourceValueType.Int32 => Int32Value,
        SourceValueType.Int64 => Int64Value,
        SourceValueType.Double => DoubleValue,
        SourceValueType.Json or SourceValueType.Collection => JsonValue ?? StringValue,
        _ => (object?)ByteArrayValue ?? StringValue,
    };
}
