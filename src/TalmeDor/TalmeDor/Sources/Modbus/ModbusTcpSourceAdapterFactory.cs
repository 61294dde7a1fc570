/*
 * Creates Modbus TCP source adapters for definitions whose source type matches one fixed string,
 * ignoring case. Each adapter receives the definition and this factory's shared logger.
 */
using System;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace TalmeDor.Sources.Modbus;

public sealed class ModbusTcpSourceAdapterFactory : ISourceAdapterFactory
{
    private const string ModbusSourceType = "norrelio.plugin.modbusclient";

    private readonly IAviLogger _log;

    /// <summary>
    /// A null logger is rejected here, so every adapter this factory creates gets a non-null
    /// logger.
    /// </summary>
    public ModbusTcpSourceAdapterFactory(IAviLogger log) => _log = log ?? throw new ArgumentNullException(nameof(log));

    /// <summary>
    /// The match ignores case, so "Norrelio.Plugin.ModbusClient" is accepted here.
    /// </summary>
    public bool CanCreate(string sourceType) =>
        string.Equals(sourceType, ModbusSourceType, StringComparison.OrdinalIgnoreCase);

    public ISourceAdapter Create(SourceDto definition)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        // The same case-insensitive match as CanCreate.
        if (!CanCreate(definition.SourceType))
        {
            // Create repeats the type check, so calling it without CanCreate still rejects
            // definitions of other source types.
            throw new InvalidOperationException($"Factory {nameof(ModbusTcpSourceAdapterFactory)} cannot create adapter for source type '{definition.SourceType}'.");
        }

        return new ModbusTcpSourceAdapter(definition, _log);
    }
}
