/*
 * Creates scheduler adapters for one source type, matched without regard to case. Each adapter
 * gets the same fixed set of capabilities, whatever its definition says.
 */
using TalmeDor.Sources.Abstractions;
using ElviZo.Contracts.Sources;

namespace Norrelio.Plugin.Scheduler.Backend;

public class SchedulerSourceAdapterFactory : ISourceAdapterFactory
{
    private readonly string _pluginSourceType;

    public SchedulerSourceAdapterFactory(string pluginSourceType)
    {
        _pluginSourceType = pluginSourceType;
    }

    public bool CanCreate(string sourceType)
    {
        return string.Equals(sourceType, _pluginSourceType, StringComparison.OrdinalIgnoreCase);
    }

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
        // No logger is passed, so the adapter logs to NullAviLogger.
        return new SchedulerSourceAdapter(definition, capabilities);
    }
}
