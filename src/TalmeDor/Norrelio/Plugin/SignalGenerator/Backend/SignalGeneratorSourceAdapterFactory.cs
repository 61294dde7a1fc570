/*
 * Creates signal generator adapters for one source type name, matched ignoring case, and gives
 * each adapter a fixed capability set covering read, write, browse, commands, background refresh
 * and change notification.
 */
using System;
using ElviZo.Contracts.Sources;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Plugin.SignalGenerator.Backend;

public class SignalGeneratorSourceAdapterFactory : ISourceAdapterFactory
{
    private readonly string _pluginSourceType;

    public SignalGeneratorSourceAdapterFactory(string pluginSourceType)
    {
        _pluginSourceType = pluginSourceType;
    }

    public bool CanCreate(string sourceType) => string.Equals(sourceType, _pluginSourceType, StringComparison.OrdinalIgnoreCase);

    public ISourceAdapter Create(SourceDto definition)
    {
        var capabilities = new SourceCapabilities
        {
            CanReadValues = true,
            CanWriteValues = true,
            CanBrowseCatalog = true,
            CanExecuteCommands = true,
            CanRefreshInBackground = true,
            CanNotifyValueChanges = true
        };
        // Each call builds a new adapter, and the adapter's constructor parses the definition's
        // settings.
        return new SignalGeneratorSourceAdapter(definition, capabilities);
    }
}
