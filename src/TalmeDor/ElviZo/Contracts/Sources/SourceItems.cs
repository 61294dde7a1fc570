/*
 * Declares the data passed to and from source adapters. Catalog snapshots hold item descriptors,
 * and value snapshots hold timestamped values. Read, write, command and connection test each have
 * a request and a result type, and each result pairs a Success flag with an Error string.
 */
namespace ElviZo.Contracts.Sources;

public class SourceItemValue
{
    public string ItemId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty SourceValueData with ValueType String (0) and no slot filled, so Value is
    /// never null on a new instance.
    /// </summary>
    public SourceValueData Value { get; set; } = new();
    /// <summary>
    /// Has no initializer, so an unset timestamp is DateTimeOffset.MinValue, unlike the snapshot
    /// types below, which default to UtcNow.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; }
    /// <summary>True when the value was answered from the adapter's cache rather than the device.</summary>
    public bool FromCache { get; set; }
    /// <summary>How many rule-triggered writes led to this value (loop guard).</summary>
    public int TriggerDepth { get; set; }
}

public class SourceCommandParameterDescriptor
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public SourceValueType ValueType { get; set; }
    public bool Required { get; set; }
    public string? Notes { get; set; }
    public List<string>? AllowedValues { get; set; }
}

public class SourceItemDescriptor
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public SourceItemKind Kind { get; set; }
    public SourceItemAccess Access { get; set; }
    public SourceValueType ValueType { get; set; }
    public string? Path { get; set; }
    public string? Category { get; set; }
    public string? Unit { get; set; }
    public string? Notes { get; set; }
    public bool IsBrowsable { get; set; }
    public bool IsCached { get; set; }
    public bool IsArray { get; set; }
    public bool SupportsMonitoring { get; set; }
    /// <summary>
    /// Keys match case-insensitively on a new instance, so "Unit" and "unit" are the same entry.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<SourceCommandParameterDescriptor> Parameters { get; set; } = new();
}

public class SourceCatalogSnapshot
{
    public Guid SourceId { get; set; }
    /// <summary>
    /// Set to the UTC time the object was constructed, not the time its items were filled in.
    /// </summary>
    public DateTimeOffset RefreshedAt { get; set; } = DateTimeOffset.UtcNow;
    public string? Detail { get; set; }
    public List<SourceItemDescriptor> Items { get; set; } = new();
}

public class SourceValuesSnapshot
{
    public Guid SourceId { get; set; }
    /// <summary>
    /// Set at construction in UTC, so a caller that fills Values later should set it again if the
    /// read time matters.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>True when the snapshot holds every value of the source, not just changes.</summary>
    public bool FullSnapshot { get; set; }
    public List<SourceItemValue> Values { get; set; } = new();
}

public class SourceReadRequest
{
    public string ItemId { get; set; } = string.Empty;
}

public class SourceReadResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public SourceItemValue? ItemValue { get; set; }
}

public class SourceWriteRequest
{
    public string ItemId { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty (ValueType String, no slot filled), so a request built without setting Value
    /// writes that empty value.
    /// </summary>
    public SourceValueData Value { get; set; } = new();
    /// <summary>Asks the adapter to read the item back into <see cref="SourceWriteResult.ReadBackValue"/>.</summary>
    public bool ConfirmReadBack { get; set; }
    public int TriggerDepth { get; set; }
}

public class SourceWriteResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public SourceItemValue? ReadBackValue { get; set; }
}

public class SourceCommandRequest
{
    public string ItemId { get; set; } = string.Empty;
    /// <summary>
    /// Parameter names match case-insensitively, so "Speed" and "speed" are one entry, and adding
    /// both throws.
    /// </summary>
    public Dictionary<string, SourceValueData> Parameters { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public class SourceCommandResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
    public SourceValueData? ResultValue { get; set; }
}

public class SourceTestResult
{
    public bool Success { get; set; }
    public string? Detail { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Set in UTC when the result object is constructed.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    public SourceCapabilities? Capabilities { get; set; }
    /// <summary>
    /// Zero until the producer sets it.
    /// </summary>
    public int RoundTripMs { get; set; }
}
