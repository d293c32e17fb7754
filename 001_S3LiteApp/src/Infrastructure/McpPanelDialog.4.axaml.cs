/*
 * Supplies the MCP preferences panel's parts. A code-built row shows a title, a wrapping
 * description and a slider-style switch, bound to an item's DisplayName, Description and
 * IsEnabled. A host service owns the embedded MCP HTTP server: it starts the server on the
 * requested port and fails rather than picking another, stops it, and probes it by posting an MCP
 * initialize request. It also saves feature switches into the account preferences and pushes them
 * to a running server. Running state and the listen URL come from the current server field.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using S3Lite.Core.Mcp;
using S3Lite.Core.Models;
using S3Lite.Core.Services;
using S3Lite.App.ViewModels;

namespace S3Lite.App.Infrastructure;

public partial class McpPanelDialog : Window
{
    /// <summary>功能开关行：左侧标题与说明，右侧滑块开关。</summary>
    private static Control BuildFeatureToggleRow()
    {
        // The description column takes the remaining width and the switch only its own, so long
        // text wraps instead of pushing the switch aside.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 4, 0, 4),
        };

        var texts = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };

        var title = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
        };
        // These bindings have no explicit source, so they resolve against the row's DataContext,
        // which must expose these property names.
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // Brushes come from theme resources through an observable, so text colours follow theme
        // switches.
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));
        texts.Children.Add(title);

        var description = new TextBlock
        {
            FontSize = 10.5,
            TextWrapping = TextWrapping.Wrap,
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextTertiaryBrush"));
        texts.Children.Add(description);

        grid.Children.Add(texts);

        var toggle = new ToggleButton
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(toggle, 1);
        // When the slider theme is missing or is not a ControlTheme, the switch keeps the default
        // toggle look.
        if (Application.Current?.FindResource("SliderSwitchTheme") is ControlTheme theme)
            toggle.Theme = theme;
        // IsChecked binds two-way by default, so flipping the switch writes back to IsEnabled.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsEnabled"));
        grid.Children.Add(toggle);

        return grid;
    }
}

/// <summary>
/// 首选项「MCP 面板」的宿主实现：控制内嵌 HTTP MCP 服务的启停、开放功能开关与自检。
/// </summary>
public class McpPanelHostService : IMcpPanelHost
{
    private readonly AccountService _accountService;

    /// <summary>当前内嵌 MCP HTTP 服务（未运行时为 null）。见 <see cref="StartAsync"/>。</summary>
    private McpHttpServer? _server;

    public McpPanelHostService(AccountService accountService) => _accountService = accountService;

    /// <summary><see cref="IMcpPanelHost.IsRunning"/></summary>
    public bool IsRunning => _server?.IsRunning ?? false;

    /// <summary><see cref="IMcpPanelHost.ListenUrl"/></summary>
    public string? ListenUrl => _server?.ListenUrl;

    /// <summary><see cref="IMcpPanelHost.StartAsync"/></summary>
    public async Task<(bool Success, string? Url)> StartAsync(int port)
    {
        // 端口被占 → 直接失败，绝不自动换端口
        if (port != 0 && McpPortManager.IsPortInUse(port))
        {
            // Only a non-zero port is probed; 0 goes straight to the server.
            Serilog.Log.Warning("[MCP 面板] 端口被占用: {Port}", port);
            return (false, null);
        }

        var server = new McpHttpServer(_accountService, false);
        try
        {
            // Only IOException is handled here; any other exception from starting propagates to
            // the caller.
            await server.StartAsync(port);
        }
        catch (System.IO.IOException)
        {
            // IsPortInUse 探测与实际绑定之间的竞态 → 也报失败，不换端口
            Serilog.Log.Warning("[MCP 面板] 端口绑定失败(竞态): {Port}", port);
            // The server that failed to bind is disposed before reporting failure.
            await server.DisposeAsync();
            return (false, null);
        }

        // The field is assigned only after a successful start, so a failed start leaves IsRunning
        // and ListenUrl unchanged.
        _server = server;
        Serilog.Log.Information("[MCP 面板] MCP 服务已启动: {Url}", server.ListenUrl);
        return (true, server.ListenUrl);
    }

    /// <summary><see cref="IMcpPanelHost.StopAsync"/></summary>
    public async Task StopAsync()
    {
        if (_server is { } server)
        {
            // Clearing the field before awaiting makes IsRunning false at once and turns a second
            // StopAsync into a no-op.
            _server = null;
            try
            {
                await server.StopAsync();
                await server.DisposeAsync();
                Serilog.Log.Information("[MCP 面板] MCP 服务已停止");
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown. The field is already null, so the panel
                // treats the service as stopped.
                Serilog.Log.Warning(ex, "[MCP 面板] 停止服务异常");
            }
        }
    }

    /// <summary><see cref="IMcpPanelHost.TestConnectionAsync"/></summary>
    public async Task<string?> TestConnectionAsync()
    {
        var url = ListenUrl;
        // The result is an error text for the panel; null means the handshake succeeded.
        if (url is null) return "服务未开启";

        // 客户端握手：2025-06-18 协议的 initialize 请求
        var body = BuildInitializeBody(
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0");
        Serilog.Log.Information("[MCP 面板] 测试连接 → POST {Url} | Body={Body}", url, body);
        try
        {
            // With the proxy disabled, the request goes directly to the listen URL rather than
            // through a system proxy.
            using var handler = new HttpClientHandler { UseProxy = false };
            // A request running past 5 seconds is cancelled, and the catch below returns its
            // exception message.
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            // Both JSON and event-stream are accepted, as the MCP Streamable HTTP transport
            // requires of clients.
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await client.SendAsync(req);
            // Only the status code is checked; a successful response body is not parsed.
            if (!response.IsSuccessStatusCode)
            {
                var respBody = await SafeReadAsync(response);
                Serilog.Log.Warning("[MCP 面板] 测试连接 ← HTTP {Status} {Reason} | Body={RespBody}",
                    (int)response.StatusCode, response.ReasonPhrase, respBody);
                return $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            Serilog.Log.Information("[MCP 面板] 测试连接 ← HTTP 200 (握手正常)");
            return null;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "[MCP 面板] 测试连接异常: {Url}", url);
            return ex.Message;
        }
    }

    /// <summary>构造面板「测试连接」发送的 MCP <c>initialize</c> JSON-RPC 请求体（2025-06-18 协议）。</summary>
    internal static string BuildInitializeBody(string appVersion) =>
        JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0",
            id = 1,
            method = "initialize",
            @params = new
            {
                protocolVersion = "2025-06-18",
                capabilities = new { },
                clientInfo = new { name = "s3lite-gui", version = appVersion },
            },
        });

    /// <summary>安全读取响应体（截断）用于诊断，失败返回占位。</summary>
    private static async Task<string> SafeReadAsync(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync();
            // For example, an 800-character body becomes its first 500 characters plus the
            // truncation marker.
            return body.Length > 500 ? body[..500] + "...(截断)" : body;
        }
        catch { return "(读取失败)"; }
    }

    /// <summary><see cref="IMcpPanelHost.GetFeatureOptions"/></summary>
    public McpFeatureOptions GetFeatureOptions() => _accountService.GetPreferences().McpFeatures;

    /// <summary><see cref="IMcpPanelHost.SaveFeatureOptions"/></summary>
    public void SaveFeatureOptions(McpFeatureOptions options)
    {
        // The whole preferences object is read, its MCP switches are replaced, and the object is
        // saved back.
        var prefs = _accountService.GetPreferences();
        prefs.McpFeatures = options;
        _accountService.SavePreferences(prefs);
        Serilog.Log.Information("[MCP 面板] 开放功能开关已保存: account={A}, accountDelete={AD}, conn={C}, bucket={B}, bucketDelete={BD}, objRead={OR}, objWrite={OW}, objDelete={OD}",
            options.AccountManage, options.AccountDelete, options.Connection, options.Bucket, options.BucketDelete,
            options.ObjectRead, options.ObjectWrite, options.ObjectDelete);

        // 服务运行中 → 热更新其工具集；下一次 tools/list 会出现/隐藏该工具。
        if (_server?.IsRunning == true)
        {
            // A failed reload is only logged. The options stay saved even though the running
            // server keeps its previous tools.
            try { _server.ReloadTools(options); Serilog.Log.Information("[MCP 面板] 已热更新运行中的 MCP 服务工具集"); }
            catch (Exception ex) { Serilog.Log.Error(ex, "[MCP 面板] 热更新 MCP 服务工具集失败"); }
        }
    }

    /// <summary><see cref="IMcpPanelHost.GetTools"/></summary>
    public IReadOnlyList<McpToolInfo> GetTools(McpFeatureOptions? features = null) =>
        McpToolCatalog.Build(_accountService, false, features);

}
