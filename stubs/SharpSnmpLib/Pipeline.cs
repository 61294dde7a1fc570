// Stand-in for the Lextm.SharpSnmpLib library (not served): the agent pipeline the SNMP agent part
// builds on. A Listener takes datagrams on its UDP bindings; the application checks the community,
// finds the handler mapped to the message's version and command, and answers from the ObjectStore.
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Pipeline;

public sealed class AccessFailureException() : Exception("The object cannot be written.");

/// <summary>One scalar of the agent's MIB, answered through Data.</summary>
public abstract class ScalarObject(ObjectIdentifier id)
{
    public ObjectIdentifier Id { get; } = id;
    public abstract ISnmpData Data { get; set; }
}

/// <summary>The agent's objects; GETNEXT answers with the lowest identifier after the one asked for.</summary>
public sealed class ObjectStore
{
    private readonly List<ScalarObject> _objects = new();

    public void Add(ScalarObject newObject)
    {
        lock (_objects) _objects.Add(newObject);
    }

    public ScalarObject? GetObject(ObjectIdentifier id)
    {
        lock (_objects) return _objects.FirstOrDefault(o => o.Id.Equals(id));
    }

    public ScalarObject? GetNextObject(ObjectIdentifier id)
    {
        lock (_objects) return _objects.Where(o => o.Id.CompareTo(id) > 0).MinBy(o => o.Id);
    }
}

public interface IMembershipProvider
{
    /// <summary>Whether the community may make the request (a SET needs the write community).</summary>
    bool AuthenticateRequest(VersionCode version, OctetString community, bool isSet);
}

public sealed class Version1MembershipProvider(OctetString getCommunity, OctetString? setCommunity) : IMembershipProvider
{
    public bool AuthenticateRequest(VersionCode version, OctetString community, bool isSet) =>
        version == VersionCode.V1 && (community.Equals(setCommunity) || (!isSet && community.Equals(getCommunity)));
}

public sealed class Version2MembershipProvider(OctetString getCommunity, OctetString? setCommunity) : IMembershipProvider
{
    public bool AuthenticateRequest(VersionCode version, OctetString community, bool isSet) =>
        version == VersionCode.V2 && (community.Equals(setCommunity) || (!isSet && community.Equals(getCommunity)));
}

/// <summary>SNMP v3: the listener's user-based security has already checked the user.</summary>
public sealed class Version3MembershipProvider : IMembershipProvider
{
    public bool AuthenticateRequest(VersionCode version, OctetString community, bool isSet) => version == VersionCode.V3;
}

public sealed class ComposedMembershipProvider(IMembershipProvider[] providers) : IMembershipProvider
{
    public bool AuthenticateRequest(VersionCode version, OctetString community, bool isSet) =>
        providers.Any(p => p.AuthenticateRequest(version, community, isSet));
}

public interface IMessageHandler
{
    SnmpMessage Handle(SnmpMessage request, ObjectStore store);
}

/// <summary>GET: each object's value; v1 answers noSuchName for an unknown one, v2 noSuchObject.</summary>
public sealed class GetMessageHandler : IMessageHandler
{
    public SnmpMessage Handle(SnmpMessage request, ObjectStore store) =>
        Handlers.Answer(request, v => store.GetObject(v.Id) is { } o ? new Variable(o.Id, o.Data) : null, SnmpType.NoSuchObject);
}

/// <summary>GETNEXT: the value of the object after each one; at the end v1 answers noSuchName, v2 endOfMibView.</summary>
public sealed class GetNextMessageHandler : IMessageHandler
{
    public SnmpMessage Handle(SnmpMessage request, ObjectStore store) =>
        Handlers.Answer(request, v => store.GetNextObject(v.Id) is { } o ? new Variable(o.Id, o.Data) : null, SnmpType.EndOfMibView);
}

/// <summary>GETBULK: GETNEXT for the non-repeaters, then up to max-repetitions rows for the rest.</summary>
public sealed class GetBulkMessageHandler : IMessageHandler
{
    public SnmpMessage Handle(SnmpMessage request, ObjectStore store)
    {
        var nonRepeaters = Math.Clamp(request.ErrorStatus.ToInt32(), 0, request.Variables.Count);
        var answers = request.Variables.Take(nonRepeaters).Select(v => Next(store, v.Id)).ToList();
        var current = request.Variables.Skip(nonRepeaters).Select(v => v.Id).ToList();
        for (var row = 0; row < Math.Max(0, request.ErrorIndex.ToInt32()) && current.Count > 0; row++)
        {
            var next = current.Select(id => Next(store, id)).ToList();
            answers.AddRange(next);
            current = next.Select(v => v.Id).ToList();
        }
        return request.Reply(answers);
    }

    private static Variable Next(ObjectStore store, ObjectIdentifier id) =>
        store.GetNextObject(id) is { } o ? new Variable(o.Id, o.Data) : new Variable(id, new ExceptionValue(SnmpType.EndOfMibView));
}

/// <summary>SET: writes each object; an unknown or read-only one fails the request (v1 noSuchName/readOnly, v2 notWritable).</summary>
public sealed class SetMessageHandler : IMessageHandler
{
    public SnmpMessage Handle(SnmpMessage request, ObjectStore store)
    {
        for (var i = 0; i < request.Variables.Count; i++)
        {
            var v = request.Variables[i];
            var target = store.GetObject(v.Id);
            try
            {
                if (target == null) return request.Reply(request.Variables, request.Version == VersionCode.V1 ? 2 : 17, i + 1);
                target.Data = v.Data;
            }
            catch (AccessFailureException)
            {
                return request.Reply(request.Variables, request.Version == VersionCode.V1 ? 4 : 17, i + 1);
            }
            catch (Exception)
            {
                return request.Reply(request.Variables, 5, i + 1);
            }
        }
        return request.Reply(request.Variables);
    }
}

internal static class Handlers
{
    /// <summary>Answers each variable; a missing one is an error in v1 and the given exception value in v2.</summary>
    public static SnmpMessage Answer(SnmpMessage request, Func<Variable, Variable?> answer, SnmpType missing)
    {
        var answers = new List<Variable>();
        for (var i = 0; i < request.Variables.Count; i++)
        {
            var found = answer(request.Variables[i]);
            if (found == null && request.Version == VersionCode.V1) return request.Reply(request.Variables, 2, i + 1);
            answers.Add(found ?? new Variable(request.Variables[i].Id, new ExceptionValue(missing)));
        }
        return request.Reply(answers);
    }
}

/// <summary>Maps a version ("v1", "v2", "v3") and a command ("GET", "GETNEXT", "GETBULK", "SET") to a handler.</summary>
public sealed class HandlerMapping(string version, string command, IMessageHandler handler)
{
    internal bool Matches(SnmpMessage message) =>
        string.Equals(version, message.Version == VersionCode.V1 ? "v1" : message.Version == VersionCode.V2 ? "v2" : "v3", StringComparison.OrdinalIgnoreCase)
        && message.TypeCode.ToString().StartsWith(command + "Request", StringComparison.OrdinalIgnoreCase);

    internal IMessageHandler Handler => handler;
}

public sealed class MessageHandlerFactory(HandlerMapping[] mappings)
{
    internal IMessageHandler? Find(SnmpMessage message) => mappings.FirstOrDefault(m => m.Matches(message))?.Handler;
}

public sealed class SnmpApplicationFactory(ObjectStore store, IMembershipProvider membership, MessageHandlerFactory factory)
{
    /// <summary>The reply to a request, or null when it is dropped (undecodable, wrong community, no handler).</summary>
    internal byte[]? Process(byte[] datagram, Listener listener)
    {
        SnmpMessage request;
        try
        {
            if (IsV3(datagram)) return ProcessV3(datagram, listener);
            request = SnmpMessage.Parse(datagram);
        }
        catch (Exception) { return null; }
        if (!membership.AuthenticateRequest(request.Version, request.Community, request.TypeCode == SnmpType.SetRequestPdu)) return null;
        return factory.Find(request)?.Handle(request, store).ToBytes();
    }

    private static bool IsV3(byte[] datagram)
    {
        var offset = 0;
        var message = Ber.Read(datagram, ref offset).Content;
        offset = 0;
        return Ber.SignedValue(Ber.Read(message, ref offset).Content) == 3;
    }

    /// <summary>
    /// An SNMP v3 request: user-based security first (a failure is answered with a report naming
    /// it, as is discovery), then the handler; the answer has the request's security level.
    /// </summary>
    private byte[]? ProcessV3(byte[] datagram, Listener listener)
    {
        var request = SnmpV3Message.Parse(datagram, listener.Users, out var error);
        if (error == SnmpV3Message.SecurityError.None && !request.EngineId.AsSpan().SequenceEqual(listener.EngineId)) error = SnmpV3Message.SecurityError.UnknownEngineId;
        SnmpMessage pdu;
        if (error != SnmpV3Message.SecurityError.None)
            pdu = new SnmpMessage { Version = VersionCode.V3, TypeCode = SnmpType.ReportPdu, RequestId = request.Scoped.RequestId, Variables = [new Variable(SnmpV3Message.ReportOid(error), new Counter32(1))] };
        else if (!membership.AuthenticateRequest(VersionCode.V3, request.UserName, request.Scoped.TypeCode == SnmpType.SetRequestPdu) || factory.Find(request.Scoped) is not { } handler)
            return null;
        else
            pdu = handler.Handle(request.Scoped, store);
        var reply = new SnmpV3Message
        {
            MessageId = request.MessageId, Flags = error == SnmpV3Message.SecurityError.None ? (byte)(request.Flags & 3) : (byte)0,
            EngineId = listener.EngineId, EngineBoots = 1, EngineTime = listener.EngineTime,
            UserName = request.UserName, ContextName = request.ContextName, Scoped = pdu,
        };
        return reply.ToBytes(listener.Users.Find(request.UserName));
    }
}

public sealed class ExceptionRaisedEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}

/// <summary>Receives requests on its UDP bindings and sends back the application's replies.</summary>
public sealed class Listener : IDisposable
{
    private readonly List<IPEndPoint> _bindings = new();
    private readonly List<UdpClient> _sockets = new();

    private readonly System.Diagnostics.Stopwatch _started = System.Diagnostics.Stopwatch.StartNew();

    public UserRegistry Users { get; set; } = new();
    public bool Active { get; private set; }

    /// <summary>The SNMP v3 engine id of this agent (enterprise 8072 format, random text).</summary>
    internal byte[] EngineId { get; } = [0x80, 0x00, 0x1F, 0x88, 0x04, .. System.Text.Encoding.ASCII.GetBytes("norrelio" + Random.Shared.Next(1000, 9999))];
    internal int EngineTime => (int)_started.Elapsed.TotalSeconds;
    public event EventHandler<ExceptionRaisedEventArgs>? ExceptionRaised;

    public void AddBinding(IPEndPoint endpoint) => _bindings.Add(endpoint);

    internal void Start(SnmpApplicationFactory application)
    {
        foreach (var binding in _bindings)
        {
            var socket = new UdpClient(binding);
            _sockets.Add(socket);
            _ = Task.Run(() => ReceiveAsync(socket, application));
        }
        Active = true;
    }

    private async Task ReceiveAsync(UdpClient socket, SnmpApplicationFactory application)
    {
        while (true)
        {
            UdpReceiveResult received;
            try { received = await socket.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) when (!Active) { return; }
            try
            {
                if (application.Process(received.Buffer, this) is { } reply) await socket.SendAsync(reply, received.RemoteEndPoint);
            }
            catch (Exception ex)
            {
                ExceptionRaised?.Invoke(this, new ExceptionRaisedEventArgs(ex));
            }
        }
    }

    internal void Stop()
    {
        Active = false;
        foreach (var socket in _sockets) socket.Dispose();
        _sockets.Clear();
    }

    public void Dispose() => Stop();
}

public sealed class EngineGroup;

public sealed class SnmpEngine(SnmpApplicationFactory factory, Listener listener, EngineGroup group) : IDisposable
{
    public Listener Listener { get; } = listener;
    public void Start() => Listener.Start(factory);
    public void Stop() => Listener.Stop();
    public void Dispose() => Listener.Dispose();
}
