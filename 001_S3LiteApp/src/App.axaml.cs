/*
 * Builds the shared services and the main window from saved preferences, then saves state back
 * when the window closes. CreateMainWindow reads preferences through a new AccountService. It sets
 * the TransferService's concurrency and speed limits from them, applies the theme, and gives both
 * services to the main view model. The static properties let code without a reference to App reach
 * these instances. Closing the window stores the tab session and window geometry through the view
 * model, and the next CreateMainWindow restores them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using S3Lite.App.Infrastructure;
using S3Lite.App.ViewModels;
using S3Lite.App.Views;
using S3Lite.Core.Services;

namespace S3Lite.App;

/// <summary>
/// 应用入口：持有全局的账户服务与传输服务，创建主窗口，退出时保存会话与偏好。
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Assigned only in CreateMainWindow; before that call they hold null despite the non-nullable
    /// type.
    /// </summary>
    public static AccountService AccountService { get; private set; } = null!;
    public static TransferService TransferService { get; private set; } = null!;
    /// <summary>CreateMainWindow 建的主窗口（无桌面生命周期时剪贴板按它找）。</summary>
    public static MainWindow? MainWindowInstance { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // 滑块开关主题在代码里构建（McpPanelDialog），放到应用资源里供各处按键查找
        Resources["SliderSwitchTheme"] = McpPanelDialog.CreateSliderSwitchTheme();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a window here.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = CreateMainWindow();

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// 创建账户服务、传输服务（按偏好设置的并发与限速）与主窗口；窗口关闭前保存标签页会话与窗口位置、尺寸、主题。
    /// </summary>
    public MainWindow CreateMainWindow()
    {
        AccountService = new AccountService();
        var prefs = AccountService.GetPreferences();
        TransferService = new TransferService(prefs.MaxConcurrentTransfers,
            TransferSpeedPolicy.ToBytesPerSecond(prefs.UploadSpeedLimitKBs), TransferSpeedPolicy.ToBytesPerSecond(prefs.DownloadSpeedLimitKBs));
        ApplyTheme(prefs.Theme);

        var viewModel = new MainWindowViewModel(AccountService, TransferService);
        var window = new MainWindow { DataContext = viewModel };
        MainWindowInstance = window;
        // A zero or negative saved size counts as none stored, so the XAML size stays. Otherwise
        // each side is raised to at least the window's minimum; for example, a saved width of 300
        // with a MinWidth of 800 opens at 800.
        if (prefs.WindowWidth > 0 && prefs.WindowHeight > 0)
        {
            window.Width = Math.Max(window.MinWidth, prefs.WindowWidth);
            window.Height = Math.Max(window.MinHeight, prefs.WindowHeight);
        }
        // (0, 0) is read as no saved position and keeps the default placement; any other value
        // switches to Manual so the stored Position is used.
        if (prefs.WindowX != 0 || prefs.WindowY != 0)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = new PixelPoint((int)prefs.WindowX, (int)prefs.WindowY);
        }
        // Saving happens in Closing, while Position, Width and Height still hold the live window
        // values.
        window.Closing += (_, _) =>
        {
            viewModel.SaveSessionState();
            viewModel.SavePreferences(window.Position.X, window.Position.Y, window.Width, window.Height);
        };
        return window;
    }

    /// <summary>切换浅色 / 深色主题（"Light" | "Dark"）。</summary>
    public void ApplyTheme(string theme)
    {
        // Any value other than exactly "Dark", including null or other casing, falls back to
        // Light.
        RequestedThemeVariant = theme == "Dark" ? ThemeVariant.Dark : ThemeVariant.Light;
    }
}
