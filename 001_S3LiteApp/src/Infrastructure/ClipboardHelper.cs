/*
 * Places text on the system clipboard from any thread by posting the work to the UI thread. Also
 * builds the text used when copying an account's connection details. SetText returns before the
 * copy happens, and errors show up only in the log.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Threading;
using S3Lite.Core.Models;
using Serilog;

namespace S3Lite.App.Infrastructure;

/// <summary>把文本写入主窗口的剪贴板（失败只记日志）。</summary>
public static class ClipboardHelper
{
    public static void SetText(string text)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // Prefers the desktop lifetime's main window and falls back to the window
                // CreateMainWindow stored; with neither, the text is dropped without notice.
                var clipboard = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                    ?.MainWindow?.Clipboard ?? App.MainWindowInstance?.Clipboard;
                if (clipboard is null) return;
                var item = new DataTransferItem();
                item.SetText(text);
                var dataTransfer = new DataTransfer();
                dataTransfer.Add(item);
                await clipboard.SetDataAsync(dataTransfer);
                await clipboard.FlushAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "写入剪贴板失败");
            }
        });
    }
}

/// <summary>「复制连接信息」的文本：名称、地址、区域、Access Key 与寻址方式（不含 Secret Key）。</summary>
public static class AccountInfoFormatter
{
    public static string FormatConnectionInfo(S3Account account)
    {
        var lines = new List<string>
        {
            $"名称: {account.Name}",
            $"Endpoint: {account.Endpoint}",
            $"Region: {account.Region}",
            $"Access Key: {account.AccessKey}",
            $"寻址方式: {(account.ForcePathStyle ? "Path-Style" : "Virtual Host")}",
        };
        // The proxy line appears only when a proxy is set; the secret key is never included.
        if (!string.IsNullOrEmpty(account.ProxyUrl))
            lines.Add($"代理: {account.ProxyUrl}");
        return string.Join(Environment.NewLine, lines);
    }
}
