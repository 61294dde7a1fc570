using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Plugin.FtpClient;

/// <summary>
/// Builds FTP/SFTP adapters for the plug-in's source type; each gets the host's services, from
/// which it reads the source manager for storage tags.
/// </summary>
public sealed class FtpClientSourceAdapterFactory(string pluginSourceType, IAviLogger logger, IServiceProvider services) : ISourceAdapterFactory
{
    public bool CanCreate(string sourceType) => string.Equals(sourceType, pluginSourceType, StringComparison.OrdinalIgnoreCase);

    public ISourceAdapter Create(SourceDto definition) => new FtpClientSourceAdapter(definition, new SourceCapabilities
    {
        CanBrowseCatalog = true,
        CanReadValues = true,
        CanRefreshInBackground = true,
        CanNotifyValueChanges = true,
    }, logger, services);
}
