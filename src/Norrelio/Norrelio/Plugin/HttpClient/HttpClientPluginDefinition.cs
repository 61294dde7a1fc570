/*
 * Plugs the HTTP source type into the host: it supplies the type id, an embedded icon, the adapter
 * factory, the editor view model and its view type, and declares no rule integration. Services are
 * looked up from the provider on each call. A missing logger falls back to a null logger, and the
 * IPC client is handed to the editor even when the provider lacks one.
 */
using System;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using Norrelio.Views.Editors;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Http;

namespace Norrelio.Plugin.HttpClient;

public class HttpClientPluginDefinition : ISourcePluginDefinition
{
    public string SourceTypeId => "norrelio.plugin.httpclient";
    /// <summary>
    /// The icon is read from the assembly resources again on every access of this property.
    /// </summary>
    public byte[]? SourceImage => GetEmbeddedIconBytes();

    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        var logger = services.GetService(typeof(IAviLogger)) as IAviLogger ?? NullAviLogger.Instance;
        return new HttpClientSourceAdapterFactory(logger);
    }

    public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
    {
        var ipcClient = services.GetService(typeof(IIpcClient)) as IIpcClient;
        // With no existing source, the editor starts from its own new-source defaults and saves
        // under this plugin's type id.
        return new HttpSourceEditorViewModel(ipcClient, source);
    }

    public Type EditorViewType => typeof(HttpSourceEditorView);

    public PluginRuleIntegration? RuleIntegration => null;

    private byte[] GetEmbeddedIconBytes()
    {
        using var stream = GetType().Assembly.GetManifestResourceStream("Norrelio.Plugin.HttpClient.icon.png");
        // If the resource is absent, an empty array is returned instead of null.
        if (stream is null) return Array.Empty<byte>();
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        return bytes;
    }
}
