/*
 * Handles assorted window events: opening links, reporting user activity, connecting from an
 * account card, the copy tip, copying the breadcrumb path and the tab bar. Pointer presses and
 * wheel turns on the window report interaction to the view model. ShowToastNearControl puts a
 * message in the status bar and in a tip beside a control. The tab handlers keep the selected tab
 * scrolled into view whenever the view model's SelectedTab changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using S3Lite.App.Infrastructure;
using S3Lite.App.ViewModels;
using S3Lite.Core.Models;
using Serilog;

namespace S3Lite.App.Views;

public partial class MainWindow
{
    private void OnLinkPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        OpenUrl(MainWindowViewModel.ProductPageUrl);
    }

    private void OnExternalLinkRequested(string url)
    {
        OpenUrl(url);
    }

    private void OpenUrl(string url)
    {
        try
        {
            // On Linux and macOS the URL is passed as one argument to xdg-open or open without a
            // shell. Elsewhere the URL itself is opened through the shell.
            if (OperatingSystem.IsLinux())
            {
                var psi = new ProcessStartInfo("xdg-open");
                psi.ArgumentList.Add(url);
                psi.UseShellExecute = false;
                // Disposing releases only the Process object; the launched program keeps running.
                using var _ = Process.Start(psi);
            }
            else if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("open");
                psi.ArgumentList.Add(url);
                psi.UseShellExecute = false;
                using var _ = Process.Start(psi);
            }
            else
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not passed on to the caller.
            Log.Error(ex, "打开链接失败: {Url}", url);
        }
    }

    private void OnWindowPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        _viewModel?.NotifyUserInteraction();
    }

    private void OnWindowPointerWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        _viewModel?.NotifyUserInteraction();
    }

    private void OnAccountCardTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // 排除动作按钮的 Tapped, 避免触发连接
        if (e.Source is Avalonia.Visual source &&
            source.FindAncestorOfType<Button>()?.Classes.Contains("accountaction") == true)
        {
            return;
        }

        if (sender is Border border && border.DataContext is S3Account account)
        {
            // Connects the tapped card's S3Account in the selected session tab; the returned task
            // is not awaited.
            _viewModel?.SelectedSessionTab?.DoConnectAsync(account);
        }
    }

    // Counts the tips shown, so only the timer of the latest one hides it.
    private int _copyTipShown;

    private void ShowToastNearControl(Avalonia.Visual visual, string message)
    {
        try
        {
            // The message is also written to the status bar of the selected session tab.
            if (_viewModel?.SelectedSessionTab != null)
            {
                _viewModel.SelectedSessionTab.StatusBarText = message;
            }

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel != null)
            {
                // 计算相对于 Canvas 的坐标, 定位在目标控件附近
                var pos = visual.TranslatePoint(new Avalonia.Point(0, 0), topLevel);
                // If the point cannot be translated, the tip keeps its previous position.
                if (pos != null)
                {
                    Avalonia.Controls.Canvas.SetLeft(CopyTipBorder, pos.Value.X + 12);
                    Avalonia.Controls.Canvas.SetTop(CopyTipBorder, pos.Value.Y - 30);
                }
            }

            if (CopyTipBorder != null)
            {
                if (CopyTipText != null)
                {
                    CopyTipText.Text = message;
                }
                CopyTipBorder.IsVisible = true;
                // 靠近窗口右缘的按钮（复制路径）把提示左移，整条提示留在窗口内
                CopyTipBorder.Measure(Avalonia.Size.Infinity);
                // Keeps the tip's right edge 8 px inside the window and never left of 0. With a
                // window 800 wide and a tip 200 wide, maxLeft is 592, so a left of 700 moves to
                // 592.
                var maxLeft = Bounds.Width - CopyTipBorder.DesiredSize.Width - 8;
                if (Avalonia.Controls.Canvas.GetLeft(CopyTipBorder) > maxLeft)
                    Avalonia.Controls.Canvas.SetLeft(CopyTipBorder, Math.Max(0, maxLeft));
                // Hides the tip after 1.5 s. Each call starts its own timer, and a timer whose tip
                // has since been replaced leaves the newer one shown.
                var shown = ++_copyTipShown;
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(1500);
                    if (shown == _copyTipShown)
                        CopyTipBorder.IsVisible = false;
                });
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "显示Toast失败");
        }
    }

    /// <summary>
    /// 面包屑点击: 仅当前段(不可再跳转)保留复制功能, 其余按钮仍可导航。
    /// </summary>
    private void OnCrumbClick(object? sender, RoutedEventArgs e)
    {
        // Only the current crumb copies the path and marks the event handled. Other crumbs leave
        // the event to their navigation.
        if (sender is Avalonia.Controls.Button btn &&
            btn.DataContext is BreadcrumbItem item &&
            item.IsCurrent)
        {
            OnCopyCurrentPath(sender, e);
            e.Handled = true;
        }
    }

    private void OnCopyCurrentPath(object? sender, RoutedEventArgs e)
    {
        try
        {
            var vm = _viewModel?.SelectedSessionTab;
            // With no tab or an empty path, nothing is copied and no tip appears.
            if (vm != null && !string.IsNullOrEmpty(vm.CurrentFullPath))
            {
                ClipboardHelper.SetText(vm.CurrentFullPath);
                // The tip appears only when the sender is a visual it can be placed beside.
                if (sender is Avalonia.Visual visual)
                {
                    ShowToastNearControl(visual, $"已复制路径: {vm.CurrentFullPath}");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "复制路径失败");
        }
    }

    private void OnTabBarWheelChanged(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            // Vertical wheel movement scrolls the tab bar sideways by 40 px per wheel unit: with
            // Offset.X 100 and Delta.Y -1, the new X is 140.
            sv.Offset = new Avalonia.Vector(sv.Offset.X - e.Delta.Y * 40, sv.Offset.Y);
            e.Handled = true;
        }
    }

    private void OnTabPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (sender is Border border && border.DataContext is WorkspaceTab tab)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                // A click selects the tab directly, without the Ctrl+Tab preview.
                vm.SelectedTab = tab;
            }
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only SelectedTab changes scroll the tab bar; other properties are ignored.
        if (e.PropertyName == nameof(MainWindowViewModel.SelectedTab))
        {
            ScrollSelectedTabIntoView();
        }
    }

    private void ScrollSelectedTabIntoView()
    {
        // Nothing happens until a tab is selected and both tab bar controls exist.
        if (_viewModel?.SelectedTab == null || TabScrollViewer == null || TabItemsControl == null)
        {
            return;
        }

        ScrollTabIntoView(_viewModel.SelectedTab);
    }
}
