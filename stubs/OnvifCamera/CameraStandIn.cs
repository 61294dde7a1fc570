// Stand-in for an ONVIF camera (the device cannot be had here): plain HTTP on 127.0.0.1 answering
// the SOAP 1.2 operations the ONVIF part uses (device: system date and time, capabilities,
// reboot; media: profiles, snapshot URI; PTZ: absolute move, relative move, go to preset) and
// serving the snapshot image. Every request but the clock needs a WS-Security UsernameToken
// whose password digest matches; the PTZ position and the reboot count are kept for checks.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace OnvifCamera.StandIn;

public sealed class CameraStandIn : IAsyncDisposable
{
    private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Device = "http://www.onvif.org/ver10/device/wsdl";
    private static readonly XNamespace Media = "http://www.onvif.org/ver10/media/wsdl";
    private static readonly XNamespace Ptz = "http://www.onvif.org/ver20/ptz/wsdl";
    private readonly WebApplication _app;
    private readonly string _username, _password;
    private readonly object _lock = new();

    private CameraStandIn(WebApplication app, int port, string username, string password)
    {
        (_app, Port, _username, _password) = (app, port, username, password);
    }

    public int Port { get; }
    public (float Pan, float Tilt, float Zoom) Position { get; private set; }
    public int Reboots { get; private set; }
    /// <summary>The snapshot: a tiny JPEG-framed image (SOI … EOI) with the position in it.</summary>
    public byte[] Snapshot => [0xFF, 0xD8, .. Encoding.ASCII.GetBytes($"pos {Position}"), 0xFF, 0xD9];
    public Dictionary<string, (float Pan, float Tilt, float Zoom)> Presets { get; } = new() { ["1"] = (0.5f, -0.25f, 0.1f), ["home"] = (0, 0, 0) };

    public static async Task<CameraStandIn> StartAsync(int port, string username = "admin", string password = "secret")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        var camera = new CameraStandIn(app, port, username, password);
        app.MapPost("/onvif/{service}", camera.HandleAsync);
        app.MapGet("/snapshot.jpg", () => Results.Bytes(camera.Snapshot, "image/jpeg"));
        await app.StartAsync();
        return camera;
    }

    private async Task<IResult> HandleAsync(HttpRequest request)
    {
        var envelope = await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted);
        var body = envelope.Root!.Element(Soap + "Body")!.Elements().First();
        var op = body.Name.LocalName;
        if (op != "GetSystemDateAndTime" && !Authorized(envelope.Root!.Element(Soap + "Header")))
            return Fault("ter:NotAuthorized", "Sender not authorized.");
        var baseUrl = $"http://127.0.0.1:{Port}/onvif";
        XElement? reply;
        lock (_lock)
        {
            reply = op switch
            {
                "GetSystemDateAndTime" => Reply(Device, op, new XElement(Device + "SystemDateAndTime", new XElement(Device + "UTCDateTime",
                    new[] { ("Year", DateTime.UtcNow.Year), ("Month", DateTime.UtcNow.Month), ("Day", DateTime.UtcNow.Day), ("Hour", DateTime.UtcNow.Hour), ("Minute", DateTime.UtcNow.Minute), ("Second", DateTime.UtcNow.Second) }
                        .Select(p => new XElement(Device + p.Item1, p.Item2))))),
                "GetCapabilities" => Reply(Device, op, new XElement(Device + "Capabilities",
                    new XElement(Device + "Media", new XElement(Device + "XAddr", $"{baseUrl}/media_service")),
                    new XElement(Device + "PTZ", new XElement(Device + "XAddr", $"{baseUrl}/ptz_service")))),
                "SystemReboot" => Reply(Device, op, new XElement(Device + "Message", $"Rebooting ({++Reboots})")),
                "GetProfiles" => Reply(Media, op, new XElement(Media + "Profiles", new XAttribute("token", "profile_1"), new XElement(Media + "Name", "Main"))),
                "GetSnapshotUri" => (string?)body.Element(Media + "ProfileToken") == "profile_1"
                    ? Reply(Media, op, new XElement(Media + "MediaUri", new XElement(Media + "Uri", $"http://127.0.0.1:{Port}/snapshot.jpg")))
                    : null,
                "AbsoluteMove" => Move(op, Vector(body.Element(Ptz + "Position"), Position)),
                "RelativeMove" => Move(op, Vector(body.Element(Ptz + "Translation"), default) is var t ? (Position.Pan + t.Pan, Position.Tilt + t.Tilt, Position.Zoom + t.Zoom) : default),
                "GotoPreset" => Presets.TryGetValue((string?)body.Element(Ptz + "PresetToken") ?? "", out var preset) ? Move(op, preset) : null,
                _ => null,
            };
        }
        return reply != null ? Soap12(new XElement(Soap + "Envelope", new XElement(Soap + "Body", reply)), 200) : Fault("ter:InvalidArgVal", $"{op} was refused.");
    }

    private XElement Move(string op, (float Pan, float Tilt, float Zoom) position)
    {
        Position = position;
        Console.WriteLine(FormattableString.Invariant($"{op}: pan {position.Pan} tilt {position.Tilt} zoom {position.Zoom}"));
        return Reply(Ptz, op);
    }

    /// <summary>
    /// A PTZ vector's pan, tilt and zoom; a missing vector or part keeps its value in
    /// <paramref name="missing"/> (the current position for an absolute move, 0 for a relative one).
    /// </summary>
    private static (float Pan, float Tilt, float Zoom) Vector(XElement? vector, (float Pan, float Tilt, float Zoom) missing)
    {
        float Attr(XElement? e, string name, float fallback) => e?.Attribute(name) is { } a ? float.Parse(a.Value, CultureInfo.InvariantCulture) : fallback;
        var panTilt = (vector?.Elements() ?? []).FirstOrDefault(e => e.Name.LocalName == "PanTilt");
        var zoom = (vector?.Elements() ?? []).FirstOrDefault(e => e.Name.LocalName == "Zoom");
        return (Attr(panTilt, "x", missing.Pan), Attr(panTilt, "y", missing.Tilt), Attr(zoom, "x", missing.Zoom));
    }

    private static XElement Reply(XNamespace ns, string op, params object[] content) => new(ns + (op + "Response"), content);

    /// <summary>Checks the UsernameToken: the user and Base64(SHA1(nonce + created + password)).</summary>
    private bool Authorized(XElement? header)
    {
        var token = header?.Descendants().FirstOrDefault(e => e.Name.LocalName == "UsernameToken");
        string? Part(string name) => token?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        if (token == null || Part("Username") != _username || Part("Nonce") is not { } nonce || Part("Created") is not { } created) return false;
        var expected = SHA1.HashData([.. Convert.FromBase64String(nonce), .. Encoding.UTF8.GetBytes(created + _password)]);
        return Part("Password") == Convert.ToBase64String(expected);
    }

    private static IResult Fault(string subcode, string reason) => Soap12(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "ter", "http://www.onvif.org/ver10/error"),
        new XElement(Soap + "Body", new XElement(Soap + "Fault",
            new XElement(Soap + "Code", new XElement(Soap + "Value", "soap:Sender"), new XElement(Soap + "Subcode", new XElement(Soap + "Value", subcode))),
            new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason))))), 500);

    private static IResult Soap12(XElement envelope, int status) =>
        Results.Text(envelope.ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8", Encoding.UTF8, status);

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
