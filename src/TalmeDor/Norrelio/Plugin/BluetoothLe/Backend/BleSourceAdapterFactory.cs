using System;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Plugin.BluetoothLe.Backend;

/// <summary>
/// Factory that creates BLE source adapters.
/// </summary>
public sealed class BleSourceAdapterFactory : ISourceAdapterFactory
{
    private readonly IAviLogger _log;

    public BleSourceAdapterFactory(IAviLogger log)
    {
        _log = log;
    }

    /// <summary>
    /// Checks whether the source type matches the BLE plugin identifier (case-insensitive).
    /// </summary>
    public bool CanCreate(string sourceType)
    {
        // This literal must equal the SourceType in source definitions. The comparison is ordinal
        // and ignores case.
        return string.Equals(sourceType, "norrelio.plugin.bluetoothble", StringComparison.OrdinalIgnoreCase);
    }

    public ISourceAdapter Create(SourceDto definition)
    {
        if (definition is null)
            throw new ArgumentNullException(nameof(definition));

        // Create checks the type again so a mismatched definition throws InvalidOperationException
        // instead of producing a BLE adapter.
        if (!CanCreate(definition.SourceType))
        {
            throw new InvalidOperationException($"Factory cannot create adapter for source type '{definition.SourceType}'.");
        }

        return new BleSourceAdapter(definition, _log);
    }
}
