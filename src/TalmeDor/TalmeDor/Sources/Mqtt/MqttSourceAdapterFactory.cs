/*
 * Builds the MQTT source adapter for definitions whose source type equals "norrelio.plugin.mqtt"
 * ignoring case, passing the definition and the injected logger straight to MqttSourceAdapter.
 * Callers are expected to check CanCreate first, and Create repeats that check and throws
 * InvalidOperationException for any other type.
 */
using System;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Mqtt;

public sealed class MqttSourceAdapterFactory : ISourceAdapterFactory
{
    private readonly IAviLogger _log;

    public MqttSourceAdapterFactory(IAviLogger log)
    {
        // A null logger is rejected here, so every adapter created later receives a logger.
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public bool CanCreate(string sourceType)
        => string.Equals(sourceType, "norrelio.plugin.mqtt", StringComparison.OrdinalIgnoreCase);

    public ISourceAdapter Create(SourceDto definition)
    {
        if (definition is null) throw new ArgumentNullException(nameof(definition));
        if (!CanCreate(definition.SourceType))
            throw new InvalidOperationException(
                $"Factory {nameof(MqttSourceAdapterFactory)} cannot create adapter for source type '{definition.SourceType}'.");

        return new MqttSourceAdapter(definition, _log);
    }
}
