/*
 * Defines the Bluetooth LE source plugin and supplies the host with its type id, an icon read from
 * an embedded resource, an adapter factory and an editor view model with its view type. Services
 * come from the given provider, and no rule integration is offered.
 */
using System;
using Norrelio.Plugin.BluetoothLe.Backend;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Plugin.BluetoothLe;

public class BluetoothLePluginDefinition : ISourcePluginDefinition
{
    public string SourceTypeId => "norrelio.plugin.bluetoothble";

    /// <summary>
    /// The getter reads the embedded resource again on each access.
    /// </summary>
    public byte[] SourceImage => GetEmbeddedIconBytes();

    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        // With no registered IAviLogger, NullAviLogger.Instance is passed instead, so the factory
        // always gets a logger.
        var aviLogger = (IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
        return new BleSourceAdapterFactory(aviLogger);
    }

    public object? CreateEditorViewModel(IServiceProvider services, SourceDto? source)
    {
        var ipcClient = (Norrelio.Services.Ipc.IIpcClient?)services.GetService(typeof(Norrelio.Services.Ipc.IIpcClient));
        return new Norrelio.Plugin.BluetoothLe.Frontend.ViewModels.BleSourceEditorViewModel(
            ipcClient,
            source ?? new SourceDto { SourceType = SourceTypeId });
    }

    public Type? EditorViewType => typeof(Norrelio.Views.Editors.BleSourceEditorView);

    public PluginRuleIntegration? RuleIntegration => null;

    private byte[] GetEmbeddedIconBytes()
    {
        using var stream = GetType().Assembly.GetManifestResourceStream("Norrelio.Plugin.BluetoothLe.icon.png");
        // A missing resource yields an empty array, not null.
        if (stream == null) return Array.Empty<byte>();
        var bytes = new byte[stream.Length];
        _ = stream.Read(bytes, 0, bytes.Length);
        return bytes;
    }
}
