/*
 * Describes the scheduler source type to the plugin host: a fixed type id, an icon read from the
 * assembly's embedded resources, an adapter factory keyed by that same id, and an editor
 * view/view-model pair built with the host's IPC client.
 */
using System;
using System.Linq;
using System.Text.Json;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using TalmeDor.Sources.Abstractions;
using Norrelio.Services.Ipc;

namespace Norrelio.Plugin.Scheduler;

public class SchedulerPluginDefinition : ISourcePluginDefinition
{
    public string SourceTypeId => "norrelio.plugin.scheduler";

    /// <summary>
    /// The icon bytes are read from the assembly again on each access to this property.
    /// </summary>
    public byte[] SourceImage => GetEmbeddedIconBytes();

    /// <summary>
    /// Passing SourceTypeId ties every adapter the factory makes back to this source type.
    /// </summary>
    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider sp) => new Backend.SchedulerSourceAdapterFactory(SourceTypeId);

    public object CreateEditorViewModel(IServiceProvider sp, SourceDto source)
    {
        var ipcClient = (IIpcClient)sp.GetService(typeof(IIpcClient))!;
        // A null source means a new one; the editor starts from its own new-source defaults.
        return new Frontend.ViewModels.SchedulerSourceEditViewModel(ipcClient, source);
    }

    public Type EditorViewType => typeof(Frontend.Views.SchedulerSourceEditView);

    public PluginRuleIntegration? RuleIntegration => null;

    private byte[] GetEmbeddedIconBytes()
    {
        var asm = GetType().Assembly;
        // Takes the first resource whose name ends with "icon.png", ignoring case, so
        // "Assets.Icon.PNG" also matches.
        var resourceName = asm.GetManifestResourceNames()
            .FirstOrDefault(r => r.EndsWith("icon.png", StringComparison.OrdinalIgnoreCase));
        // A missing resource or stream gives an empty array, not an exception.
        if (resourceName == null) return [];
        using var stream = asm.GetManifestResourceStream(resourceName);
        if (stream == null) return [];
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        return bytes;
    }
}
