using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using Norrelio.Views.Editors;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Snmp;

namespace Norrelio.Plugin.SnmpWalker;

/// <summary>
/// Registers an SNMP device polled by the walker as a data source: supplies the type id, icon,
/// adapter factory and settings editor.
/// </summary>
public class SnmpWalkerPluginDefinition : ISourcePluginDefinition
{
    public string SourceTypeId => "norrelio.plugin.snmpwalker";
    public byte[] SourceImage => PluginIcon.Read(GetType().Assembly, "Norrelio.Plugin.SnmpWalker.icon.png");

    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services) =>
        new SnmpWalkerSourceAdapterFactory((IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance);

    public object CreateEditorViewModel(IServiceProvider services, SourceDto? source) =>
        new SnmpWalkerSourceEditorViewModel((IIpcClient?)services.GetService(typeof(IIpcClient)), source ?? new SourceDto { SourceType = SourceTypeId });

    public Type EditorViewType => typeof(SnmpWalkerSourceEditorView);

    public PluginRuleIntegration? RuleIntegration => null;
}
