/*
 * Registers the SIA agent source type with the plugin host by exposing its type id, an icon read
 * from an embedded resource, an adapter factory, an editor view type with its view model, and
 * rule-editor hints. Each create call resolves its services from the provider it is given, so
 * nothing is shared between calls. Rule integration adds event-code pickers for SiaMessage rule
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Sia;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;

namespace Norrelio.Plugin.SiaAgent;

public class SiaAgentPluginDefinition : ISourcePluginDefinition
{
    public string SourceTypeId => "norrelio.plugin.siaagent";
    /// <summary>
    /// Expression-bodied, so every read opens the resource again and returns a new array.
    /// </summary>
    public byte[] SourceImage => GetEmbeddedIconBytes();

    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        // GetService returns null when no logger is registered, and the no-op logger is used in
        // its place.
        var logger = services.GetService(typeof(IAviLogger)) as IAviLogger ?? NullAviLogger.Instance;
        return new SiaAgentSourceAdapterFactory(logger);
    }

    public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
    {
        // Stays null when no IIpcClient is registered, and is passed on that way.
        var ipc = services.GetService(typeof(IIpcClient)) as IIpcClient;
        // With no existing source, the editor starts from its own new-source defaults and saves
        // under this plugin's source type id.
        return new SiaAgentSourceEditorViewModel(ipc, source);
    }

    public Type EditorViewType => typeof(Norrelio.Views.Editors.SiaAgentSourceEditorView);

    /// <summary>
    /// A new descriptor list is built on each read.
    /// </summary>
    public PluginRuleIntegration RuleIntegration => new()
    {
        FieldDescriptors = new List<RuleFieldDescriptor>
        {
            new()
            {
                // Both this entry and the next target SiaMessage, so argument keys spelled
                // "EventCode" or "Event Code" get the same picker. The picker lists items from
                // "sia:eventCodes", shows and stores each item's Code, and shows Description as
                // the subtitle.
                TargetItemId = "SiaMessage",
                ArgumentKey = "EventCode",
                EditorKind = RuleFieldEditorKind.Picker,
                HelperCollectionItemId = "sia:eventCodes",
                HelperDialogTitle = "Select SIA Event Code",
                HelperDisplayProperty = "Code",
                HelperValueProperty = "Code",
                HelperSubtitleProperty = "Description"
            },
            new()
            {
                TargetItemId = "SiaMessage",
                ArgumentKey = "Event Code",
                EditorKind = RuleFieldEditorKind.Picker,
                HelperCollectionItemId = "sia:eventCodes",
                HelperDialogTitle = "Select SIA Event Code",
                HelperDisplayProperty = "Code",
                HelperValueProperty = "Code",
                HelperSubtitleProperty = "Description"
            }
        }
    };

    private byte[] GetEmbeddedIconBytes()
    {
        var asm = GetType().Assembly;
        using var stream = asm.GetManifestResourceStream("Norrelio.Plugin.SiaAgent.icon.png");
        // A missing icon resource gives an empty array, not an exception.
        if (stream == null) return Array.Empty<byte>();
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        return bytes;
    }
}
