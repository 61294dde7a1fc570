/*
 * Builds an EmailClientSourceAdapter for the source type "norrelio.plugin.emailclient", matched
 * ignoring case; each adapter gets the factory's one logger.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Email;

public sealed class EmailClientSourceAdapterFactory(IAviLogger log) : ISourceAdapterFactory
{
    public bool CanCreate(string sourceType) =>
        string.Equals(sourceType, "norrelio.plugin.emailclient", StringComparison.OrdinalIgnoreCase);

    public ISourceAdapter Create(SourceDto definition) => new EmailClientSourceAdapter(definition, log);
}
