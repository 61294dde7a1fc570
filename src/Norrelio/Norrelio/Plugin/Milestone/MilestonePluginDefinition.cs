/*
 * Describes the Milestone source type to the frontend: its type id, icon, adapter factory, editor
 * view and view model, and rule-field pickers. Two factory methods resolve their dependencies from
 * the supplied service provider at call time, so each call builds a fresh adapter factory or
 * editor view model. The type id is shared with the editor path, where it is stamped onto newly
 * created sources. The icon comes from an embedded resource read again on every SourceImage
 * access, and RuleIntegration likewise builds a new descriptor list on every read.
 */
using System;
using System.Collections.Generic;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using Norrelio.Views.Editors;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Milestone;

namespace Norrelio.Plugin.Milestone;

/// <summary>
/// Milestone source plugin definition for the Norrelio frontend.
/// </summary>
public class MilestonePluginDefinition : ISourcePluginDefinition
{
    /// <summary>
    /// Also written into the SourceType of a new SourceDto in CreateEditorViewModel, so changing it
    /// changes the type recorded for sources created through the editor.
    /// </summary>
    public string SourceTypeId => "norrelio.plugin.milestone";

    /// <summary>
    /// PNG icon bytes for the Milestone server source.
    /// </summary>
    public byte[] SourceImage => GetEmbeddedIconBytes();

    /// <summary>
    /// If no IAviLogger is registered, or the service is of another type, the cast yields null and
    /// NullAviLogger is used, so the adapter factory is always given a non-null logger.
    /// </summary>
    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        // Get logger from services
        var logger = services.GetService(typeof(IAviLogger)) as IAviLogger ?? NullAviLogger.Instance;

        // Create and return the Milestone adapter factory
        return new MilestoneSourceAdapterFactory(logger);
    }

    /// <summary>
    /// A null source stands for a new source; the view model then edits a blank SourceDto that
    /// already carries this plugin's SourceTypeId, otherwise it edits the passed source as given.
    /// </summary>
    public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
    {
        // Get IIpcClient from services for editor ViewModel
        var ipcClient = services.GetService(typeof(IIpcClient)) as IIpcClient;

        // Create a default SourceDto if none provided (for new sources)
        var sourceDto = source ?? new SourceDto { SourceType = SourceTypeId };

        // Fully qualified to pick the view model in Norrelio.ViewModels by name.
        return new Norrelio.ViewModels.MilestoneSourceEditorViewModel(ipcClient!, sourceDto);
    }

    /// <summary>
    /// This view type and the object returned by CreateEditorViewModel form the editor for this
    /// source type.
    /// </summary>
    public System.Type? EditorViewType => typeof(MilestoneSourceEditorView);

    /// <summary>
    /// The expression-bodied getter builds a new RuleIntegration and list on every read. Each
    /// descriptor turns one argument of a rule item into a reference picker over a helper
    /// collection, showing the display property, storing the value property and listing the
    /// subtitle property beneath it.
    /// </summary>
    public PluginRuleIntegration? RuleIntegration => new()
    {
        FieldDescriptors = new List<RuleFieldDescriptor>
        {
            new()
            {
                // Type and EventGuid, and likewise Source and EventSourceGuid, each share one
                // picker setup, so either argument key of an item offers the same event-type or
                // camera list.
                TargetItemId = "milestone:event:trigger",
                ArgumentKey = "Type",
                EditorKind = RuleFieldEditorKind.Reference,
                HelperCollectionItemId = "milestone:eventTypes",
                HelperDialogTitle = "Select Event Type",
                HelperDisplayProperty = "DisplayName",
                HelperValueProperty = "Id",
                HelperSubtitleProperty = "Name"
            },
            new()
            {
                TargetItemId = "milestone:event:trigger",
                ArgumentKey = "EventGuid",
                EditorKind = RuleFieldEditorKind.Reference,
                HelperCollectionItemId = "milestone:eventTypes",
                HelperDialogTitle = "Select Event Type",
                HelperDisplayProperty = "DisplayName",
                HelperValueProperty = "Id",
                HelperSubtitleProperty = "Name"
            },
            new()
            {
                TargetItemId = "milestone:event:trigger",
                ArgumentKey = "Source",
                EditorKind = RuleFieldEditorKind.Reference,
                HelperCollectionItemId = "milestone:cameras",
                HelperDialogTitle = "Select Camera",
                HelperDisplayProperty = "Name",
                HelperValueProperty = "Id",
                HelperSubtitleProperty = "Description"
            },
            new()
            {
                TargetItemId = "milestone:event:trigger",
                ArgumentKey = "EventSourceGuid",
                EditorKind = RuleFieldEditorKind.Reference,
                HelperCollectionItemId = "milestone:cameras",
                HelperDialogTitle = "Select Camera",
                HelperDisplayProperty = "Name",
                HelperValueProperty = "Id",
                HelperSubtitleProperty = "Description"
            },
            new()
            {
                TargetItemId = "milestone:action",
                ArgumentKey = "Source",
                EditorKind = RuleFieldEditorKind.Reference,
                HelperCollectionItemId = "milestone:cameras",
                HelperDialogTitle = "Select Camera",
                HelperDisplayProperty = "Name",
                HelperValueProperty = "Id",
                HelperSubtitleProperty = "Description"
            },
            new()
            {
                TargetItemId = "milestone:action",
                ArgumentKey = "EventSourceGuid",
                EditorKind = RuleFieldEditorKind.Reference,
                HelperCollectionItemId = "milestone:cameras",
                HelperDialogTitle = "Select Camera",
                HelperDisplayProperty = "Name",
                HelperValueProperty = "Id",
                HelperSubtitleProperty = "Description"
            },
            new()
            {
                TargetItemId = "milestone:action",
                ArgumentKey = "Priority",
                EditorKind = RuleFieldEditorKind.Reference,
                HelperCollectionItemId = "milestone:alarmPriorities",
                HelperDialogTitle = "Select Alarm Priority",
                HelperDisplayProperty = "Name",
                HelperValueProperty = "Id",
                HelperSubtitleProperty = "Level"
            },
            new()
            {
                TargetItemId = "milestone:action",
                ArgumentKey = "State",
                EditorKind = RuleFieldEditorKind.Reference,
                HelperCollectionItemId = "milestone:alarmStates",
                HelperDialogTitle = "Select Alarm State",
                HelperDisplayProperty = "Name",
                HelperValueProperty = "Id",
                HelperSubtitleProperty = "Level"
            },
            new()
            {
                TargetItemId = "milestone:action",
                ArgumentKey = "Category",
                EditorKind = RuleFieldEditorKind.Reference,
                HelperCollectionItemId = "milestone:alarmCategories",
                HelperDialogTitle = "Select Alarm Category",
                HelperDisplayProperty = "Name",
                HelperValueProperty = "Id",
                HelperSubtitleProperty = "Level"
            }
        }
    };

    private byte[] GetEmbeddedIconBytes()
    {
        // The name must match the assembly's manifest resource name exactly, since lookup is by
        // full name.
        using var stream = GetType().Assembly.GetManifestResourceStream("Norrelio.Plugin.Milestone.icon.png");
        // A missing resource gives an empty icon rather than an exception.
        if (stream == null)
            return Array.Empty<byte>();

        // The buffer is sized from the stream's Length, so the whole resource is read in one pass
        // into an exactly sized array.
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        return bytes;
    }
}
