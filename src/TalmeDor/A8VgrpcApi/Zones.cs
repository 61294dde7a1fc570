/*
 * Defines two protobuf messages. One carries an IDs target, an arm, disarm or force-arm action and
 * a PIN string; the other carries an IDs target, an arming state and an optional Duration delay.
 * Each class reads and writes the binary format through the IBufferMessage hooks, which WriteTo
 * and MergeFrom(CodedInputStream) hand off to, and skips any field that holds its default value.
 * Tags the parse loop does not recognise go into an UnknownFieldSet and are written back out, so
 * they survive a read-modify-write. Equality, hashing, sizing and merging all treat the zero enum
 * value, an empty PIN and null sub-messages as absent.
 */
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace A8VgrpcApi;

[DebuggerDisplay("{ToString(),nq}")]
public sealed class ZoneArmingAction : IMessage<ZoneArmingAction>, IMessage, System.IEquatable<ZoneArmingAction>, IDeepCloneable<ZoneArmingAction>, IBufferMessage
{
    /// <summary>
    /// A single shared parser; its factory gives each parse a fresh instance to fill.
    /// </summary>
    private static readonly MessageParser<ZoneArmingAction> _parser = new(() => new ZoneArmingAction());

    /// <summary>
    /// Protobuf field numbers fix the wire tags used below, e.g. field 1 sent length-delimited
    /// gives (1 &lt;&lt; 3) | 2 = 10.
    /// </summary>
    public const int IdsFieldNumber = 1;
    public const int ActionFieldNumber = 2;
    public const int PinFieldNumber = 3;

    /// <summary>
    /// Stays null until an unrecognised field is parsed or merged in; null counts as empty in
    /// Equals, CalculateSize and the write path.
    /// </summary>
    private UnknownFieldSet? _unknownFields;
    private IDs? ids_;
    /// <summary>
    /// Arm is the zero value, so it is the default: it is never written, and a message without
    /// field 2 reads back as Arm.
    /// </summary>
    private Types.Action action_ = Types.Action.Arm;
    /// <summary>
    /// Starts empty rather than null, and the Pin setter rejects null, so the Pin.Length checks
    /// below never see null.
    /// </summary>
    private string pin_ = "";

    public static MessageParser<ZoneArmingAction> Parser => _parser;

    /// <summary>
    /// Index 1 in the message list of the Zones file descriptor; it has to match the order of
    /// messages in the schema.
    /// </summary>
    public static MessageDescriptor Descriptor => ZonesReflection.Descriptor.MessageTypes[1];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public ZoneArmingAction()
    {
    }

    /// <summary>
    /// Deep copy: the IDs sub-message and the unknown fields are cloned, while the enum and the
    /// immutable string are copied directly.
    /// </summary>
    public ZoneArmingAction(ZoneArmingAction other) : this()
    {
        ids_ = other.ids_?.Clone();
        action_ = other.action_;
        pin_ = other.pin_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public ZoneArmingAction Clone()
    {
        return new ZoneArmingAction(this);
    }

    /// <summary>
    /// Null means field 1 is absent; the setter stores the given reference as is, without copying
    /// it.
    /// </summary>
    public IDs? Ids
    {
        get => ids_;
        set => ids_ = value;
    }

    public Types.Action Action
    {
        get => action_;
        set => action_ = value;
    }

    public string Pin
    {
        get => pin_;
        set => pin_ = ProtoPreconditions.CheckNotNull(value, "value");
    }

    public override bool Equals(object? other)
    {
        return Equals(other as ZoneArmingAction);
    }

    /// <summary>
    /// Compares field by field, with IDs compared through its own Equals; two messages that differ
    /// only in unknown fields are not equal.
    /// </summary>
    public bool Equals(ZoneArmingAction? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(other, this))
            return true;
        if (!Equals(Ids, other.Ids))
            return false;
        if (Action != other.Action)
            return false;
        if (Pin != other.Pin)
            return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// XORs in only the fields that differ from their defaults, so a message with every field at
    /// its default hashes to 1.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 1;
        if (ids_ != null)
            hash ^= ids_.GetHashCode();
        if (Action != Types.Action.Arm)
            hash ^= Action.GetHashCode();
        if (Pin.Length != 0)
            hash ^= Pin.GetHashCode();
        if (_unknownFields != null)
            hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    /// <summary>
    /// Writes fields in field-number order, each as a tag followed by its payload: 10 is field 1
    /// length-delimited, 16 is field 2 varint, and 26 is field 3 length-delimited. A message with
    /// Action Disarm and no IDs or PIN encodes as the two bytes 16, 1.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (ids_ != null)
        {
            output.WriteRawTag(10);
            output.WriteMessage(ids_);
        }
        if (Action != Types.Action.Arm)
        {
            output.WriteRawTag(16);
            output.WriteEnum((int)Action);
        }
        if (Pin.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(Pin);
        }
        _unknownFields?.WriteTo(ref output);
    }

    /// <summary>
    /// Must mirror InternalWriteTo exactly; each present field costs one tag byte (every tag here
    /// is below 128) plus its payload size, so Action ForceArm adds 1 + 1 = 2.
    /// </summary>
    public int CalculateSize()
    {
        int size = 0;
        if (ids_ != null)
            size += 1 + CodedOutputStream.ComputeMessageSize(ids_);
        if (Action != Types.Action.Arm)
            size += 1 + CodedOutputStream.ComputeEnumSize((int)Action);
        if (Pin.Length != 0)
            size += 1 + CodedOutputStream.ComputeStringSize(Pin);
        if (_unknownFields != null)
            size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// A non-null IDs is merged into the existing one, which is created if needed, while a
    /// non-default Action or a non-empty Pin overwrites; default values in other never reset fields
    /// here.
    /// </summary>
    public void MergeFrom(ZoneArmingAction? other)
    {
        if (other is null)
            return;

        if (other.ids_ != null)
        {
            ids_ ??= new IDs();
            ids_.MergeFrom(other.ids_);
        }
        if (other.Action != Types.Action.Arm)
            Action = other.Action;
        if (other.Pin.Length != 0)
            Pin = other.Pin;
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads tags until end of input (tag 0) or an end-group tag (wire type 4), which hands control
    /// back to an enclosing group parser. A field that appears twice behaves like MergeFrom: a
    /// second IDs merges, and a later Action or Pin wins.
    /// </summary>
    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            if ((tag & 7) == 4)
                return;

            switch (tag)
            {
                case 10:
                    ids_ ??= new IDs();
                    input.ReadMessage(ids_);
                    break;
                case 16:
                    // Enum numbers outside Arm through ForceArm are kept as the cast integer
                    // value, not rejected.
                    Action = (Types.Action)input.ReadEnum();
                    break;
                case 26:
                    Pin = input.ReadString();
                    break;
                default:
                    // Any other tag, including a known field number sent with an unexpected wire
                    // type, is stored rather than dropped.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }

    public static class Types
    {
        /// <summary>
        /// The numeric values are what goes on the wire, so renumbering them changes how existing
        /// encoded data reads back.
        /// </summary>
        public enum Action
        {
            [OriginalName("ARM")] Arm = 0,
            [OriginalName("DISARM")] Disarm = 1,
            [OriginalName("FORCE_ARM")] ForceArm = 2,
        }
    }
}

[DebuggerDisplay("{ToString(),nq}")]
public sealed class ZoneArmStateChange : IMessage<ZoneArmStateChange>, IMessage, System.IEquatable<ZoneArmStateChange>, IDeepCloneable<ZoneArmStateChange>, IBufferMessage
{
    private static readonly MessageParser<ZoneArmStateChange> _parser = new(() => new ZoneArmStateChange());

    public const int IdsFieldNumber = 1;
    public const int StateFieldNumber = 2;
    public const int DelayFieldNumber = 3;

    private UnknownFieldSet? _unknownFields;
    private IDs? ids_;
    /// <summary>
    /// Arming is the zero value, so an encoded change to Arming carries no field 2 at all.
    /// </summary>
    private Types.State state_ = Types.State.Arming;
    /// <summary>
    /// Null means no delay field was sent; a non-null zero-length Duration is still written, so the
    /// two stay distinct on the wire.
    /// </summary>
    private WellKnownTypes.Duration? delay_;

    public static MessageParser<ZoneArmStateChange> Parser => _parser;

    /// <summary>
    /// Index 2 in the same descriptor list that ZoneArmingAction reads at index 1.
    /// </summary>
    public static MessageDescriptor Descriptor => ZonesReflection.Descriptor.MessageTypes[2];

    MessageDescriptor IMessage.Descriptor => Descriptor;

    public ZoneArmStateChange()
    {
    }

    /// <summary>
    /// Clones both sub-messages, so the copy shares no mutable state with other.
    /// </summary>
    public ZoneArmStateChange(ZoneArmStateChange other) : this()
    {
        ids_ = other.ids_?.Clone();
        state_ = other.state_;
        delay_ = other.delay_?.Clone();
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    public ZoneArmStateChange Clone()
    {
        return new ZoneArmStateChange(this);
    }

    public IDs? Ids
    {
        get => ids_;
        set => ids_ = value;
    }

    public Types.State State
    {
        get => state_;
        set => state_ = value;
    }

    /// <summary>
    /// The setter keeps the caller's reference, so later changes to that Duration show through this
    /// message.
    /// </summary>
    public WellKnownTypes.Duration? Delay
    {
        get => delay_;
        set => delay_ = value;
    }

    public override bool Equals(object? other)
    {
        return Equals(other as ZoneArmStateChange);
    }

    public bool Equals(ZoneArmStateChange? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(other, this))
            return true;
        if (!Equals(Ids, other.Ids))
            return false;
        if (State != other.State)
            return false;
        if (!Equals(Delay, other.Delay))
            return false;
        return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Follows the same scheme as ZoneArmingAction: only non-default fields contribute, and Delay
    /// is hashed by value.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 1;
        if (ids_ != null)
            hash ^= ids_.GetHashCode();
        if (State != Types.State.Arming)
            hash ^= State.GetHashCode();
        if (delay_ != null)
            hash ^= delay_.GetHashCode();
        if (_unknownFields != null)
            hash ^= _unknownFields.GetHashCode();
        return hash;
    }

    public override string ToString()
    {
        return JsonFormatter.ToDiagnosticString(this);
    }

    public void WriteTo(CodedOutputStream output)
    {
        output.WriteRawMessage(this);
    }

    /// <summary>
    /// Uses the same tag layout as ZoneArmingAction, except that tag 26 carries an embedded
    /// Duration message instead of a string.
    /// </summary>
    void IBufferMessage.InternalWriteTo(ref WriteContext output)
    {
        if (ids_ != null)
        {
            output.WriteRawTag(10);
            output.WriteMessage(ids_);
        }
        if (State != Types.State.Arming)
        {
            output.WriteRawTag(16);
            output.WriteEnum((int)State);
        }
        if (delay_ != null)
        {
            output.WriteRawTag(26);
            output.WriteMessage(delay_);
        }
        _unknownFields?.WriteTo(ref output);
    }

    public int CalculateSize()
    {
        int size = 0;
        if (ids_ != null)
            size += 1 + CodedOutputStream.ComputeMessageSize(ids_);
        if (State != Types.State.Arming)
            size += 1 + CodedOutputStream.ComputeEnumSize((int)State);
        if (delay_ != null)
            size += 1 + CodedOutputStream.ComputeMessageSize(delay_);
        if (_unknownFields != null)
            size += _unknownFields.CalculateSize();
        return size;
    }

    /// <summary>
    /// Unlike State, which overwrites, Delay is merged into any existing Duration rather than
    /// replaced.
    /// </summary>
    public void MergeFrom(ZoneArmStateChange? other)
    {
        if (other is null)
            return;

        if (other.ids_ != null)
        {
            ids_ ??= new IDs();
            ids_.MergeFrom(other.ids_);
        }
        if (other.State != Types.State.Arming)
            State = other.State;
        if (other.delay_ != null)
        {
            delay_ ??= new WellKnownTypes.Duration();
            delay_.MergeFrom(other.delay_);
        }
        _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    public void MergeFrom(CodedInputStream input)
    {
        input.ReadRawMessage(this);
    }

    void IBufferMessage.InternalMergeFrom(ref ParseContext input)
    {
        uint tag;
        while ((tag = input.ReadTag()) != 0)
        {
            // The end-group wire type ends this message's fields, the same as in
            // ZoneArmingAction's loop.
            if ((tag & 7) == 4)
                return;

            switch (tag)
            {
                case 10:
                    ids_ ??= new IDs();
                    input.ReadMessage(ids_);
                    break;
                case 16:
                    State = (Types.State)input.ReadEnum();
                    break;
                case 26:
                    // A repeated delay field merges into the Duration already read instead of
                    // replacing it.
                    delay_ ??= new WellKnownTypes.Duration();
                    input.ReadMessage(delay_);
                    break;
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }

    public static class Types
    {
        /// <summary>
        /// Wire values run from 0 to 2; received values outside that range survive as raw integers
        /// through the cast in the parse loop.
        /// </summary>
        public enum State
        {
            [OriginalName("ARMING")] Arming = 0,
            [OriginalName("ARMED")] Armed = 1,
            [OriginalName("DISARMED")] Disarmed = 2,
        }
    }
}
