using ElviZo.Contracts.Plugins;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Snmp;
using ElviZo.Logging;
using TalmeDor.Sources.Abstractions;
using TalmeDor.Sources.Snmp;

namespace Norrelio.Plugin.SnmpAgent;

using System;
using System.IO;
using System.Windows;
using Norrelio.Services.Ipc;
using Norrelio.ViewModels;
using Norrelio.Views;
using Norrelio.Views.Editors;

/// <summary>
/// SNMP 客户端插件定义：实现 Norrelio 插件契约，提供 SNMP 数据源适配器工厂和编辑器视图模型。
/// 插件通过此类向 Norrelio 主框架暴露数据源类型 ID、图标、适配器工厂、编辑器以及可选的规则集成。
/// </summary>
public class SnmpAgentPluginDefinition : ISourcePluginDefinition
{
    /// <summary>数据源类型唯一标识符，前端表单和后端适配器通过此 ID 匹配。</summary>
    public string SourceTypeId => "norrelio.plugin.snmpagent";

    /// <summary>
    /// 从程序集嵌入资源中读取插件图标的 PNG 字节数组。
    /// </summary>
    public byte[] SourceImage => GetEmbeddedIconBytes();

    /// <summary>
    /// 创建 SNMP 数据源适配器工厂实例。
    /// 创建前尝试从程序目录下的 Data/oids.csv 加载自定义 OID 映射。
    /// </summary>
    /// <param name="services">依赖注入服务提供者。</param>
    /// <returns>用于创建 SNMP 数据源适配器实例的工厂。</returns>
    public ISourceAdapterFactory CreateAdapterFactory(IServiceProvider services)
    {
        // Without a registered logger, the null logger keeps the later Info and Warn calls free of
        // null checks.
        var logger = (ElviZo.Logging.IAviLogger?)services.GetService(typeof(IAviLogger)) ?? NullAviLogger.Instance;
        try
        {
            // The mapping file is looked up next to the host executable, not in the working
            // directory.
            var path = Path.Combine(AppContext.BaseDirectory, "Data", "oids.csv");
            // Only a positive count is logged, so a file that yields no mappings leaves no log
            // entry.
            var count = SnmpOidDictionary.LoadCustomDictionary(path);
            if (count > 0)
            {
                logger.Info($"Loaded {count} custom SNMP OID mappings from {path}");
            }
        }
        catch (Exception ex)
        {
            // Any load failure is only logged as a warning, so the adapter factory is still
            // created with the built-in mappings.
            logger.Warn("Failed to load custom SNMP OIDs: " + ex.Message);
        }
        return new TalmeDor.Sources.Snmp.SnmpAgentSourceAdapterFactory(logger);
    }

    /// <summary>
    /// 创建 SNMP 数据源的编辑器视图模型。
    /// </summary>
    /// <param name="services">依赖注入服务提供者。</param>
    /// <param name="source">现有的数据源 DTO，创建时为 null 并回退到默认配置。</param>
    /// <returns>供前端绑定的 SNMP 数据源编辑器视图模型。</returns>
    public object CreateEditorViewModel(IServiceProvider services, SourceDto? source)
    {
        // A new source gets a default DTO that already carries this plug-in's type id.
        return new SnmpSourceEditorViewModel((IIpcClient)services.GetService(typeof(IIpcClient)), source ?? new SourceDto { SourceType = SourceTypeId });
    }

    /// <summary>
    /// 编辑器视图的类型，框架使用此类型加载对应的 UserControl 进行展示。
    /// </summary>
    public Type EditorViewType => typeof(SnmpSourceEditorView);

    /// <summary>
    /// 规则引擎集成（可选），此处返回 null。
    /// </summary>
    public PluginRuleIntegration? RuleIntegration => null;

    /// <summary>
    /// 从程序集嵌入资源中读取图标 PNG 文件为字节数组。
    /// </summary>
    /// <returns>图标文件的原始字节数组。</returns>
    private byte[] GetEmbeddedIconBytes()
    {
        using var stream = GetType().Assembly.GetManifestResourceStream("Norrelio.Plugin.SnmpAgent.icon.png");
        // A missing resource gives an empty array rather than null, so callers always get a byte
        // array.
        if (stream == null) return [];
        var buffer = new byte[stream.Length];
        // A single Read call is relied on to fill the whole buffer sized from the stream length.
        stream.Read(buffer, 0, buffer.Length);
        return buffer;
    }
}
