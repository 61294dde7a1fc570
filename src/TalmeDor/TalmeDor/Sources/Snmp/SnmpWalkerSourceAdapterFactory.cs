/*
 * Matches a source type string and builds SNMP walker adapters: CanCreate accepts only one plugin
 * type name, and Create hands each definition plus this factory's logger to a new adapter.
 */
using System;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Snmp;

public sealed class SnmpWalkerSourceAdapterFactory : ISourceAdapterFactory
{
    private readonly IAviLogger _log;

    public SnmpWalkerSourceAdapterFactory(IAviLogger log)
    {
        _log = log;
    }

    /// <summary>
    /// Case is ignored, so "Norrelio.Plugin.SnmpWalker" also matches, and a null type returns
    /// false.
    /// </summary>
    public bool CanCreate(string sourceType) => string.Equals(sourceType, "norrelio.plugin.snmpwalker", StringComparison.OrdinalIgnoreCase);

    public ISourceAdapter Create(SourceDto definition)
    {
        return new SnmpWalkerSourceAdapter(definition, _log);
    }
}
