// Stand-in for the Lextm.SharpSnmpLib library (not served): SNMP v1/v2c messages over UDP and the
// manager calls the SNMP parts make (get, set, walk, traps, and the v3 bulk walk).
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public enum WalkMode
{
    Default,
    WithinSubtree,
}

public interface ISnmpPdu
{
    SnmpType TypeCode { get; }
    int RequestId { get; }
    Integer32 ErrorStatus { get; }
    Integer32 ErrorIndex { get; }
    IList<Variable> Variables { get; }
}

public interface ISnmpMessage
{
    VersionCode Version { get; }
    ISnmpPdu Pdu();
}

/// <summary>An SNMP v1/v2c message: version, community and one PDU (a v1 trap carries its own fields).</summary>
public sealed class SnmpMessage : ISnmpMessage, ISnmpPdu
{
    public VersionCode Version { get; init; }
    public OctetString Community { get; init; } = OctetString.Empty;
    public SnmpType TypeCode { get; init; }
    public int RequestId { get; init; }
    /// <summary>For GETBULK: non-repeaters.</summary>
    public Integer32 ErrorStatus { get; init; } = new(0);
    /// <summary>For GETBULK: max-repetitions.</summary>
    public Integer32 ErrorIndex { get; init; } = new(0);
    public IList<Variable> Variables { get; init; } = new List<Variable>();
    public byte[]? TrapV1Header { get; init; }

    public ISnmpPdu Pdu() => this;

    public SnmpMessage Reply(IList<Variable> variables, int errorStatus = 0, int errorIndex = 0) => new()
    {
        Version = Version, Community = Community, TypeCode = SnmpType.ResponsePdu, RequestId = RequestId,
        ErrorStatus = new(errorStatus), ErrorIndex = new(errorIndex), Variables = variables,
    };

    public byte[] ToBytes() => Ber.Sequence((byte)SnmpType.Sequence, Ber.Encode(new Integer32((int)Version)), Ber.Encode(Community), PduBytes());

    internal byte[] PduBytes() => TrapV1Header != null
        ? Ber.Sequence((byte)TypeCode, TrapV1Header, Ber.VarBinds(Variables))
        : Ber.Sequence((byte)TypeCode, Ber.Encode(new Integer32(RequestId)), Ber.Encode(ErrorStatus), Ber.Encode(ErrorIndex), Ber.VarBinds(Variables));

    public static SnmpMessage Parse(byte[] bytes)
    {
        var offset = 0;
        var message = Ber.Items(Ber.Read(bytes, ref offset).Content);
        var version = (VersionCode)Ber.SignedValue(message[0].Content);
        if (version == VersionCode.V3) throw new NotSupportedException("An SNMP v3 message is read by SnmpV3Message.");
        return ParsePdu(version, new OctetString(message[1].Content), message[2]);
    }

    internal static SnmpMessage ParsePdu(VersionCode version, OctetString community, (byte Tag, byte[] Content) tlv)
    {
        var pdu = Ber.Items(tlv.Content);
        var variables = Ber.Items(pdu[^1].Content)
            .Select(vb => Ber.Items(vb.Content))
            .Select(vb => new Variable((ObjectIdentifier)Ber.Decode(vb[0].Tag, vb[0].Content), Ber.Decode(vb[1].Tag, vb[1].Content)))
            .ToList();
        if (tlv.Tag == (byte)SnmpType.TrapV1Pdu)
            return new SnmpMessage { Version = version, Community = community, TypeCode = SnmpType.TrapV1Pdu, Variables = variables, TrapV1Header = pdu.SkipLast(1).SelectMany(t => Ber.Encode(t.Tag, t.Content)).ToArray() };
        return new SnmpMessage
        {
            Version = version,
            Community = community,
            TypeCode = (SnmpType)tlv.Tag,
            RequestId = (int)Ber.SignedValue(pdu[0].Content),
            ErrorStatus = new((int)Ber.SignedValue(pdu[1].Content)),
            ErrorIndex = new((int)Ber.SignedValue(pdu[2].Content)),
            Variables = variables,
        };
    }
}

/// <summary>An SNMP error status in a response.</summary>
public sealed class ErrorException(string message) : Exception(message);

public static class Messenger
{
    private static int _nextId = Random.Shared.Next(1, 1 << 24);

    public static int NextMessageId => Interlocked.Increment(ref _nextId);
    public static int NextRequestId => Interlocked.Increment(ref _nextId);
    public static int MaxMessageSize => 65507;

    public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout) =>
        Request(version, endpoint, community, SnmpType.GetRequestPdu, variables, timeout).Variables;

    public static IList<Variable> Set(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout) =>
        Request(version, endpoint, community, SnmpType.SetRequestPdu, variables, timeout).Variables;

    /// <summary>GETNEXT from <paramref name="table"/> until the end of the MIB (or of the subtree), adding each value to the list.</summary>
    public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
    {
        var count = 0;
        for (var current = table; ; count++)
        {
            SnmpMessage reply;
            try { reply = Request(version, endpoint, community, SnmpType.GetNextRequestPdu, [new Variable(current)], timeout); }
            catch (ErrorException) when (version == VersionCode.V1) { return count; } // noSuchName: the end of the MIB
            var next = reply.Variables[0];
            if (next.Data.TypeCode == SnmpType.EndOfMibView || (mode == WalkMode.WithinSubtree && !next.Id.StartsWith(table))) return count;
            list.Add(next);
            current = next.Id;
        }
    }

    /// <summary>SNMP v3 GETBULK from <paramref name="table"/> until the end of the MIB (or of the subtree), adding each value to the list.</summary>
    public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString userName, OctetString contextName, ObjectIdentifier table, IList<Variable> list,
        int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ISnmpMessage report)
    {
        var registry = new UserRegistry();
        registry.Add(userName, privacy);
        var count = 0;
        for (var current = table; ;)
        {
            var request = new SnmpV3Message.Request(SnmpType.GetBulkRequestPdu, NextMessageId, NextRequestId, userName, contextName, [new Variable(current)], privacy, (SnmpV3Message)report, 0, maxRepetitions);
            var reply = request.GetResponse(timeout, endpoint, registry);
            if (reply.Pdu().TypeCode == SnmpType.ReportPdu) throw new ErrorException($"SNMP v3 report {reply.Pdu().Variables.FirstOrDefault()?.Id} from {endpoint}.");
            foreach (var next in reply.Pdu().Variables)
            {
                if (next.Data.TypeCode == SnmpType.EndOfMibView || (mode == WalkMode.WithinSubtree && !next.Id.StartsWith(table))) return count;
                list.Add(next);
                count++;
                current = next.Id;
            }
            if (reply.Pdu().Variables.Count == 0) return count;
        }
    }

    public static void SendTrapV1(EndPoint receiver, IPAddress agent, OctetString community, ObjectIdentifier enterprise, GenericCode generic, int specific, uint timestamp, IList<Variable> variables)
    {
        byte[] header = [.. Ber.Encode(enterprise), .. Ber.Encode(new IP(agent)), .. Ber.Encode(new Integer32((int)generic)), .. Ber.Encode(new Integer32(specific)), .. Ber.Encode(new TimeTicks(timestamp))];
        Send(receiver, new SnmpMessage { Version = VersionCode.V1, Community = community, TypeCode = SnmpType.TrapV1Pdu, TrapV1Header = header, Variables = variables });
    }

    public static void SendTrapV2(int requestId, VersionCode version, EndPoint receiver, OctetString community, ObjectIdentifier enterprise, uint timestamp, IList<Variable> variables)
    {
        var all = new List<Variable>
        {
            new(new ObjectIdentifier("1.3.6.1.2.1.1.3.0"), new TimeTicks(timestamp)),
            new(new ObjectIdentifier("1.3.6.1.6.3.1.1.4.1.0"), enterprise),
        };
        all.AddRange(variables);
        Send(receiver, new SnmpMessage { Version = version, Community = community, TypeCode = SnmpType.TrapV2Pdu, RequestId = requestId, Variables = all });
    }

    private static void Send(EndPoint receiver, SnmpMessage message)
    {
        using var udp = new UdpClient(receiver.AddressFamily);
        var bytes = message.ToBytes();
        udp.Send(bytes, bytes.Length, (IPEndPoint)receiver);
    }

    private static SnmpMessage Request(VersionCode version, IPEndPoint endpoint, OctetString community, SnmpType type, IList<Variable> variables, int timeout)
    {
        if (version == VersionCode.V3) throw new NotSupportedException("SNMP v3 is not supported by this stand-in.");
        using var udp = new UdpClient(endpoint.AddressFamily);
        udp.Client.ReceiveTimeout = timeout;
        var request = new SnmpMessage { Version = version, Community = community, TypeCode = type, RequestId = NextRequestId, Variables = variables };
        var bytes = request.ToBytes();
        udp.Send(bytes, bytes.Length, endpoint);
        var until = DateTime.UtcNow.AddMilliseconds(timeout);
        while (true)
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            byte[] answer;
            try { answer = udp.Receive(ref remote); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut) { throw new TimeoutException($"No SNMP reply from {endpoint} within {timeout} ms."); }
            var reply = SnmpMessage.Parse(answer);
            if (reply.RequestId != request.RequestId)
            {
                if (DateTime.UtcNow > until) throw new TimeoutException($"No SNMP reply from {endpoint} within {timeout} ms.");
                continue;
            }
            if (reply.ErrorStatus.ToInt32() != 0)
                throw new ErrorException($"SNMP error status {reply.ErrorStatus} at index {reply.ErrorIndex} from {endpoint}.");
            return reply;
        }
    }
}

