/*
 * Defines the WebHook source plugin. It supplies a fixed type id and an icon read from an embedded
 * resource. It builds an adapter factory with a logger taken from the service provider, and pairs
 * an editor view model with its view. It offers no rule integration.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Reflection;
using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.WebHook;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using Norrelio.Views.Editors;

namespace Norrelio.Plugin.WebHook
{
    /// <summary>
    /// WebHook 联动插件。
    /// </summary>
    public class WebHookPluginDefinition : ISourcePluginDefinition
    {
        public string SourceTypeId => "norrelio.plugin.webhook";

        /// <summary>
        /// The icon bytes are read from the assembly again on every access.
        /// </summary>
        public byte[] SourceImage => GetEmbeddedIconBytes();

        public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
        {
            // If no IAviLogger is registered, NullAviLogger is used, so the factory always
            // receives a logger.
            var logger = (IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
            return new WebHookSourceAdapterFactory(logger);
        }

        public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
        {
            // The forced cast assumes IIpcClient is registered; otherwise the view model receives
            // null.
            var ipcClient = (IIpcClient)services.GetService(typeof(IIpcClient))!;
            // A null source means a new one, so a blank SourceDto tagged with this plugin's type
            // id is created.
            return new WebHookSourceEditorViewModel(ipcClient, source ?? new SourceDto { SourceType = SourceTypeId });
        }

        public Type EditorViewType => typeof(WebHookSourceEditorView);

        public PluginRuleIntegration? RuleIntegration => null;

        private byte[] GetEmbeddedIconBytes()
        {
            using var stream = GetType().Assembly.GetManifestResourceStream("Norrelio.Plugin.WebHook.icon.png");
            // A missing resource gives an empty icon rather than an exception.
            if (stream == null) return Array.Empty<byte>();
            var bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
