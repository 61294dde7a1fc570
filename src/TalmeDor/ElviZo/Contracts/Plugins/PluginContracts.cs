using ElviZo.Contracts.Sources;
using TalmeDor.Sources.Abstractions;

namespace ElviZo.Contracts.Plugins;

/// <summary>
/// What a source plug-in offers the host: its type id, icon, adapter factory (service side) and
/// editor (GUI side).
/// </summary>
public interface ISourcePluginDefinition
{
    string SourceTypeId { get; }
    byte[]? SourceImage { get; }
    Type? EditorViewType { get; }
    PluginRuleIntegration? RuleIntegration { get; }
    ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services);
    /// <summary>A null source asks for the editor of a new source.</summary>
    object? CreateEditorViewModel(IServiceProvider services, SourceDto? source);
}

public class PluginRuleIntegration
{
    public List<RuleFieldDescriptor> FieldDescriptors { get; set; } = new();
}

/// <summary>
/// An argument of a rule action whose value is picked in a helper dialog listing the JSON array
/// held by <see cref="HelperCollectionItemId"/>.
/// </summary>
public class RuleFieldDescriptor
{
    public string TargetItemId { get; set; } = string.Empty;
    public string ArgumentKey { get; set; } = string.Empty;
    public RuleFieldEditorKind EditorKind { get; set; }
    public string HelperCollectionItemId { get; set; } = string.Empty;
    public string HelperDialogTitle { get; set; } = string.Empty;
    public string HelperDisplayProperty { get; set; } = string.Empty;
    public string HelperValueProperty { get; set; } = string.Empty;
    public string HelperSubtitleProperty { get; set; } = string.Empty;
}

public enum RuleFieldEditorKind
{
    Reference,
    Picker,
    ComboBoxWithHelperDialog,
    DropdownWithEditor,
    NumericWithLookup,
}

public static class PluginIcon
{
    /// <summary>The embedded icon resource; a missing resource yields an empty array rather than null.</summary>
    public static byte[] Read(System.Reflection.Assembly assembly, string resourceName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream == null) return Array.Empty<byte>();
        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        return data;
    }
}
