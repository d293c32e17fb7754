using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using S3Lite.App.Controls;
using S3Lite.App.ViewModels;
using S3Lite.App.Views;
using S3Lite.Core.Models;

namespace S3Lite.Tests;

/// <summary>Issue 6: the accounts page and the account dialog, driven through the main window as the app builds it.</summary>
[Collection(nameof(UiCollection))]
public class AccountsPageTests
{
    /// <summary>Main window over a fresh config folder holding the given accounts, on the accounts page.</summary>
    private static async Task<(MainWindow Window, MainWindowViewModel Vm, AccountsTabViewModel Page)> OpenPageAsync(params S3Account[] accounts)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("s3lite-acc-").FullName);
        var window = ((S3Lite.App.App)Application.Current!).CreateMainWindow();
        foreach (var a in accounts) S3Lite.App.App.AccountService.AddAccount(a);
        window.Show();
        var vm = (MainWindowViewModel)window.DataContext!;
        await UiWait.Until(() => vm.Tabs.Count > 0);
        var page = vm.OpenAccountsTab();
        await UiWait.Until(() => Cards(window).Count() == accounts.Length);
        return (window, vm, page);
    }

    private static void Close(Window window)
    {
        window.Close();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestEnvironment.ConfigHome);
    }

    private static S3Account Account(string name, string endpoint) =>
        new() { Name = name, Endpoint = endpoint, AccessKey = "test", SecretKey = "test", ForcePathStyle = true };

    /// <summary>An endpoint nothing listens on.</summary>
    private static string DeadEndpoint()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return $"http://127.0.0.1:{port}";
    }

    private static IEnumerable<Border> Cards(Window w) =>
        w.GetVisualDescendants().OfType<Border>().Where(b => b.Classes.Contains("accountcard") && b.IsEffectivelyVisible);

    private static Border Card(Window w, string name) => Cards(w).Single(c => ((AccountRowViewModel)c.DataContext!).Account.Name == name);

    private static Button ButtonFor(Visual root, System.Windows.Input.ICommand command) =>
        root.GetVisualDescendants().OfType<Button>().Single(b => b.Command == command && b.IsEffectivelyVisible);

    private static Button ButtonWithText(Visual root, string text) =>
        root.GetVisualDescendants().OfType<Button>().Single(b => b.IsEffectivelyVisible
            && b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>A mouse click at the control's centre, on the window that holds it.</summary>
    private static void Click(Control c, int count = 1)
    {
        var top = (Window)TopLevel.GetTopLevel(c)!;
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;
        for (int i = 0; i < count; i++)
        {
            top.MouseDown(p, MouseButton.Left);
            top.MouseUp(p, MouseButton.Left);
        }
        Dispatcher.UIThread.RunJobs();
    }

    private static async Task<T> DialogAsync<T>(Window owner) where T : Window
    {
        await UiWait.Until(() => owner.OwnedWindows.OfType<T>().Any(d => d.IsVisible));
        var dialog = owner.OwnedWindows.OfType<T>().Single(d => d.IsVisible);
        Dispatcher.UIThread.RunJobs();
        return dialog;
    }

    [AvaloniaFact]
    public async Task Add_account_in_the_dialog_shows_it_on_the_page_and_stores_the_secret_encrypted()
    {
        var (window, _, page) = await OpenPageAsync();
        Click(ButtonFor(window, page.AddAccountCommand));
        var dialog = await DialogAsync<AccountDialog>(window);
        var d = (AccountDialogViewModel)dialog.DataContext!;

        // A required field left empty: the validation message, and nothing stored.
        d.AccessKey = "ak";
        d.SecretKey = "sk-secret";
        Click(ButtonFor(dialog, d.SaveCommand));
        Assert.Equal("请输入账户名称", d.ValidationError);
        Assert.Contains(dialog.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == "请输入账户名称");
        Assert.Empty(S3Lite.App.App.AccountService.GetAccounts());

        d.Name = "new-acc";
        d.Endpoint = "http://127.0.0.1:9";
        d.Region = "eu-west-1";
        d.ForcePathStyle = false;
        d.SkipSslVerification = true;
        d.ProxyUrl = "http://127.0.0.1:8";
        Click(ButtonFor(dialog, d.SaveCommand));
        await UiWait.Until(() => !dialog.IsVisible && page.Rows.Count == 1);

        Assert.Single(Cards(window));
        var stored = S3Lite.App.App.AccountService.GetAccounts().Single();
        Assert.Equal(("new-acc", "http://127.0.0.1:9", "ak", "sk-secret", "eu-west-1", false, true, "http://127.0.0.1:8"),
            (stored.Name, stored.Endpoint, stored.AccessKey, stored.SecretKey, stored.Region, stored.ForcePathStyle,
             stored.SkipSslVerification, stored.ProxyUrl));
        var file = File.ReadAllText(Path.Combine(S3Lite.App.App.AccountService.ConfigDirectory, "accounts.json"));
        Assert.Contains("new-acc", file);
        Assert.DoesNotContain("sk-secret", file);
        Close(window);
    }

    [AvaloniaFact]
    public async Task Test_connection_in_the_dialog_reports_a_reachable_and_an_unreachable_endpoint()
    {
        var url = S3TestServer.RequireUrl();
        var (window, _, page) = await OpenPageAsync();
        Click(ButtonFor(window, page.AddAccountCommand));
        var dialog = await DialogAsync<AccountDialog>(window);
        var d = (AccountDialogViewModel)dialog.DataContext!;
        (d.Name, d.Endpoint, d.AccessKey, d.SecretKey) = ("t", url, "test", "test");

        Click(ButtonFor(dialog, d.TestConnectionCommand));
        await UiWait.Until(() => d.TestResult is not null && !d.IsTesting);
        Assert.Equal("连接成功!", d.TestResult);

        d.Endpoint = DeadEndpoint();
        Click(ButtonFor(dialog, d.TestConnectionCommand));
        await UiWait.Until(() => d.TestResult is not null && !d.IsTesting);
        Assert.StartsWith("连接失败", d.TestResult);

        Click(ButtonFor(dialog, d.CancelCommand));
        await UiWait.Until(() => !dialog.IsVisible);
        Assert.Empty(page.Rows);
        Close(window);
    }

    [AvaloniaFact]
    public async Task Edit_by_button_and_double_click_duplicate_and_copy_connection_info()
    {
        var (window, _, page) = await OpenPageAsync(Account("acc-a", "http://127.0.0.1:9"));
        var row = page.Rows.Single();

        Click(ButtonFor(Card(window, "acc-a"), row.EditCommand));
        var dialog = await DialogAsync<AccountDialog>(window);
        var d = (AccountDialogViewModel)dialog.DataContext!;
        Assert.Equal(("编辑S3账户", "acc-a"), (d.Title, d.Name));
        d.Name = "acc-b";
        Click(ButtonFor(dialog, d.SaveCommand));
        await UiWait.Until(() => !dialog.IsVisible && Cards(window).Any(c => ((AccountRowViewModel)c.DataContext!).Account.Name == "acc-b"));
        Assert.Equal("acc-b", S3Lite.App.App.AccountService.GetAccounts().Single().Name);

        // A double click on the card (not on its buttons) opens the editor too.
        var meta = Card(window, "acc-b").GetVisualDescendants().OfType<TextBlock>().First(t => t.Text?.Contains("Path-Style") == true);
        Click(meta, 2);
        dialog = await DialogAsync<AccountDialog>(window);
        Assert.Equal("acc-b", ((AccountDialogViewModel)dialog.DataContext!).Name);
        dialog.Close();

        Click(ButtonFor(Card(window, "acc-b"), page.Rows.Single().DuplicateCommand));
        await UiWait.Until(() => Cards(window).Count() == 2);
        Assert.Equal(new[] { "acc-b", "acc-b-副本" }, S3Lite.App.App.AccountService.GetAccounts().Select(a => a.Name).Order());

        Click(ButtonFor(Card(window, "acc-b"), page.Rows.Single(r => r.Account.Name == "acc-b").CopyInfoCommand));
        string? text = null;
        for (int i = 0; i < 100 && text is null; i++)
        {
            Dispatcher.UIThread.RunJobs();
            text = await window.Clipboard!.TryGetTextAsync();
        }
        Assert.Contains("名称: acc-b", text);
        Assert.Contains("Endpoint: http://127.0.0.1:9", text);
        Close(window);
    }

    [AvaloniaFact]
    public async Task Delete_after_confirmation_disconnects_the_session_tabs_on_it()
    {
        var url = S3TestServer.RequireUrl();
        var (window, vm, page) = await OpenPageAsync(Account("del-me", url));
        vm.CreateTabAndConnect(page.Rows.Single().Account);
        var session = vm.SelectedSessionTab!;
        await UiWait.Until(() => session.IsConnected);
        vm.OpenAccountsTab();
        await UiWait.Until(() => Cards(window).Any());

        // Cancel keeps it; confirm deletes it.
        Click(ButtonFor(Card(window, "del-me"), page.Rows.Single().DeleteCommand));
        var confirm = await DialogAsync<Window>(window);
        Click(ButtonWithText(confirm, "取消"));
        await UiWait.Until(() => !confirm.IsVisible);
        Assert.Single(page.Rows);

        Click(ButtonFor(Card(window, "del-me"), page.Rows.Single().DeleteCommand));
        confirm = await DialogAsync<Window>(window);
        Click(ButtonWithText(confirm, "删除"));
        await UiWait.Until(() => page.Rows.Count == 0 && !session.IsConnected);
        Assert.Empty(S3Lite.App.App.AccountService.GetAccounts());
        Assert.Null(session.CurrentAccount);
        Close(window);
    }

    [AvaloniaFact]
    public async Task Probe_all_marks_each_card_and_counts_them_in_the_summary()
    {
        var url = S3TestServer.RequireUrl();
        var (window, _, page) = await OpenPageAsync(Account("up", url), Account("down", DeadEndpoint()));

        Click(ButtonFor(window, page.ProbeAllCommand));
        await UiWait.Until(() => page.Rows.All(r => r.ProbeState is ProbeState.Reachable or ProbeState.Unreachable) && !page.IsProbing);

        string Badge(string name) => Card(window, name).GetVisualDescendants().OfType<TextBlock>()
            .Single(t => t.IsEffectivelyVisible && t.Text is "可联通" or "不可联通").Text!;
        Assert.Equal("可联通", Badge("up"));
        Assert.Equal("不可联通", Badge("down"));
        Assert.Equal("探查完成: 1/2 可联通", page.ProbeSummaryText);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.IsEffectivelyVisible && t.Text == page.ProbeSummaryText);
        Close(window);
    }

    [AvaloniaFact]
    public async Task Search_filters_and_highlights_the_match_and_clear_shows_all_again()
    {
        var (window, _, page) = await OpenPageAsync(Account("alpha", "http://127.0.0.1:9"), Account("beta", "http://127.0.0.1:8"));
        var search = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.IsEffectivelyVisible && t.PlaceholderText == "搜索账户名称或地址...");

        search.Text = "ALP";
        await UiWait.Until(() => Cards(window).Count() == 1);
        var name = Card(window, "alpha").GetVisualDescendants().OfType<HighlightTextBlock>().First();
        Assert.Equal(("alpha", "ALP"), (name.SourceText, name.HighlightText));

        Click(ButtonFor(window, page.ClearSearchCommand));
        await UiWait.Until(() => Cards(window).Count() == 2);
        Assert.True(string.IsNullOrEmpty(search.Text));
        Close(window);
    }

    [AvaloniaFact]
    public async Task Connect_from_a_card_opens_a_session_tab_connected_to_it()
    {
        var url = S3TestServer.RequireUrl();
        var (window, vm, page) = await OpenPageAsync(Account("go", url));
        var row = page.Rows.Single();
        var before = vm.Tabs.ToList();

        Click(ButtonFor(Card(window, "go"), row.ConnectCommand));
        await UiWait.Until(() => vm.SelectedSessionTab?.IsConnected == true);
        Assert.DoesNotContain(vm.SelectedSessionTab, before);
        Assert.Equal(row.Account.Id, vm.SelectedSessionTab!.CurrentAccount!.Id);
        Close(window);
    }
}
