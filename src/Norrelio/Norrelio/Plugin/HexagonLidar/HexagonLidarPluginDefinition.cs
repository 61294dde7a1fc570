using System;
using System.Reflection;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.HexagonLidar;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;

namespace Norrelio.Plugin.HexagonLidar;

/// <summary>
/// HexagonLidar plugin definition for Norrelio.
/// Provides source type registration for HexagonLidar sources.
/// </summary>
public class HexagonLidarPluginDefinition : ISourcePluginDefinition
{
    /// <summary>
    /// Identifier stored in SourceDto.SourceType. Changing it orphans sources saved under the old
    /// id.
    /// </summary>
    public string SourceTypeId => "norrelio.plugin.hexagonlidar";
    /// <summary>
    /// The resource is read again on every access; nothing is cached.
    /// </summary>
    public byte[]? SourceImage => GetEmbeddedIconBytes();

    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        // Falls back to a no-op logger so the factory works even when no logger is registered.
        var logger = (IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
        return new HexagonLidarSourceAdapterFactory(logger);
    }

    public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
    {
        var ipcClient = (IIpcClient?)services.GetService(typeof(IIpcClient));
        // A null source means a new source is being created; the editor starts from its own
        // new-source defaults and saves under this plugin's type id.
        return new HexagonLidarSourceEditorViewModel(ipcClient!, source);
    }

    public Type? EditorViewType => typeof(Norrelio.Views.Editors.HexagonLidarSourceEditorView);
    public PluginRuleIntegration? RuleIntegration => null; // HexagonLidar doesn't have special rule integration
    
    // Helper methods to load embedded resources
    
    private byte[] GetEmbeddedIconBytes()
    {
        var assembly = GetType().Assembly;
        // The name is the default namespace plus the file name. Renaming either makes the lookup
        // return null and the icon come back empty.
        using var stream = assembly.GetManifestResourceStream("Norrelio.Plugin.HexagonLidar.icon.png");
        if (stream == null) return Array.Empty<byte>();
        var bytes = new byte[stream.Length];
        // A single Read is assumed to fill the buffer.
        stream.Read(bytes, 0, bytes.Length);
        return bytes;
    }
}
