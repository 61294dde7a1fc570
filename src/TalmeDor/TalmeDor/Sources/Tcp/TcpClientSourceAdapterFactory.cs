/*
 * Builds TCP client source adapters for definitions whose source type matches the one name that
 * CanCreate accepts, and hands each adapter this factory's logger.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Tcp;

public sealed class TcpClientSourceAdapterFactory(IAviLogger log) : ISourceAdapterFactory
{
    /// <summary>
    /// A null logger fails here, when the factory is built, so Create never passes null on.
    /// </summary>
    private readonly IAviLogger _log = log ?? throw new ArgumentNullException(nameof(log));

    /// <summary>
    /// The type name is compared case-insensitively, here and in Create below.
    /// </summary>
    public bool CanCreate(string sourceType) =>
        string.Equals(sourceType, "norrelio.plugin.tcpclient", StringComparison.OrdinalIgnoreCase);

    public ISourceAdapter Create(SourceDto definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // Create repeats the type check, so a caller that skips CanCreate gets an exception
        // instead of a mismatched adapter.
        if (!CanCreate(definition.SourceType))
        {
            throw new InvalidOperationException(
                $"Factory {nameof(TcpClientSourceAdapterFactory)} cannot create adapter for source type '{definition.SourceType}'.");
        }

        // Each call builds a new adapter. Nothing is cached or shared between definitions.
        return new TcpClientSourceAdapter(definition, _log);
    }
}
