/*
 * Turns source definitions of one fixed type, matched case-insensitively, into OpcUaSourceAdapter
 * instances that share this factory's logger.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.OpcUa;

public sealed class OpcUaSourceAdapterFactory : ISourceAdapterFactory
{
    private readonly IAviLogger _log;

    public OpcUaSourceAdapterFactory(IAviLogger log)
    {
        _log = log;
    }

    /// <summary>
    /// A null source type yields false rather than an exception.
    /// </summary>
    public bool CanCreate(string sourceType)
        => string.Equals(sourceType, "norrelio.plugin.opcuaclient", StringComparison.OrdinalIgnoreCase);

    public ISourceAdapter Create(SourceDto definition)
    {
        if (definition is null)
            throw new ArgumentNullException(nameof(definition));

        // Rechecked here so callers that skip CanCreate get an exception instead of a mismatched
        // adapter.
        if (!CanCreate(definition.SourceType))
            throw new InvalidOperationException($"Factory {nameof(OpcUaSourceAdapterFactory)} cannot create adapter for source type '{definition.SourceType}'.");

        return new OpcUaSourceAdapter(definition, _log);
    }
}
