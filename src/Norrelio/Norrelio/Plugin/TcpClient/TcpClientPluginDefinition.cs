/*
 * Registers the TCP client source type with the host by supplying its type id, an embedded icon,
 * an adapter factory, the editor view model and view type, and no rule integration. The factory
 * and the view model take their dependencies from the service provider they are given.
 */
using System;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Tcp;
using Norrelio.ViewModels;
using Norrelio.Views.Editors;
using Norrelio.Services.Ipc;

namespace Norrelio.Plugin.TcpClient;

/// <summary>
/// Plugin definition for TCP Client Source.
/// </summary>
public class TcpClientPluginDefinition : ISourcePluginDefinition
{
    public string SourceTypeId => "norrelio.plugin.tcpclient";

    /// <summary>
    /// This is evaluated on every access, so each read loads the embedded resource again.
    /// </summary>
    public byte[] SourceImage => GetEmbeddedIconBytes();

    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        // Falls back to the null logger when no logger service is registered.
        var logger = (IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
        return new TcpClientSourceAdapterFactory(logger);
    }

    public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
    {
        var ipc = (IIpcClient?)services.GetService(typeof(IIpcClient));
        return new TcpClientSourceEditorViewModel(ipc, source ?? new SourceDto { SourceType = SourceTypeId });
    }

    public Type EditorViewType => typeof(TcpClientSourceEditorView);

    public PluginRuleIntegration? RuleIntegration => null;

    private byte[] GetEmbeddedIconBytes()
    {
        using var stream = GetType().Assembly.GetManifestResourceStream("Norrelio.Plugin.TcpClient.icon.png");
        // A missing resource gives an empty array, not null.
        if (stream == null) return Array.Empty<byte>();
        byte[] buffer = new byte[stream.Length];
        stream.Read(buffer, 0, buffer.Length);
        return buffer;
    }
}
