using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ModelContextProtocol.Client;
using S3Lite.App.Infrastructure;
using S3Lite.App.ViewModels;
using S3Lite.App.Views;
using S3Lite.Core.Mcp;

namespace S3Lite.Tests;

/// <summary>
/// Issue 10: the MCP panel as the app opens it (title-bar button, McpPanelDialog over MainWindowViewModel.McpPanel,
/// McpPanelHostService), driven by headless mouse clicks; plus the stdio server of the built app (issue 4).
/// </summary>
[Collection(nameof(UiCollection))]
public class McpPanelTests
{
    /// <summary>Main window on a fresh config folder whose preferences hold the MCP port; the panel opened from the title bar.</summary>
    private sealed record Ui(MainWindow Window, MainWindowViewModel Vm, McpPanelDialog Panel, string Config)
    {
        public McpPanelViewModel Mcp => Vm.McpPanel;
        public ToggleButton Switch => Panel.GetVisualDescendants().OfType<ToggleButton>().Single(t => t.DataContext is McpPanelViewModel);
        public TextBox PortBox => Panel.GetVisualDescendants().OfType<TextBox>().Last();
        public Button Copy(int index) => Buttons(Panel, "复制")[index];
    }

    private static async Task<Ui> OpenPanelAsync(int port)
    {
        var sharedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var config = Directory.CreateTempSubdirectory("s3lite-mcp-ui-").FullName;
        Directory.CreateDirectory(Path.Combine(config, "S3Lite"));
        File.WriteAllText(Path.Combine(config, "S3Lite", "preferences.json"), $"{{\"McpPort\": {port}}}");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var window = ((S3Lite.App.App)Application.Current!).CreateMainWindow();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sharedConfig);
        window.Show();
        var vm = (MainWindowViewModel)window.DataContext!;

        Click(window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.OpenMcpPanelCommand));
        await UiWait.Until(() => window.OwnedWindows.OfType<McpPanelDialog>().Any());
        return new Ui(window, vm, window.OwnedWindows.OfType<McpPanelDialog>().Single(), config);
    }

    private static async Task CloseAsync(Ui ui)
    {
        await ui.Vm.StopMcpAsync();
        ui.Window.Close();
    }

    private static Button[] Buttons(Window window, string text)
    {
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<Button>()
            .Where(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text)).ToArray();
    }

    /// <summary>A left click at the control's centre, as the user gives it.</summary>
    private static void Click(Control control)
    {
        control.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        var top = TopLevel.GetTopLevel(control)!;
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), top)!.Value;
        top.MouseDown(point, MouseButton.Left);
        top.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The dialog the panel opened over itself (port conflict, save prompt, error).</summary>
    private static async Task<Window> DialogOverAsync(Window owner)
    {
        await UiWait.Until(() => owner.OwnedWindows.Any(w => w.IsVisible));
        return owner.OwnedWindows.Single(w => w.IsVisible);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static async Task<McpClient> ConnectAsync(string url) =>
        await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(url) }),
            cancellationToken: TestContext.Current.CancellationToken);

    private static async Task<string[]> ToolNamesAsync(McpClient client) =>
        (await client.ListToolsAsync(cancellationToken: TestContext.Current.CancellationToken)).Select(t => t.Name).Order().ToArray();

    [AvaloniaFact]
    public async Task Service_switch_listens_on_the_saved_port_shows_and_copies_the_address_tests_and_frees_the_port()
    {
        var port = FreePort();
        var ui = await OpenPanelAsync(port);
        var url = $"http://127.0.0.1:{port}/mcp";

        Click(ui.Switch);
        await UiWait.Until(() => ui.Mcp.IsEnabled);
        Assert.True(McpPortManager.IsPortInUse(port));
        Assert.Contains(ui.Panel.GetVisualDescendants().OfType<TextBox>(), t => t.Text == url);
        // Title bar: tooltip with the address and a green dot.
        var mcpButton = ui.Window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == ui.Vm.OpenMcpPanelCommand);
        Assert.Contains(url, ToolTip.GetTip(mcpButton) as string);
        Assert.Equal(Color.Parse("#22c55e"), ((ISolidColorBrush)mcpButton.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>().Single().Fill!).Color);

        Click(ui.Copy(0));
        await UiWait.Until(() => ui.Mcp.Feedback == "已复制连接地址，粘贴到 AI 客户端即可");
        Assert.Equal(url, await ui.Panel.Clipboard!.TryGetTextAsync());

        Click(Buttons(ui.Panel, "测试连接").Single());
        await UiWait.Until(() => ui.Mcp.Feedback == "连接正常");

        Click(ui.Switch);
        await UiWait.Until(() => !ui.Mcp.IsEnabled);
        Assert.False(McpPortManager.IsPortInUse(port));
        Assert.Contains("已关闭", ToolTip.GetTip(mcpButton) as string);
        await CloseAsync(ui);
    }

    [AvaloniaFact]
    public async Task Port_conflict_asks_cancel_leaves_it_off_change_takes_a_typed_port_auto_assign_picks_and_saves_one()
    {
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var takenPort = ((IPEndPoint)taken.LocalEndpoint).Port;
        var ui = await OpenPanelAsync(takenPort);

        // Cancel: the service stays off.
        Click(ui.Switch);
        Click(Buttons(await DialogOverAsync(ui.Panel), "取消").Single());
        await UiWait.Until(() => ui.Switch.IsChecked == false);
        Assert.False(ui.Mcp.IsEnabled);

        // Change: the user types another port in the panel, saves and switches on again.
        Click(ui.Switch);
        Click(Buttons(await DialogOverAsync(ui.Panel), "更改端口").Single());
        await UiWait.Until(() => ui.Switch.IsChecked == false);
        Assert.Contains("端口设置", ui.Mcp.Feedback);
        var typed = FreePort();
        ui.PortBox.Text = typed.ToString();
        Click(Buttons(ui.Panel, "保存").Single());
        Click(ui.Switch);
        await UiWait.Until(() => ui.Mcp.IsEnabled);
        Assert.Equal($"http://127.0.0.1:{typed}/mcp", ui.Mcp.Address);

        // Auto-assign: back on the taken port, the prompt's auto-assign starts on a free port and saves it.
        Click(ui.Switch);
        await UiWait.Until(() => !ui.Mcp.IsEnabled);
        ui.PortBox.Text = takenPort.ToString();
        Click(Buttons(ui.Panel, "保存").Single());
        Click(ui.Switch);
        Click(Buttons(await DialogOverAsync(ui.Panel), "自动分配").Single());
        await UiWait.Until(() => ui.Mcp.IsEnabled);
        var assigned = new Uri(ui.Mcp.Address).Port;
        Assert.NotEqual(takenPort, assigned);
        Assert.Equal(assigned.ToString(), ui.PortBox.Text);
        Assert.False(ui.Mcp.HasUnsavedChanges);
        Assert.Contains($"\"McpPort\": {assigned}", File.ReadAllText(Path.Combine(ui.Config, "S3Lite", "preferences.json")));
        await CloseAsync(ui);
    }

    [AvaloniaFact]
    public async Task Saved_feature_switches_change_the_running_servers_tools_and_closing_unsaved_asks()
    {
        var ui = await OpenPanelAsync(FreePort());
        Click(ui.Switch);
        await UiWait.Until(() => ui.Mcp.IsEnabled);
        await using var client = await ConnectAsync(ui.Mcp.Address);
        Assert.DoesNotContain("account.delete", await ToolNamesAsync(client));
        Assert.Contains("bucket.list", await ToolNamesAsync(client));

        ToggleButton Row(string key) => ui.Panel.GetVisualDescendants().OfType<ToggleButton>()
            .Single(t => t.DataContext is McpFeatureItem item && item.Key == key);
        Click(Row("AccountDelete"));
        Click(Row("Bucket"));
        Assert.True(ui.Mcp.HasUnsavedChanges);
        Click(Buttons(ui.Panel, "保存").Single());
        var tools = await ToolNamesAsync(client);
        Assert.Contains("account.delete", tools);
        Assert.DoesNotContain("bucket.list", tools);

        // Closing with an unsaved change asks: cancel keeps the panel, discard returns to the saved switches.
        Click(Row("AccountDelete"));
        Click(Buttons(ui.Panel, "关闭").Single());
        Click(Buttons(await DialogOverAsync(ui.Panel), "取消").Single());
        await UiWait.Until(() => ui.Panel.OwnedWindows.Count == 0);
        Assert.True(ui.Panel.IsVisible);
        Click(Buttons(ui.Panel, "关闭").Single());
        Click(Buttons(await DialogOverAsync(ui.Panel), "不保存").Single());
        await UiWait.Until(() => !ui.Panel.IsVisible);
        Assert.True(ui.Mcp.FeatureItems.Single(i => i.Key == "AccountDelete").IsEnabled);
        Assert.Contains("account.delete", await ToolNamesAsync(client));
        await CloseAsync(ui);
    }

    [AvaloniaFact]
    public async Task Copied_http_and_stdio_snippets_reach_the_same_tools_and_stdio_writes_only_json_rpc()
    {
        var ui = await OpenPanelAsync(FreePort());
        Click(ui.Switch);
        await UiWait.Until(() => ui.Mcp.IsEnabled);

        Click(ui.Copy(1));
        await UiWait.Until(() => ui.Mcp.Feedback?.StartsWith("HTTP 配置") == true);
        var http = JsonNode.Parse((await ui.Panel.Clipboard!.TryGetTextAsync())!)!["mcpServers"]!["s3lite"]!;
        string[] httpTools;
        await using (var client = await ConnectAsync(http["url"]!.GetValue<string>()))
            httpTools = await ToolNamesAsync(client);

        Click(ui.Copy(2));
        await UiWait.Until(() => ui.Mcp.Feedback?.StartsWith("stdio 配置") == true);
        var stdio = JsonNode.Parse((await ui.Panel.Clipboard!.TryGetTextAsync())!)!["mcpServers"]!["s3lite"]!;
        await CloseAsync(ui);

        // As an MCP client does: start the command with its args, on a config folder of its own.
        var start = new ProcessStartInfo(stdio["command"]!.GetValue<string>())
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        };
        foreach (var arg in stdio["args"]!.AsArray()) start.ArgumentList.Add(arg!.GetValue<string>());
        Assert.Equal(["--mcp"], start.ArgumentList);
        start.Environment["XDG_CONFIG_HOME"] = Directory.CreateTempSubdirectory("s3lite-stdio-").FullName;
        using var app = Process.Start(start)!;
        var ct = TestContext.Current.CancellationToken;

        async Task<JsonElement> RequestAsync(int id, string method, object parameters)
        {
            await app.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }));
            await app.StandardInput.FlushAsync(ct);
            var reply = JsonDocument.Parse((await app.StandardOutput.ReadLineAsync(ct))!).RootElement;
            Assert.Equal(id, reply.GetProperty("id").GetInt32());
            return reply.GetProperty("result");
        }

        var init = await RequestAsync(1, "initialize", new
        {
            protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" },
        });
        Assert.Equal("s3lite-mcp", init.GetProperty("serverInfo").GetProperty("name").GetString());
        await app.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        var list = await RequestAsync(2, "tools/list", new { });
        Assert.Equal(httpTools, list.GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()!).Order());

        // Closing stdin ends the server; nothing else came out on stdout.
        app.StandardInput.Close();
        Assert.Equal("", await app.StandardOutput.ReadToEndAsync(ct));
        await app.WaitForExitAsync(ct);
        Assert.Equal(0, app.ExitCode);
    }

    [AvaloniaFact]
    public async Task An_error_while_starting_shows_in_the_panel_and_through_McpErrorOccurred()
    {
        var port = FreePort();
        var ui = await OpenPanelAsync(port);
        string? reported = null;
        ui.Vm.McpErrorOccurred += message => reported = message;
        // A start that throws: the preferences file lost its feature switches after the panel loaded them.
        File.WriteAllText(Path.Combine(ui.Config, "S3Lite", "preferences.json"), $"{{\"McpPort\": {port}, \"McpFeatures\": null}}");

        Click(ui.Switch);
        var dialog = await DialogOverAsync(ui.Panel);
        Assert.StartsWith("MCP 服务启动失败：", reported);
        Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == reported);
        Assert.Contains(ui.Panel.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == reported);
        Assert.False(ui.Switch.IsChecked);
        Assert.False(ui.Mcp.IsEnabled);
        Assert.False(McpPortManager.IsPortInUse(port));
        Click(Buttons(dialog, "确定").Single());
        await CloseAsync(ui);
    }
}
