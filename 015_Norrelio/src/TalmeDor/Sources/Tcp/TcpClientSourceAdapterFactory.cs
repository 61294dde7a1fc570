using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Tcp;

public sealed class TcpClientSourceAdapterFactory(IAviLogger log) : ISourceAdapterFactory
{
    private readonly IAviLogger _log = log ?? throw new ArgumentNullException(nameof(log));

    /// <summary>
    /// The type name is compared case-insensitively here, but Create below needs an exact match, so
    /// a name that differs only in case passes CanCreate and then fails in Create.
    /// </summary>
    public bool CanCreate(string sourceType) =>
        string.Equals(sourceType, "norrelio.plugin.tcpclient", StringComparison.OrdinalIgnoreCase);

    public ISourceAdapter Create(SourceDto definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        if (definition.SourceType != "norrelio.plugin.tcpclient")
        {
            throw new InvalidOperationException(
                $"Factory {nameof(TcpClientSourceAdapterFactory)} cannot create adapter for source type '{definition.SourceType}'.");
        }

        return new TcpClientSourceAdapter(definition, _log);
    }
}
