/*
 * Plugs the mail client source into the host. The adapter factory takes the logger from the
 * service provider and falls back to NullAviLogger.Instance when none is registered. The editor
 * view model gets the IPC client, which may be null, and the source passed in, which may also be
 * null. No rule integration is offered.
 */
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using Norrelio.Views.Editors;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Email;

namespace Norrelio.Plugin.EmailClient;

/// <summary>
/// Registers a mail account as a data source: supplies the type id, icon, adapter factory and
/// settings editor.
/// </summary>
public class EmailClientPluginDefinition : ISourcePluginDefinition
{
    public string SourceTypeId => "norrelio.plugin.emailclient";
    public byte[] SourceImage => PluginIcon.Read(GetType().Assembly, "Norrelio.Plugin.EmailClient.icon.png");

    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        // A missing logger service is not an error; the fallback instance is used instead.
        var logger = (IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
        return new EmailClientSourceAdapterFactory(logger);
    }

    public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
    {
        var ipcClient = (IIpcClient?)services.GetService(typeof(IIpcClient));
        return new EmailClientSourceEditorViewModel(ipcClient, source);
    }

    public Type EditorViewType => typeof(EmailClientSourceEditorView);

    public PluginRuleIntegration? RuleIntegration => null;
}
