/*
 * Handles left-button presses on the custom title bar: a double click toggles between maximized
 * and normal, and any other press starts dragging the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using S3Lite.App.ViewModels;

namespace S3Lite.App.Views;

/// <summary>
/// 主窗口：自定义标题栏（拖拽 / 双击最大化 / 按钮）。
/// </summary>
public partial class MainWindow : Window
{
    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }
        // The first press of a double click has already begun a move drag before this second press
        // toggles the size.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
        }
        else
        {
            BeginMoveDrag(e);
        }
    }

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }
}
