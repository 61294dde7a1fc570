/*
 * Runs the HTTP client source through the host against a small Kestrel app. The constructor starts
 * the app on a loopback port chosen by the operating system. Its routes echo back what a request
 * carried (path, query, body or headers), so each test can compare this with what the adapter
 * sent. Upsert encodes the source through HttpClientSourceSettingsCodec with the fixed point list
 * and credentials. The tests cover polling, writes, catalog commands, authentication headers, test
 * connection and the editor's save. Dispose stops the host's sources before the server.
 */
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Norrelio.ViewModels;

namespace Norrelio.Tests;

/// <summary>Part 003, HTTP client, run through the host against Kestrel on 127.0.0.1.</summary>
public sealed class HttpClientTests : HostTests
{
    private readonly WebApplication _server;
    private readonly string _baseUrl;

    public HttpClientTests()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 binds any free port; after start, _server.Urls gives the real address, which
        // _baseUrl takes.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        _server.MapGet("/", () => "ok");
        _server.MapGet("/count", () => "42");
        // Joins the Authorization, X-Api and X-Custom header values with '|', leaving a part empty
        // when its header is missing. One string then shows which headers reached the server.
        _server.MapGet("/headers", (HttpRequest r) => $"{r.Headers.Authorization}|{r.Headers["X-Api"]}|{r.Headers["X-Custom"]}");
        // Echoes the path id and the raw query string. Writing "7?x=1" to the item point therefore
        // comes back as "item 7?x=1".
        _server.MapGet("/item/{id}", (string id, HttpRequest r) => $"item {id}{r.QueryString}");
        _server.MapPost("/echo", async (HttpRequest r) => "posted " + await new StreamReader(r.Body).ReadToEndAsync());
        // A constructor cannot await, so the start is waited on synchronously. This ensures the
        // server listens before any test runs.
        _server.StartAsync().GetAwaiter().GetResult();
        _baseUrl = _server.Urls.Single();
    }

    /// <summary>
    /// count-1 and headers are polled every 500 ms. item-1 and echo are not pollable and run only
    /// on a write or a command. Published item ids appear with underscores, for example count-1 as
    /// count_1.
    /// </summary>
    private static readonly List<HttpPointDto> Points =
    [
        new() { Id = "count-1", Name = "Count", RelativePath = "/count", PollIntervalMs = 500, ValueType = SourceValueType.Int32 },
        new() { Id = "item-1", Name = "Item", RelativePath = "/item", Pollable = false },
        new() { Id = "echo", Name = "Echo", RelativePath = "/echo", Method = "POST", Pollable = false },
        new() { Id = "headers", Name = "Headers", RelativePath = "/headers", PollIntervalMs = 500 },
    ];

    private Task<TalmeDor.Sources.Abstractions.ISourceAdapter> Upsert(HttpAuthMethod auth = HttpAuthMethod.None, string baseUrl = "") =>
        _host.UpsertAsync(HttpClientSourceSettingsCodec.Encode(Guid.Empty, "http", true, baseUrl == "" ? _baseUrl : baseUrl, "", 2000, 500, 500, Points,
            auth, "user", "pw", "tok", "X-Api", "key1", "X-Custom: one\nbad line"));

    [Fact]
    public async Task Polls_each_endpoint_and_checks_the_base_url()
    {
        await Upsert();
        // The body "42" is parsed as Int32 because the point's ValueType says so.
        Assert.Equal(42, _host.WaitForValue("http", "count_1").Value.Int32Value);
        // Alongside each polled value, a companion item with the _status suffix carries the HTTP
        // status code.
        Assert.Equal(200, _host.WaitForValue("http", "count_1_status").Value.Int32Value);
        _host.WaitForState("http", SourceConnectionState.Connected);
    }

    [Fact]
    public async Task A_write_sends_a_path_suffix_or_a_body_and_reads_back_the_response()
    {
        var adapter = await Upsert();
        // A write to a non-pollable GET point sends the value as a path suffix, and the response
        // body comes back as the read-back value.
        var get = await adapter.WriteAsync(new SourceWriteRequest { ItemId = "item_1", Value = SourceValueData.FromString("7?x=1") });
        Assert.Equal("item 7?x=1", get.ReadBackValue!.Value.StringValue);
        var post = await adapter.WriteAsync(new SourceWriteRequest { ItemId = "echo", Value = SourceValueData.FromString("{\"a\":1}") });
        Assert.Equal("posted {\"a\":1}", post.ReadBackValue!.Value.StringValue);
        // An unknown item id gives Success false, not an exception.
        Assert.False((await adapter.WriteAsync(new SourceWriteRequest { ItemId = "nope", Value = SourceValueData.FromString("") })).Success);
    }

    [Fact]
    public async Task Point_and_request_commands_run_by_their_catalog_ids()
    {
        var adapter = await Upsert();
        var catalog = await adapter.BrowseCatalogAsync(false);
        Assert.Contains(catalog!.Items, i => i.Id == "cmd:count-1");
        var cmd = await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "cmd:count-1", Parameters = { ["Message"] = SourceValueData.FromString("") } });
        Assert.True(cmd.Success, cmd.Error);
        // The command's Message "5" drives the item point. ReadAsync on item-1 then returns that
        // point's last response, "item 5".
        await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "cmd:item_1", Parameters = { ["Message"] = SourceValueData.FromString("5") } });
        Assert.Equal("item 5", (await adapter.ReadAsync(new SourceReadRequest { ItemId = "item-1" })).ItemValue!.Value.StringValue);
        // http:request sends a one-off request relative to the base URL, and its body can then be
        // read at http:last_response.
        var request = await adapter.ExecuteAsync(new SourceCommandRequest
        {
            ItemId = "http:request",
            Parameters = { ["Method"] = SourceValueData.FromString("GET"), ["Url"] = SourceValueData.FromString("/item/9") },
        });
        Assert.True(request.Success, request.Error);
        Assert.Equal("item 9", (await adapter.ReadAsync(new SourceReadRequest { ItemId = "http:last_response" })).ItemValue!.Value.StringValue);
        Assert.StartsWith("Unknown command", (await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "cmd:nope" })).Error);
    }

    [Theory]
    [InlineData(HttpAuthMethod.Basic, "Basic dXNlcjpwdw==||one")]
    [InlineData(HttpAuthMethod.Bearer, "Bearer tok||one")]
    [InlineData(HttpAuthMethod.ApiKey, "|key1|one")]
    public async Task Authentication_and_custom_headers_reach_the_server(HttpAuthMethod auth, string seen)
    {
        await Upsert(auth);
        Assert.Equal(seen, _host.WaitForValue("http", "headers").Value.StringValue);
    }

    [Fact]
    public async Task Test_connection_gets_the_base_url()
    {
        var adapter = await Upsert();
        var ok = await adapter.TestConnectionAsync();
        Assert.True(ok.Success, ok.Error);
        // The detail text of a successful test includes the status code.
        Assert.Contains("200", ok.Detail);
        // No route matches the /missing path, so Kestrel answers 404 and the test connection
        // reports failure.
        Assert.False((await (await Upsert(baseUrl: _baseUrl + "/missing")).TestConnectionAsync()).Success);
    }

    [Fact]
    public async Task Editor_save_upserts_the_source_with_its_endpoints()
    {
        var definition = _host.Host.Plugins.Single(p => p.SourceTypeId == "norrelio.plugin.httpclient");
        var vm = (HttpSourceEditorViewModel)definition.CreateEditorViewModel(_host.Host, null)!;
        var point = new HttpPointEditViewModel { Name = "Count", RelativePath = "/count", PollIntervalMs = 500, ValueTypeString = "Int32" };
        vm.Points.Add(point.GetPoint());
        vm.Name = "http";
        vm.BaseUrl = _baseUrl;
        vm.AuthMode = HttpAuthMethod.Bearer;
        vm.AuthToken = "tok";
        await vm.SaveCommand.ExecuteAsync(null);

        // The id generated by the point edit view model becomes the published item id.
        Assert.Equal(42, _host.WaitForValue("http", point.Id).Value.Int32Value);
        // Single confirms that the editor's save created exactly one source definition.
        var saved = _host.Host.Sources.GetDefinitions().Single();
        Assert.Equal(("Bearer", "tok"), (saved.Settings["http.authMethod"], saved.Settings["http.authToken"]));
    }

    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        await _server.DisposeAsync();
    }
}
