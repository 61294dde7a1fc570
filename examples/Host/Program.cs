// The example host: loads the plug-ins as the GUI and the service do, upserts the sources of a
// JSON file through the IPC client, prints every state change and published value, and takes
// commands from standard input (see README.md).
using System.Text.Json;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Utils;
using Norrelio.Host;

// Every line goes through Print, under one lock, so that lines from the state and value handlers
// and from the command loop are never interleaved.
var host = new HostServices(new ConsoleLogger());
var output = new object();
void Print(string line) { lock (output) Console.WriteLine(line); }

host.Sources.ConnectionStateChanged += (a, state, message) => Print($"{a.SourceName} state = {ValueText.Name(state)}{(message != null ? $" ({message})" : "")}");
host.Sources.ValuesPublished += (a, snapshot) =>
{
    foreach (var v in snapshot.Values) Print($"{a.SourceName} {v.ItemId} = {ValueText.Format(v.Value)}");
};
Print($"plug-ins: {string.Join(", ", host.Plugins.Select(p => p.SourceTypeId))}");

async Task Upsert(string file)
{
    var text = File.ReadAllText(file);
    // Records, per array element, whether the JSON names an Id (any casing), because a
    // deserialized source cannot tell a missing Id from a default one. The root must be an array,
    // and index i matches sources[i].
    var idGiven = JsonDocument.Parse(text).RootElement.EnumerateArray().Select(e => e.EnumerateObject().Any(p => string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase))).ToList();
    var sources = JsonUtil.FromJson<List<SourceDto>>(text) ?? [];
    for (var i = 0; i < sources.Count; i++)
    {
        var source = sources[i];
        // A source without an Id replaces the running source of its name.
        if (!idGiven[i] && host.Sources.Find(source.Name) is { } running) source.Id = running.SourceId;
        var response = await host.Ipc.SendAsync(new IpcRequestEnvelope
        {
            Command = IpcCommand.UpsertSource,
            Payload = new UpsertSourceRequest { Source = source },
            ClientId = "Norrelio.Host",
        });
        // A failed upsert prints the service's message and the remaining sources are still sent.
        Print($"upsert {source.Name}: {(response.Code == IpcResultCode.Success ? "ok" : response.ErrorMessage)}");
    }
}

// The item's catalog entry, for typing a value; a catalog that cannot be had types nothing.
async Task<SourceItemDescriptor?> Describe(TalmeDor.Sources.Abstractions.ISourceAdapter adapter, string item)
{
    // Uses the cached catalog (no forced refresh) and matches the item id case-insensitively. A
    // null catalog, an unknown item or a throwing adapter all give null.
    try { return (await adapter.BrowseCatalogAsync(false))?.Items.FirstOrDefault(d => string.Equals(d.Id, item, StringComparison.OrdinalIgnoreCase)); }
    catch (Exception) { return null; }
}

async Task Run(string[] words)
{
    // For every command but upsert, the second word is the source name. For upsert it is the file
    // path, so no source is looked up for it.
    var adapter = words.Length > 1 ? host.Sources.Find(words[1]) : null;
    if (words[0] is not ("upsert" or "quit") && adapter == null)
    {
        Print($"no source named '{(words.Length > 1 ? words[1] : "")}'");
        return;
    }
    // Empty when no item word was given.
    var item = words.Length > 2 ? words[2] : "";
    switch (words[0])
    {
        case "upsert":
            await Upsert(words[1]);
            break;
        case "browse":
            // Forces a fresh catalog. A null catalog means the adapter does not browse, and that
            // is printed as "not supported".
            var catalog = await adapter!.BrowseCatalogAsync(true);
            foreach (var d in catalog?.Items ?? [])
                Print($"  {d.Id}  {ValueText.Name(d.Kind)} {ValueText.Name(d.Access)} {ValueText.Name(d.ValueType)}  {d.DisplayName}");
            Print($"browse: {catalog?.Items.Count.ToString() ?? "not supported"}");
            break;
        case "test":
            var test = await adapter!.TestConnectionAsync();
            Print(test.Success ? $"test: ok {test.Detail}" : $"test: failed {test.Error ?? test.Detail}");
            break;
        case "read":
            var read = await adapter!.ReadAsync(new SourceReadRequest { ItemId = item });
            Print(read.Success ? $"{adapter.SourceName} {item} = {ValueText.Format(read.ItemValue?.Value)}" : $"read: failed {read.Error}");
            break;
        case "refresh":
            var snapshot = await adapter!.RefreshValuesAsync(null);
            Print($"refresh: {snapshot?.Values.Count ?? 0} values");
            break;
        case "write":
            // With no catalog entry, the value is parsed with a null type.
            var type = (await Describe(adapter!, item))?.ValueType;
            // Because the line is split into at most four words, Skip(3) yields the whole rest of
            // the line.
            var write = await adapter.WriteAsync(new SourceWriteRequest { ItemId = item, Value = ValueText.Parse(string.Join(' ', words.Skip(3)), type) });
            Print(write.Success ? $"write: ok {ValueText.Format(write.ReadBackValue?.Value)}" : $"write: failed {write.Error}");
            break;
        case "exec":
            var request = new SourceCommandRequest { ItemId = item };
            var rest = string.Join(' ', words.Skip(3));
            var declared = (await Describe(adapter!, item))?.Parameters ?? [];
            SourceValueType? TypeOf(string name) => declared.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.ValueType;
            if (rest.StartsWith('{'))
            {
                // Parameters as one JSON object: strings as text, anything else as JSON.
                foreach (var p in JsonDocument.Parse(rest).RootElement.EnumerateObject())
                    request.Parameters[p.Name] = p.Value.ValueKind == JsonValueKind.String ? SourceValueData.FromString(p.Value.GetString()) : SourceValueData.FromJson(p.Value.GetRawText());
            }
            else
            {
                // name=value words; a word without '=' belongs to the value before it (Sql=SELECT * FROM t).
                string? last = null;
                foreach (var word in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var eq = word.IndexOf('=');
                    // eq > 0 so that a word starting with '=' is not a name and is appended
                    // instead. Example: "Sql=SELECT * FROM t" gives Sql = "SELECT", then "SELECT
                    // *", "SELECT * FROM", "SELECT * FROM t", each reparsed with Sql's declared
                    // type. Words before the first name=value are dropped.
                    if (eq > 0) request.Parameters[last = word[..eq]] = ValueText.Parse(word[(eq + 1)..], TypeOf(last));
                    else if (last != null) request.Parameters[last] = ValueText.Parse($"{request.Parameters[last].StringValue} {word}", TypeOf(last));
                }
            }
            var exec = await adapter.ExecuteAsync(request);
            // TrimEnd drops the trailing spaces left when the message or the result is empty.
            Print(exec.Success ? $"exec: ok {exec.Message} {ValueText.Format(exec.ResultValue)}".TrimEnd() : $"exec: failed {exec.Error}");
            break;
        default:
            Print("commands: browse|test|refresh <source>, read <source> <item>, write <source> <item> <value>, exec <source> <item> [name=value ...], upsert <file.json>, quit");
            break;
    }
}

// A JSON file named on the command line is upserted before any command is read.
if (args.Length > 0) await Upsert(args[0]);
while (Console.ReadLine() is { } line)
{
    // At most four words: the fourth is the rest of the line, spaces kept (the value).
    var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    // A throwing command prints its message and the loop reads the next line.
    try { await Run(words); }
    catch (Exception ex) { Print($"{words[0]}: failed {ex.Message}"); }
}
// Reached on quit or at the end of input; stops every running adapter.
await host.Sources.StopAllAsync();
