namespace ElviZo.Contracts.Sources;

// The parts spell several of these values more than one way; each concept has one member and the
// other spellings are aliases of equal value.

public enum SourceConnectionState
{
    Stopped = 0,
    Idle = Stopped,
    Disabled = Stopped,
    Connecting = 1,
    Starting = Connecting,
    Connected = 2,
    Running = Connected,
    Degraded = 3,
    Disconnected = 4,
    NotConnected = Disconnected,
    Error = 5,
    Failed = Error,
    Faulted = Error,
}

public enum SourceValueType
{
    String = 0,
    Text = String,
    Int32 = 1,
    Int = Int32,
    Int64 = 2,
    Double = 3,
    Float64 = Double,
    Real = Double,
    Number = Double,
    Bool = 4,
    Boolean = Bool,
    Json = 5,
    JsonValue = Json,
    Object = Json,
    DateTimeOffset = 6,
    Collection = 7,
}

// Not [Flags], so each value prints under its first name (Read, not Readable); HasFlag and |
// still work.
public enum SourceItemAccess
{
    None = 0,
    Read = 1,
    ReadOnly = Read,
    Readable = Read,
    Write = 2,
    WriteOnly = Write,
    ReadWrite = Read | Write,
    Execute = 4,
    Trigger = Execute,
}

public enum SourceItemKind
{
    Tag = 0,
    Value = Tag,
    Point = Tag,
    Metric = Tag,
    Variable = Tag,
    Input = Tag,
    Scalar = Tag,
    Measurement = Tag,
    Command = 1,
    Property = 2,
    Event = 3,
    Object = 4,
}
