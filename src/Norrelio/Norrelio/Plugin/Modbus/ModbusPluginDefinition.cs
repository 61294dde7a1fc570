/*
 * Plugs the Modbus TCP source into the host. The adapter factory takes the logger from the service
 * provider and falls back to NullAviLogger.Instance when none is registered. The editor view model
 * is given the IPC client from the provider and the source passed in, which may be null. No rule
 * integration is offered.
 */
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using Norrelio.Views.Editors;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Modbus;

namespace Norrelio.Plugin.Modbus;

/// <summary>
/// Registers a Modbus TCP device as a data source: supplies the type id, icon, adapter factory and
/// settings editor.
/// </summary>
public class ModbusPluginDefinition : ISourcePluginDefinition
{
    public string SourceTypeId => "norrelio.plugin.modbusclient";
    public byte[] SourceImage => PluginIcon.Read(GetType().Assembly, "Norrelio.Plugin.Modbus.icon.png");

    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        // A missing logger service is not an error; the fallback instance is used instead.
        var logger = (IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
        return new ModbusTcpSourceAdapterFactory(logger);
    }

    public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
    {
        var ipcClient = (IIpcClient?)services.GetService(typeof(IIpcClient));
        return new ModbusSourceEditorViewModel(ipcClient!, source);
    }

    public Type EditorViewType => typeof(ModbusSourceEditorView);

    public PluginRuleIntegration? RuleIntegration => null;
}
