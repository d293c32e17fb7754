using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using S3Lite.App.ViewModels;

[assembly: AvaloniaTestApplication(typeof(S3Lite.Tests.HeadlessApp))]

namespace S3Lite.Tests;

/// <summary>The app's own App class on the headless platform (Program starts it on the desktop one); Skia decodes images.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<S3Lite.App.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public static class UiWait
{
    /// <summary>Runs the UI thread's jobs until the condition holds; fails after a minute.</summary>
    public static async Task Until(Func<bool> condition, string what = "timed out")
    {
        var end = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, what);
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
    }
}

/// <summary>Runs alone, after the parallel tests: it points XDG_CONFIG_HOME at an empty folder for its run.</summary>
[CollectionDefinition(nameof(UiCollection), DisableParallelization = true)]
public class UiCollection;

[Collection(nameof(UiCollection))]
public class AppStartupTests
{
    // Only UI tests use [AvaloniaFact]; the plain [Fact] tests beside them run without Avalonia.
    [AvaloniaFact]
    public async Task Main_window_with_no_accounts_opens_on_the_accounts_page()
    {
        // No accounts: the shared test config folder gets accounts from the storage tests.
        var sharedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("s3lite-ui-").FullName);
        var window = ((S3Lite.App.App)Application.Current!).CreateMainWindow();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sharedConfig);
        window.Show();
        var vm = (MainWindowViewModel)window.DataContext!;

        // Without XDG_CONFIG_HOME the config folder is ~/.config/S3Lite.
        var home = Environment.GetEnvironmentVariable("HOME");
        var tempHome = Directory.CreateTempSubdirectory("s3lite-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", tempHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        try { Assert.Equal(Path.Combine(tempHome, ".config", "S3Lite"), new S3Lite.Core.Services.AccountService().ConfigDirectory); }
        finally { Environment.SetEnvironmentVariable("HOME", home); Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", sharedConfig); }

        // The view model opens its first tab after the window has loaded; wait for the accounts page.
        await UiWait.Until(() => window.GetVisualDescendants().OfType<TextBox>()
            .Any(t => t.IsEffectivelyVisible && t.PlaceholderText == "搜索账户名称或地址..."));

        Assert.IsType<AccountsTabViewModel>(vm.SelectedTab);
        Assert.Null(vm.SelectedSessionTab);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == "账户管理");
        window.Close();
    }
}
