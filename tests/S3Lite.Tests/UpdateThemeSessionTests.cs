/*
 * Drives the real main window headlessly through four scenarios: the update indicator and bubble,
 * the light and dark theme, the log panel, and session and geometry restore. Every window comes
 * from Open, which first points XDG_CONFIG_HOME at a config folder. Opening a second window over
 * the same folder reads back what the first one kept. Clicks are simulated with headless mouse
 * events, then queued dispatcher work is drained, and asynchronous results are awaited with
 * UiWait.Until.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using S3Lite.App.Infrastructure;
using S3Lite.App.ViewModels;
using S3Lite.App.Views;
using S3Lite.Core.Services;
using Serilog;

namespace S3Lite.Tests;

/// <summary>Issue 11 (app): update icon and bubble, theme, log panel, session save and restore, through the main window.</summary>
[Collection(nameof(UiCollection))]
public class UpdateThemeSessionTests : IDisposable
{
    /// <summary>
    /// Runs after each test and resets the config variable that Open and the session test change,
    /// because tests in UiCollection share the process environment.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestEnvironment.ConfigHome);

    /// <summary>
    /// Expected update-icon fills: grey before a check result arrives, red when the server offers a
    /// newer version, green when it reports the same version.
    /// </summary>
    private static readonly Color Grey = Color.Parse("#9ca3af"), Red = Color.Parse("#ef4444"), Green = Color.Parse("#22c55e");

    /// <summary>
    /// Each call gives an empty folder, so settings, accounts and session carry over only when a
    /// test reuses the same path.
    /// </summary>
    private static string NewConfig() => Directory.CreateTempSubdirectory("s3lite-ui-").FullName;

    /// <summary>The main window as Program builds it, over the given config folder (left set: the account store reads
    /// it again when it decrypts; each test sets it back); update checks go to updateUrl (by default a closed local
    /// port, so no check reaches the internet).</summary>
    private static MainWindow Open(string config, string updateUrl = "http://127.0.0.1:9/version.json")
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("S3LITE_UPDATE_URL", updateUrl);
        var window = ((S3Lite.App.App)Application.Current!).CreateMainWindow();
        // Cleared right after the window is built, so the override is not left in the environment
        // for later code.
        Environment.SetEnvironmentVariable("S3LITE_UPDATE_URL", null);
        window.Show();
        return window;
    }

    private static MainWindowViewModel Vm(Window window) => (MainWindowViewModel)window.DataContext!;

    /// <summary>
    /// Assumes a solid brush; a null brush or any other kind throws and fails the test.
    /// </summary>
    private static Color Fill(IBrush? brush) => ((ISolidColorBrush)brush!).Color;

    private static void Click(Window window, Visual target)
    {
        // Headless mouse events take window coordinates, so the target's centre is translated into
        // the window; the ! fails if the target shares no tree with the window.
        var at = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // Drains queued dispatcher work so the click's effects are visible to the next assertion.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Single also asserts uniqueness: zero or several visible matches throw, while hidden controls
    /// are ignored.
    /// </summary>
    private static T Visible<T>(Window window, Func<T, bool> match) where T : Visual
        => window.GetVisualDescendants().OfType<T>().Single(v => v.IsEffectivelyVisible && match(v));

    [AvaloniaFact]
    public async Task Update_icon_turns_red_with_a_bubble_or_green_and_the_product_link_opens_the_product_page()
    {
        Assert.SkipUnless(OperatingSystem.IsLinux(), "the link is checked through a stand-in xdg-open");
        // The app opens links with xdg-open: a stand-in on PATH records them instead of starting a browser.
        var bin = Directory.CreateTempSubdirectory("s3lite-bin-").FullName;
        var opened = Path.Combine(bin, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        // Binary 111_101_101 is mode 755: the owner can read, write and run the script, and others
        // can read and run it.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // Serves 1.3.3, newer than the v1.3.2 shown in the status badge; the second server's
            // default body has to match the current version for the green expectation to hold.
            using var newer = new UpdateCheckTests.VersionServer { Body = "{\"version\": \"1.3.3\"}" };
            using var same = new UpdateCheckTests.VersionServer();
            var config = NewConfig();
            var red = Open(config, newer.Url);
            var green = Open(NewConfig(), same.Url);
            Assert.Equal(Grey, Fill(Vm(red).UpdateIconBrush));

            // Both checks run asynchronously, so the test waits until both icons settle; the
            // bubble stays hidden without a user interaction.
            await UiWait.Until(() => Fill(Vm(red).UpdateIconBrush) == Red && Fill(Vm(green).UpdateIconBrush) == Green);
            Assert.False(Vm(red).UpdateBubbleVisible);
            Assert.False(Vm(green).UpdateBubbleVisible);

            // A user interaction brings the bubble up; "dismiss" closes it for this version.
            Click(red, red.FindControl<Image>("StatusLogo")!);
            // Single inside Visible also asserts the bubble is showing with this exact text.
            Visible<TextBlock>(red, t => t.Text == "发现新版本 v1.3.3");
            Visible<Button>(red, b => b.Content as string == "忽略此版本").Command!.Execute(null);
            Assert.False(Vm(red).UpdateBubbleVisible);
            red.Close();
            green.Close();

            // After a restart the icon is red from the kept state, the dismissed version is not offered again and
            // no new request is made within the interval.
            var requests = newer.Requests;
            var again = Open(config, newer.Url);
            Assert.Equal(Red, Fill(Vm(again).UpdateIconBrush));
            Click(again, again.FindControl<Image>("StatusLogo")!);
            Assert.False(Vm(again).UpdateBubbleVisible);
            Assert.Equal(requests, newer.Requests);

            // The title-bar icon and the status bar's version badge both open the product page.
            Click(again, Visible<Button>(again, b => b.Command == Vm(again).OpenUpdatePageCommand));
            Click(again, Visible<TextBlock>(again, t => t.Text == "v1.3.2 正式版"));
            await UiWait.Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 2);
            Assert.All(File.ReadAllLines(opened), url => Assert.Equal(MainWindowViewModel.ProductPageUrl, url));
            again.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public async Task Theme_toggle_switches_window_and_dialogs_to_dark_and_is_kept()
    {
        var config = NewConfig();
        var window = Open(config);
        var titleBar = window.FindControl<Border>("TitleBar")!;
        // Light title-bar colour, used as the baseline before the toggle.
        Assert.Equal(Color.Parse("#F9FAFB"), Fill(titleBar.Background));

        Vm(window).ToggleThemeCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ThemeVariant.Dark, window.ActualThemeVariant);
        Assert.Equal(Color.Parse("#20242C"), Fill(titleBar.Background));
        // An info dialog is opened to check that owned windows follow the dark theme too; RunJobs
        // lets it appear before OwnedWindows is read.
        var info = CommonDialog.InfoAsync(window, "主题", "深色");
        Dispatcher.UIThread.RunJobs();
        var dialog = window.OwnedWindows.Single();
        Assert.Equal(Color.Parse("#111318"), Fill(dialog.Background));
        dialog.Close();
        // Awaited after Close so the dialog's task has finished before the window closes.
        await info;
        window.Close();

        var again = Open(config);
        // The theme was kept in the config folder and is applied on the next start.
        Assert.Equal("Dark", Vm(again).CurrentTheme);
        Assert.Equal(ThemeVariant.Dark, again.ActualThemeVariant);
        Vm(again).ToggleThemeCommand.Execute(null);
        Assert.Equal(ThemeVariant.Light, Application.Current!.ActualThemeVariant);
        again.Close();
    }

    [AvaloniaFact]
    public async Task Log_panel_shows_the_newest_200_entries_first()
    {
        var window = Open(NewConfig());
        await UiWait.Until(() => Vm(window).Tabs.Count > 0);
        Click(window, Visible<Button>(window, b => b.Content as string == "日志"));
        Assert.True(Vm(window).IsLogPanelExpanded);

        // Writes 250 entries through the global logger; as the newest, they should fill all 200
        // lines, #249 down to #50.
        for (int i = 0; i < 250; i++) Log.Information("日志面板测试 #{N}", i);
        await UiWait.Until(() => Vm(window).LogEntriesText.Contains("#249"));
        var panel = Visible<TextBox>(window, t => t.IsReadOnly && t.Text?.Contains("日志面板测试") == true);
        var lines = panel.Text!.Split('\n');
        Assert.Equal(200, lines.Length);
        Assert.Contains("#249", lines.First(l => l.Contains("日志面板测试")));
        Assert.True(Array.FindIndex(lines, l => l.EndsWith("#249")) < Array.FindIndex(lines, l => l.EndsWith("#248")));
        // EndsWith("#0") does not match #10 or #20, so only the oldest entry is tested for being
        // dropped.
        Assert.DoesNotContain(lines, l => l.EndsWith("#0"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Session_tabs_and_window_geometry_come_back_and_the_last_account_is_offered_when_none_were_open()
    {
        S3TestServer.RequireUrl();
        var config = NewConfig();
        // The account store reads this variable, so it must point at the folder the windows will
        // use before the account is added.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var account = new AccountService().AddAccount(S3TestServer.Account(pathStyle: true));
        var (s3, first) = await S3TestServer.ConnectWithBucketAsync(pathStyle: true);
        var second = S3TestServer.NewBucketName();
        await s3.CreateBucketAsync(second);
        // Creates a/ and a/b/ so two double-clicks can walk down to a/b/.
        await s3.CreateFolderAsync(first, "a/b/");

        // Tab 1: first bucket, folder a/b/; tab 2: second bucket's root.
        var window = Open(config);
        var vm = Vm(window);
        await UiWait.Until(() => vm.SelectedSessionTab != null);
        var tab = vm.SelectedSessionTab!;
        await tab.ConnectCommand.ExecuteAsync(account);
        Assert.True(await tab.EnterBucketAsync(first));
        await tab.DoubleClickObjectCommand.ExecuteAsync(tab.Objects.Single(o => o.Key == "a/"));
        await tab.DoubleClickObjectCommand.ExecuteAsync(tab.Objects.Single(o => o.Key == "a/b/"));
        vm.CreateTabAndConnect(account);
        await UiWait.Until(() => vm.SelectedSessionTab is { IsConnected: true, IsLoading: false });
        Assert.True(await vm.SelectedSessionTab!.EnterBucketAsync(second));
        window.Width = 1300;
        window.Height = 800;
        // Size and position are set after the tabs so the close saves the final geometry.
        window.Position = new PixelPoint(30, 40);
        window.Close();

        var restored = Open(config);
        vm = Vm(restored);
        // Restored tabs reconnect asynchronously, so the test waits for both to connect and finish
        // loading.
        await UiWait.Until(() => vm.Tabs.Count == 2 && vm.Tabs.OfType<SessionTabViewModel>().All(t => t is { IsConnected: true, IsLoading: false }));
        var tabs = vm.Tabs.Cast<SessionTabViewModel>().ToList();
        Assert.Equal((first, "a/b/"), (tabs[0].CurrentBucketName, tabs[0].CurrentPrefix));
        Assert.Equal((second, ""), (tabs[1].CurrentBucketName, tabs[1].CurrentPrefix));
        // The second tab was selected at close, yet the first tab is selected after the restore.
        Assert.Same(tabs[0], vm.SelectedTab);
        Assert.Equal((1300d, 800d, new PixelPoint(30, 40)), (restored.Width, restored.Height, restored.Position));

        // Closing both tabs leaves one unconnected tab: nothing to restore, so the last account is offered.
        await vm.CloseTabCommand.ExecuteAsync(tabs[1]);
        await vm.CloseTabCommand.ExecuteAsync(tabs[0]);
        restored.Close();
        var offered = Open(config);
        // With no session to restore, the window opens one owned dialog that offers the last
        // account.
        await UiWait.Until(() => offered.OwnedWindows.Count == 1);
        var connect = offered.OwnedWindows[0].GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "连接");
        // Raises Click directly on the dialog button instead of simulating the mouse.
        connect.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await UiWait.Until(() => Vm(offered).SelectedSessionTab is { IsConnected: true });
        Assert.Equal(account.Id, Vm(offered).SelectedSessionTab!.CurrentAccount!.Id);
        offered.Close();
        // The S3 client from ConnectWithBucketAsync is disposed only after the last window has
        // closed.
        s3.Dispose();
    }
}
