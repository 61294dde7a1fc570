using System;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Sia;

public sealed class SiaAgentSourceAdapterFactory : ISourceAdapterFactory
{
    private readonly IAviLogger _log;

    public SiaAgentSourceAdapterFactory(IAviLogger log)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// Matching ignores case. A null source type matches nothing and gives false.
    /// </summary>
    public bool CanCreate(string sourceType)
    {
        return string.Equals(sourceType, "norrelio.plugin.siaagent", StringComparison.OrdinalIgnoreCase);
    }

    public ISourceAdapter Create(SourceDto definition)
    {
        if (definition is null) throw new ArgumentNullException(nameof(definition));

        // The type is checked again here so that a definition routed to the wrong factory fails
        // before any adapter is built.
        if (!CanCreate(definition.SourceType))
        {
            throw new InvalidOperationException(
                $"Factory {nameof(SiaAgentSourceAdapterFactory)} cannot create adapter for source type '{definition.SourceType}'.");
        }

        return new SiaAgentSourceAdapter(definition, _log);
    }
}
