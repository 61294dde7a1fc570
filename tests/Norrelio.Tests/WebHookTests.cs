/*
 * Tests the WebHook source type by encoding its settings with WebHookSourceSettingsCodec,
 * upserting them into the host, and calling the adapter's own HTTP listener on a free loopback
 * port. Each test instance keeps one port and one Guid, so repeated Upsert calls replace the same
 * source. The tests cover path and method matching, the IP allow list, the API key header, HTTPS
 * from a PFX file, a missing certificate file, read, browse and test answers from the points, and
 * the editor's save path.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.WebHook;
using Norrelio.ViewModels;

namespace Norrelio.Tests;

/// <summary>Part 016, WebHook: the adapter's own listener, called with HttpClient on 127.0.0.1.</summary>
public sealed class WebHookTests : HostTests
{
    private readonly int _port = TestHost.FreeTcpPort();
    private readonly Guid _id = Guid.NewGuid();
    /// <summary>
    /// Shared by all tests. Accepting any server certificate lets the HTTPS test reach a listener
    /// using a self-signed certificate.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });


    /// <summary>
    /// One path has a leading slash and one does not. The first test calls both without it, so
    /// either stored form routes.
    /// </summary>
    private static readonly List<WebHookPointDto> Points =
    [
        new() { Id = "temp", Name = "Temperature", Method = "POST", RelativePath = "/sensors/temp" },
        new() { Id = "ping", Name = "Ping", Method = "GET", RelativePath = "ping" },
    ];

    private Task<SourceDto> Upsert(string? apiKey = null, string? allowedIps = null, string? certPath = null)
    {
        // HTTPS is enabled only when a certificate path is given, and "pw" matches the password
        // the HTTPS test exports its PFX with.
        var source = WebHookSourceSettingsCodec.Encode(_id, "hook", true, _port, "", Points, apiKey!, certPath != null, allowedIps!, certPath!, "pw");
        // The returned task completes with the encoded source once the upsert finishes.
        return _host.UpsertAsync(source).ContinueWith(_ => source);
    }

    private async Task<HttpStatusCode> Send(HttpMethod method, string path, string? body = null, string? key = null, string scheme = "http")
    {
        using var request = new HttpRequestMessage(method, $"{scheme}://127.0.0.1:{_port}/{path}") { Content = body == null ? null : new StringContent(body) };
        if (key != null) request.Headers.Add("X-API-Key", key);
        return (await Http.SendAsync(request)).StatusCode;
    }

    [Fact]
    public async Task A_call_publishes_its_body_or_query_under_the_point_id()
    {
        await Upsert();
        // A trailing slash still matches /sensors/temp. The body is published unchanged as the
        // JSON value of point "temp".
        Assert.Equal(HttpStatusCode.OK, await Send(HttpMethod.Post, "sensors/temp/", "{\"t\":21.5}"));
        Assert.Equal("{\"t\":21.5}", _host.WaitForValue("hook", "temp").Value.JsonValue);
        // "PING" reaches point "ping", so path matching ignores case. The query becomes a JSON
        // object with string values.
        Assert.Equal(HttpStatusCode.OK, await Send(HttpMethod.Get, "PING?a=1&b=x"));
        Assert.Equal("{\"a\":\"1\",\"b\":\"x\"}", _host.WaitForValue("hook", "ping").Value.JsonValue);
        // GET on the POST-only path gives 404, so the method is part of the match.
        Assert.Equal(HttpStatusCode.NotFound, await Send(HttpMethod.Get, "sensors/temp"));
    }

    [Fact]
    public async Task The_allow_list_admits_listed_IPv4_callers_only()
    {
        await Upsert(allowedIps: "192.0.2.1; 127.0.0.1");
        Assert.Equal(HttpStatusCode.OK, await Send(HttpMethod.Post, "sensors/temp", "{}"));
        await Upsert(allowedIps: "192.0.2.1");
        Assert.Equal(HttpStatusCode.Forbidden, await Send(HttpMethod.Post, "sensors/temp", "{}"));
    }

    [Fact]
    public async Task The_api_key_is_required_and_https_serves_the_certificate_file()
    {
        using var rsa = RSA.Create(2048);
        var cert = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = Path.GetTempFileName();
        await File.WriteAllBytesAsync(pfx, cert.Export(X509ContentType.Pfx, "pw"));

        await Upsert(apiKey: "k1", certPath: pfx);
        Assert.Equal(HttpStatusCode.Unauthorized, await Send(HttpMethod.Post, "sensors/temp", "{}", scheme: "https"));
        // "K1" is refused while "k1" passes, so the key comparison is case-sensitive.
        Assert.Equal(HttpStatusCode.Unauthorized, await Send(HttpMethod.Post, "sensors/temp", "{}", "K1", "https"));
        Assert.Equal(HttpStatusCode.OK, await Send(HttpMethod.Post, "sensors/temp", "{\"ok\":1}", "k1", "https"));
        // With the file deleted, the same settings are sent again directly over IPC, so that the
        // response's ErrorMessage can be read.
        File.Delete(pfx);

        var missing = WebHookSourceSettingsCodec.Encode(_id, "hook", true, _port, "", Points, "k1", true, null!, pfx, "pw");
        var response = await _host.Host.Ipc.SendAsync(new ElviZo.Contracts.Ipc.IpcRequestEnvelope { Command = ElviZo.Contracts.Ipc.IpcCommand.UpsertSource, Payload = new ElviZo.Contracts.Ipc.UpsertSourceRequest { Source = missing } });
        Assert.Contains("does not exist", response.ErrorMessage);
        // The failed upsert still leaves the source registered, in Error state.
        _host.WaitForState("hook", SourceConnectionState.Error);
    }

    [Fact]
    public async Task Read_browse_and_test_answer_from_the_points()
    {
        await Upsert();
        var adapter = _host.Host.Sources.Find("hook")!;
        // No call has reached "temp" yet, so nothing is cached and the read fails.
        Assert.False((await adapter.ReadAsync(new SourceReadRequest { ItemId = "temp" })).Success);
        await Send(HttpMethod.Post, "sensors/temp", "[1,2]");
        Assert.Equal("[1,2]", (await adapter.ReadAsync(new SourceReadRequest { ItemId = "temp" })).ItemValue!.Value.JsonValue);
        var catalog = await adapter.BrowseCatalogAsync(false);
        // Catalog order follows the configured points, and every item is typed Json.
        Assert.Equal(["temp", "ping"], catalog!.Items.Select(i => i.Id));
        Assert.All(catalog.Items, i => Assert.Equal(SourceValueType.Json, i.ValueType));
        Assert.Contains($"port {_port}", (await adapter.TestConnectionAsync()).Detail);
    }

    [Fact]
    public async Task Editor_save_upserts_the_listener_with_its_endpoints()
    {
        var definition = _host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.webhook");
        var vm = (WebHookSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, null)!;
        var point = new WebHookPointEditViewModel { Name = "Door", RelativePath = "/door", Method = "PUT" };
        // GetPoint turns the edit model into a point that carries point.Id, which is later used as
        // the published item id.
        vm.Points.Add(point.GetPoint());
        vm.Name = "hook";
        vm.Port = _port;
        await vm.SaveCommand.ExecuteAsync(null);

        Assert.Equal(HttpStatusCode.OK, await Send(HttpMethod.Put, "door", "{\"open\":true}"));
        Assert.Equal(point.Id, _host.WaitForValue("hook", point.Id).ItemId);
        var saved = WebHookSourceSettingsCodec.DecodePoints(_host.Host.Sources.GetDefinitions().Single());
        // The saved point decodes with value type Json, although no type is set on it here.
        Assert.Equal(SourceValueType.Json, Assert.Single(saved).ValueType);
    }

}
