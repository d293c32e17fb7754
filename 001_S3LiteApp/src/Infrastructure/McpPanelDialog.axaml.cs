/*
 * Hosts the MCP settings panel as a dialog driven by McpPanelViewModel. When opened, it subscribes
 * to the view model's copy-address and close events, supplies the save-confirmation prompt, and
 * watches window closing. Closes started by the user, through the title bar or Escape, go through
 * the view model's close command instead of shutting the window directly.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using S3Lite.App.ViewModels;

namespace S3Lite.App.Infrastructure;

/// <summary>
/// MCP 设置独立对话框，承载 MCP 配置面板，生命周期与主窗口解耦。
/// </summary>
public partial class McpPanelDialog : Window
{
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // 订阅 ViewModel 事件
        if (DataContext is McpPanelViewModel viewModel)
        {
            viewModel.CopyAddressRequested += OnCopyAddressRequested;
            viewModel.CloseRequested += OnCloseRequested;
            viewModel.ConfirmSaveRequested = ConfirmSaveRequestedAsync;

            // 当用户点击系统关闭按钮时，如果有变更，先确认
            Closing += OnWindowClosing;
        }
    }

    private void OnWindowClosing(object? sender, Avalonia.Controls.WindowClosingEventArgs e)
    {
        // Closes made by the dialog itself, such as Close() in OnCloseRequested, pass through here
        // so they are not cancelled again.
        if (e.IsProgrammatic)
        {
            return;
        }

        if (DataContext is McpPanelViewModel viewModel && viewModel.HasUnsavedChanges)
        {
            // Stop the user's close and leave the decision to the view model's close command.
            e.Cancel = true;
            _ = viewModel.ClosePanelCommand.ExecuteAsync(null);
        }
    }

    private async Task<bool?> ConfirmSaveRequestedAsync()
    {
        return await CommonDialog.ConfirmSaveAsync(
            this,
            "未保存的更改",
            "端口或开放功能设置已修改，尚未保存。是否保存后关闭？",
            DialogKind.Warning);
    }

    private void OnCloseRequested()
    {
        Close();
    }

    private async Task<bool> OnCopyAddressRequested(string address)
    {
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // Without a clipboard, failure is reported as false instead of throwing.
            if (topLevel?.Clipboard is null)
            {
                return false;
            }

            var item = new DataTransferItem();
            item.SetText(address);

            var dataTransfer = new DataTransfer();
            dataTransfer.Add(item);

            await topLevel.Clipboard.SetDataAsync(dataTransfer);
            await topLevel.Clipboard.FlushAsync();
            return true;
        }
        catch
        {
            // Any clipboard exception also becomes false for the view model.
            return false;
        }
    }

    private void OnKeyDownHandler(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape &&
            DataContext is McpPanelViewModel viewModel)
        {
            // Marked handled so Escape stops here.
            e.Handled = true;
            _ = viewModel.ClosePanelCommand.ExecuteAsync(null);
        }
    }
}
