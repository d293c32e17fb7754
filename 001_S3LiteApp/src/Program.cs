/*
 * Sets up file logging under the account config directory, then runs either the stdio MCP server
 * or the desktop UI. The outcome becomes an exit code: 0 after MCP, the UI's own code, or 1 after
 * any uncaught exception, which is logged as fatal. Logging is shut down on every path.
 */
using Avalonia;
using S3Lite.Core.Logging;
using S3Lite.Core.Mcp;
using S3Lite.Core.Services;
using Serilog;

namespace S3Lite.App;

internal static class Program
{
    /// <summary>
    /// 无参数时启动桌面界面；带 --mcp 时以 stdio 方式运行 MCP 服务（AI 客户端按
    /// McpConfigGenerator.GenerateStdioConfig 给出的 args ["--mcp"] 拉起本程序），不打开窗口。
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        var accountService = new AccountService();
        LogManager.Initialize(Path.Combine(accountService.ConfigDirectory, "logs"));
        try
        {
            if (args.Contains("--mcp"))
            {
                // Blocks the main thread until the MCP server's run completes.
                new McpServerHost(accountService).RunAsync().GetAwaiter().GetResult();
                return 0;
            }
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "程序异常退出");
            return 1;
        }
        finally
        {
            LogManager.Shutdown();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
