/*
 * Registers the ONVIF source type by supplying its type id, embedded icon and editor view type. It
 * builds the backend adapter factory with a logger taken from the service provider and creates the
 * editor view model for an existing or new SourceDto.
 */
using System;
using ElviZo.Contracts.Plugins;

namespace Norrelio.Plugin.Onvif;

public class PluginStub
{
}

public class OnvifPluginDefinition : ISourcePluginDefinition
{
    public string SourceTypeId => "norrelio.plugin.onvif";
    /// <summary>
    /// Re-reads the embedded resource on every get; an empty array means no icon resource was
    /// found.
    /// </summary>
    public byte[] SourceImage => LoadIcon();
    public Type EditorViewType => typeof(Frontend.OnvifSourceEditorView);

    public TalmeDor.Sources.Abstractions.ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        // Falls back to the null logger when none is registered.
        var logger = (ElviZo.Logging.IAviLogger?)services.GetService(typeof(ElviZo.Logging.IAviLogger)) ?? ElviZo.Logging.NullAviLogger.Instance;
        return new Backend.OnvifSourceAdapterFactory(SourceTypeId, logger);
    }

    public object CreateEditorViewModel(IServiceProvider services, ElviZo.Contracts.Sources.SourceDto? definition)
    {
        var ipc = services.GetService(typeof(Norrelio.Services.Ipc.IIpcClient)) as Norrelio.Services.Ipc.IIpcClient;
        // A missing definition becomes a new DTO tagged with this type id; a null ipc makes saving
        // local only.
        var def = definition ?? new ElviZo.Contracts.Sources.SourceDto { SourceType = SourceTypeId };
        return new Frontend.OnvifSourceEditorViewModel(ipc, def);
    }

    public PluginRuleIntegration? RuleIntegration => null;

    private byte[] LoadIcon()
    {
        var assembly = typeof(OnvifPluginDefinition).Assembly;
        var resourceName = assembly.GetName().Name + ".icon.png";

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null)
            return Array.Empty<byte>();

        using var ms = new System.IO.MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
