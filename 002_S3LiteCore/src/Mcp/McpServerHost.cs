/*
 * Builds the set of MCP tools over the account service and serves it over standard input and
 * output. The constructor creates one session manager, then builds a registry whose tool handlers
 * reach that session through a factory delegate. CreateRegistry registers the account, connection,
 * bucket and object tools. It then drops write tools in read-only mode and drops tools whose
 * feature switch is off. RunAsync converts the filtered registry into SDK tools, places them in
 * the server options and runs the server until it stops or is cancelled.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Server;
using S3Lite.Core.Models;
using S3Lite.Core.Mcp.Tools;
using S3Lite.Core.Services;

namespace S3Lite.Core.Mcp;

public class McpServerHost
{
    private readonly AccountService _accountService;
    private readonly bool _readOnly;

    public McpSessionManager Session => _session;
    private readonly McpSessionManager _session;
    private readonly McpToolRegistry _registry;
    public McpToolRegistry Registry => _registry;

    public McpServerHost(AccountService accountService, bool readOnly = false)
    {
        _accountService = accountService;
        _readOnly = readOnly;
        // The session is created before the registry, and the `() => _session` closure reads the
        // field when a tool runs, so every handler shares this one session.
        _session = new McpSessionManager(accountService, readOnly);
        // Feature options are read once here; the registry is filtered only while it is built, so
        // later preference changes do not add or remove tools.
        var features = accountService.GetPreferences().McpFeatures;
        _registry = CreateRegistry(accountService, () => _session, readOnly, features);
    }

    /// <summary>
    /// Static and session-free so a registry can be built without a live session; the factory is
    /// only called when handlers need one.
    /// </summary>
    public static McpToolRegistry CreateRegistry(
        AccountService accountService,
        Func<McpSessionManager> sessionFactory,
        bool readOnly = false,
        McpFeatureOptions? features = null)
    {
        var registry = new McpToolRegistry();

        AccountConnectionTools.Register(registry, accountService, sessionFactory);
        BucketTools.Register(registry, sessionFactory);
        ObjectTools.Register(registry, sessionFactory);

        if (readOnly)
        {
            // ToList copies the names first because Remove mutates the same list that Tools
            // exposes; enumerating it while removing would throw.
            foreach (var name in registry.Tools.Where(t => IsWriteTool(t.Name)).Select(t => t.Name).ToList())
                registry.Remove(name);
        }

        // 按功能开关移除被禁用的工具
        if (features != null)
        {
            // Runs after the read-only pass, so a tool survives only if both filters keep it; with
            // ObjectWrite off, object.write, object.copy, object.move and object.upload go even
            // when not read-only.
            foreach (var name in registry.Tools.Where(t => !IsFeatureEnabled(features, t.Name)).Select(t => t.Name).ToList())
                registry.Remove(name);
        }

        return registry;
    }

    /// <summary>
    /// account.delete and bucket.delete have their own switches, separate from their groups; a new
    /// tool name must be added here to become switchable at all.
    /// </summary>
    public static bool IsFeatureEnabled(McpFeatureOptions features, string toolName) => toolName switch
    {
        "account.list" or "account.get" or "account.create" => features.AccountManage,
        "account.delete" => features.AccountDelete,
        "connection.connect" or "connection.disconnect" or "connection.list" or "connection.test" => features.Connection,
        "bucket.list" or "bucket.exists" or "bucket.create" => features.Bucket,
        "bucket.delete" => features.BucketDelete,
        "object.list" or "object.stat" or "object.read" or "object.preview" or "object.exists" or "object.read_range" or "object.get_presigned_url" => features.ObjectRead,
        "object.write" or "object.copy" or "object.move" or "object.upload" => features.ObjectWrite,
        "object.delete" or "object.delete_many" => features.ObjectDelete,
        _ => true, // 未知工具保持启用
    };

    /// <summary>
    /// Connect and disconnect count as writes, so read-only mode leaves no way to open a connection
    /// through tools; account create and delete write the account store.
    /// </summary>
    private static bool IsWriteTool(string name) => name switch
    {
        "object.write" or "object.upload" or "object.delete" or "object.delete_many" => true,
        "object.copy" or "object.move" => true,
        "bucket.create" or "bucket.delete" => true,
        "connection.connect" or "connection.disconnect" => true,
        "account.create" or "account.delete" => true,
        _ => false
    };

    public async Task RunAsync(CancellationToken ct = default)
    {
        // SDK logging is discarded.
        var loggerFactory = NullLoggerFactory.Instance;

        // In read-only mode the transport name becomes "s3lite-mcp-readonly", while the advertised
        // server name stays "s3lite-mcp".
        var transport = new ModelContextProtocol.Server.StdioServerTransport(
            "s3lite-mcp" + (_readOnly ? "-readonly" : ""), loggerFactory);

        var options = new McpServerOptions
        {
            ServerInfo = new ModelContextProtocol.Protocol.Implementation
            {
                Name = "s3lite-mcp",
                Version = typeof(McpServerHost).Assembly.GetName().Version?.ToString(3) ?? "1.0.0",
            },
            ToolCollection = new McpServerPrimitiveCollection<McpServerTool>(),
            Capabilities = new ModelContextProtocol.Protocol.ServerCapabilities
            {
                Tools = new ModelContextProtocol.Protocol.ToolsCapability(),
            },
        };

        // The registry's tools are captured at this point; changes made to the registry afterwards
        // are not served.
        foreach (var sdkTool in McpSdkAdapter.BuildSdkTools(_registry))
            options.ToolCollection.Add(sdkTool);

        var server = ModelContextProtocol.Server.McpServer.Create(transport, options, loggerFactory);
        await server.RunAsync(ct);
    }

    /// <summary>
    /// Gives other hosts the same SDK tool list that RunAsync serves, built from this host's
    /// filtered registry.
    /// </summary>
    public IReadOnlyList<McpServerTool> BuildSdkTools() => McpSdkAdapter.BuildSdkTools(_registry);
}
