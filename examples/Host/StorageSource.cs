/*
 * Provides an in-memory source of string tags and the factory that builds it for the type id. The
 * tag list is re-read from the definition's storage.tags setting on every use, so browsing and
 * write checks always follow the current settings. The adapter keeps no value fields of its own: a
 * write to a known tag is published as a value change through the base class and echoed back as
 * the read-back value. The factory matches the type id ignoring case.
 */
using ElviZo.Contracts.Sources;
using TalmeDor.Sources;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Host;

/// <summary>
/// The host's built-in storage source (type norrelio.system.storage) in its plainest form: the
/// string tags named in the setting storage.tags (separated by ;), held in memory and writable.
/// </summary>
public sealed class StorageSourceAdapter(SourceDto definition) : SourceAdapterBase(definition, new SourceCapabilities
{
    CanBrowseCatalog = true,
    CanReadValues = true,
    CanWriteValues = true,
    CanNotifyValueChanges = true,
})
{
    public const string SourceType = "norrelio.system.storage";

    // Splits on ';' with entries trimmed and blanks dropped, so "a; b;;c " gives a, b and c; a
    // missing setting gives no tags.
    private IEnumerable<string> Tags => Definition.Settings.GetValueOrDefault("storage.tags", "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    protected override Task OnStartAsync(CancellationToken ct) => SetConnectionStateAsync(SourceConnectionState.Connected, "In memory.");
    protected override Task OnStopAsync(CancellationToken ct) => SetConnectionStateAsync(SourceConnectionState.Stopped);
    protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct) => Task.FromResult(new SourceTestResult { Success = true });

    protected override Task<SourceCatalogSnapshot?> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        var catalog = BuildEmptyCatalogSnapshot();
        // Every tag is listed as a read-write string item marked cached, with its name as both id
        // and display name.
        catalog.Items.AddRange(Tags.Select(t => new SourceItemDescriptor { Id = t, DisplayName = t, Kind = SourceItemKind.Tag, Access = SourceItemAccess.ReadWrite, ValueType = SourceValueType.String, IsCached = true }));
        return Task.FromResult<SourceCatalogSnapshot?>(catalog);
    }

    protected override async Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        // The tag check ignores case and runs before anything is published, so an unknown tag
        // changes nothing.
        if (!Tags.Contains(request.ItemId, StringComparer.OrdinalIgnoreCase))
            return new SourceWriteResult { Success = false, Error = $"No storage tag '{request.ItemId}'." };
        // The written value is stamped with the current UTC time and published unchanged.
        var value = new SourceItemValue { ItemId = request.ItemId, Value = request.Value, Timestamp = DateTimeOffset.UtcNow };
        await PublishValueChangedAsync(request.ItemId, value);
        return new SourceWriteResult { Success = true, ReadBackValue = value };
    }
}

public sealed class StorageSourceAdapterFactory : ISourceAdapterFactory
{
    public bool CanCreate(string sourceType) => string.Equals(sourceType, StorageSourceAdapter.SourceType, StringComparison.OrdinalIgnoreCase);
    public ISourceAdapter Create(SourceDto definition) => new StorageSourceAdapter(definition);
}
