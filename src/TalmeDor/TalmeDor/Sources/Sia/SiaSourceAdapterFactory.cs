/*
 * Builds SiaSourceAdapter instances for sources whose type is "norrelio.plugin.siareceiver",
 * compared without regard to case, and passes each the logger given to the factory.
 */
using System;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Sia;

public sealed class SiaSourceAdapterFactory : ISourceAdapterFactory
{
    private readonly IAviLogger _log;

    public SiaSourceAdapterFactory(IAviLogger log)
    {
        // The logger is required here, although the adapter itself would fall back to a null
        // logger.
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public bool CanCreate(string sourceType)
    {
        return string.Equals(sourceType, "norrelio.plugin.siareceiver", StringComparison.OrdinalIgnoreCase);
    }

    public ISourceAdapter Create(SourceDto definition)
    {
        if (definition is null) throw new ArgumentNullException(nameof(definition));

        // Create checks the type again, so a definition for any other source type throws instead
        // of yielding a SIA adapter.
        if (!CanCreate(definition.SourceType))
        {
            throw new InvalidOperationException(
                $"Factory {nameof(SiaSourceAdapterFactory)} cannot create adapter for source type '{definition.SourceType}'.");
        }

        return new SiaSourceAdapter(definition, _log);
    }
}
