// Stand-in for the Lextm.SharpSnmpLib library (not served): SNMP v3 messages with user-based
// security (RFC 3412/3414): engine discovery, authenticated and encrypted requests for the
// manager side, and the agent side's answers and reports.
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public sealed class SnmpV3Message : ISnmpMessage
{
    private const byte AuthFlag = 1, PrivFlag = 2, ReportableFlag = 4;

    public VersionCode Version => VersionCode.V3;
    public int MessageId { get; init; }
    public byte Flags { get; init; }
    public byte[] EngineId { get; init; } = [];
    public int EngineBoots { get; init; }
    public int EngineTime { get; init; }
    public OctetString UserName { get; init; } = OctetString.Empty;
    public OctetString ContextName { get; init; } = OctetString.Empty;
    public SnmpMessage Scoped { get; init; } = new();

    public ISnmpPdu Pdu() => Scoped;

    /// <summary>Encodes the message, encrypting the scoped PDU and signing the whole when the flags ask.</summary>
    public byte[] ToBytes(IPrivacyProvider? privacy)
    {
        byte[] scoped = Ber.Sequence((byte)SnmpType.Sequence, Ber.Encode(new OctetString(EngineId)), Ber.Encode(ContextName), Scoped.PduBytes());
        byte[] privParams = [];
        if ((Flags & PrivFlag) != 0) scoped = Ber.Encode(new OctetString(privacy!.Encrypt(scoped, EngineId, EngineBoots, EngineTime, out privParams)));
        var digestLength = (Flags & AuthFlag) != 0 ? privacy!.AuthenticationProvider.DigestLength : 0;
        var marker = System.Security.Cryptography.RandomNumberGenerator.GetBytes(digestLength);
        var security = Ber.Sequence((byte)SnmpType.Sequence, Ber.Encode(new OctetString(EngineId)), Ber.Encode(new Integer32(EngineBoots)), Ber.Encode(new Integer32(EngineTime)),
            Ber.Encode(UserName), Ber.Encode(new OctetString(marker)), Ber.Encode(new OctetString(privParams)));
        // The header's maximum message size is always 65507 in this stub, and the maxMessageSize
        // given to Discovery, GetRequestMessage and SetRequestMessage is ignored. The library
        // writes that value into the msgMaxSize field of the header.
        var bytes = Ber.Sequence((byte)SnmpType.Sequence, Ber.Encode(new Integer32(3)),
            Ber.Sequence((byte)SnmpType.Sequence, Ber.Encode(new Integer32(MessageId)), Ber.Encode(new Integer32(65507)), Ber.Encode(new OctetString([Flags])), Ber.Encode(new Integer32(3))),
            Ber.Encode(new OctetString(security)), scoped);
        if (digestLength > 0) Sign(bytes, marker, privacy!.AuthenticationProvider, EngineId);
        return bytes;
    }

    /// <summary>Puts the HMAC of the message (with zeros where it goes) in the place of the marker.</summary>
    private static void Sign(byte[] bytes, byte[] marker, IAuthenticationProvider auth, byte[] engineId)
    {
        var at = bytes.AsSpan().IndexOf(marker);
        Array.Clear(bytes, at, marker.Length);
        auth.ComputeDigest(bytes, engineId).CopyTo(bytes, at);
    }

    /// <summary>
    /// Reads a message; with the user's security from <paramref name="users"/> it checks the digest
    /// (throwing when it is wrong) and decrypts the scoped PDU. Without users only the header is read.
    /// </summary>
    public static SnmpV3Message Parse(byte[] bytes, UserRegistry? users, out SecurityError error)
    {
        error = SecurityError.None;
        var offset = 0;
        var message = Ber.Items(Ber.Read(bytes, ref offset).Content);
        var header = Ber.Items(message[1].Content);
        var flags = header[2].Content[0];
        var security = Ber.Items(Ber.Items(message[2].Content)[0].Content);
        var result = new SnmpV3Message
        {
            MessageId = (int)Ber.SignedValue(header[0].Content),
            Flags = flags,
            EngineId = security[0].Content,
            EngineBoots = (int)Ber.SignedValue(security[1].Content),
            EngineTime = (int)Ber.SignedValue(security[2].Content),
            UserName = new OctetString(security[3].Content),
        };
        var digest = security[4].Content;
        var scopedTlv = message[3];
        var privacy = users?.Find(result.UserName);
        if (result.EngineId.Length == 0) error = SecurityError.UnknownEngineId;
        else if (users == null) { }
        else if (privacy == null) error = SecurityError.UnknownUserName;
        else if ((flags & AuthFlag) == 0 || privacy.AuthenticationProvider.DigestLength == 0)
        {
            if (privacy.AuthenticationProvider.DigestLength > 0 || (flags & AuthFlag) != 0) error = SecurityError.UnsupportedSecurityLevel;
        }
        else
        {
            var copy = (byte[])bytes.Clone();
            var at = copy.AsSpan().IndexOf(digest);
            Array.Clear(copy, at, digest.Length);
            if (!privacy.AuthenticationProvider.ComputeDigest(copy, result.EngineId).AsSpan().SequenceEqual(digest)) error = SecurityError.WrongDigest;
            else if (((flags & PrivFlag) != 0) != privacy.Encrypts) error = SecurityError.UnsupportedSecurityLevel;
            else if ((flags & PrivFlag) != 0)
            {
                var plain = privacy.Decrypt(scopedTlv.Content, result.EngineId, result.EngineBoots, result.EngineTime, security[5].Content);
                var inner = 0;
                scopedTlv = Ber.Read(plain, ref inner);
            }
        }

        if (scopedTlv.Tag != (byte)SnmpType.Sequence) return result;
        var scoped = Ber.Items(scopedTlv.Content);
        return new SnmpV3Message
        {
            MessageId = result.MessageId, Flags = result.Flags, EngineId = result.EngineId, EngineBoots = result.EngineBoots, EngineTime = result.EngineTime,
            UserName = result.UserName, ContextName = new OctetString(scoped[1].Content), Scoped = SnmpMessage.ParsePdu(VersionCode.V3, OctetString.Empty, scoped[2]),
        };
    }

    public enum SecurityError { None, UnknownEngineId, UnknownUserName, UnsupportedSecurityLevel, WrongDigest }

    /// <summary>The usmStats counter a report names for each security error.</summary>
    internal static ObjectIdentifier ReportOid(SecurityError error) => new(error switch
    {
        SecurityError.UnsupportedSecurityLevel => "1.3.6.1.6.3.15.1.1.1.0",
        SecurityError.UnknownUserName => "1.3.6.1.6.3.15.1.1.3.0",
        SecurityError.UnknownEngineId => "1.3.6.1.6.3.15.1.1.4.0",
        _ => "1.3.6.1.6.3.15.1.1.5.0",
    });

    internal static byte SecurityFlags(IPrivacyProvider privacy) =>
        (byte)((privacy.AuthenticationProvider.DigestLength > 0 ? AuthFlag : 0) | (privacy.Encrypts ? PrivFlag : 0));

    /// <summary>A request to an engine learned from a discovery report.</summary>
    internal sealed class Request(SnmpType type, int messageId, int requestId, OctetString userName, OctetString contextName, IList<Variable> variables,
        IPrivacyProvider privacy, SnmpV3Message report, int nonRepeatersOrStatus = 0, int maxRepetitionsOrIndex = 0)
    {
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver, UserRegistry registry)
        {
            var message = new SnmpV3Message
            {
                MessageId = messageId, Flags = (byte)(SecurityFlags(privacy) | ReportableFlag), EngineId = report.EngineId, EngineBoots = report.EngineBoots,
                EngineTime = report.EngineTime, UserName = userName, ContextName = contextName,
                Scoped = new SnmpMessage { Version = VersionCode.V3, TypeCode = type, RequestId = requestId, ErrorStatus = new(nonRepeatersOrStatus), ErrorIndex = new(maxRepetitionsOrIndex), Variables = variables },
            };
            var reply = Exchange(message.ToBytes(privacy), messageId, timeout, receiver, registry, out var error);
            if (reply.Pdu().TypeCode == SnmpType.ReportPdu) return reply;
            if (error != SecurityError.None) throw new ErrorException($"SNMP v3 reply from {receiver} failed its security check: {error}.");
            if (reply.Pdu().ErrorStatus.ToInt32() != 0) throw new ErrorException($"SNMP error status {reply.Pdu().ErrorStatus} at index {reply.Pdu().ErrorIndex} from {receiver}.");
            return reply;
        }
    }

    internal static SnmpV3Message Exchange(byte[] request, int messageId, int timeout, IPEndPoint receiver, UserRegistry? registry, out SecurityError error)
    {
        using var udp = new UdpClient(receiver.AddressFamily);
        udp.Client.ReceiveTimeout = timeout;
        udp.Send(request, request.Length, receiver);
        while (true)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] answer;
            try { answer = udp.Receive(ref remote); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut) { throw new TimeoutException($"No SNMP reply from {receiver} within {timeout} ms."); }
            var reply = Parse(answer, registry, out error);
            if (reply.MessageId == messageId) return reply;
        }
    }
}

/// <summary>SNMP v3 engine discovery: a report carries the engine's id, boots and time.</summary>
public sealed class Discovery(int messageId, int requestId, int maxMessageSize)
{
    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver)
    {
        var probe = new SnmpV3Message
        {
            MessageId = messageId, Flags = 4,
            Scoped = new SnmpMessage { Version = VersionCode.V3, TypeCode = SnmpType.GetRequestPdu, RequestId = requestId },
        };
        return SnmpV3Message.Exchange(probe.ToBytes(null), messageId, timeout, receiver, null, out _);
    }
}

/// <summary>An SNMP v3 GET to the engine a discovery report described.</summary>
public sealed class GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
{
    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver, UserRegistry registry) =>
        new SnmpV3Message.Request(SnmpType.GetRequestPdu, messageId, requestId, userName, OctetString.Empty, variables, privacy, (SnmpV3Message)report).GetResponse(timeout, receiver, registry);
}

/// <summary>An SNMP v3 SET to the engine a discovery report described.</summary>
public sealed class SetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
{
    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver, UserRegistry registry) =>
        new SnmpV3Message.Request(SnmpType.SetRequestPdu, messageId, requestId, userName, OctetString.Empty, variables, privacy, (SnmpV3Message)report).GetResponse(timeout, receiver, registry);
}
