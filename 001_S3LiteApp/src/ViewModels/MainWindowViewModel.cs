/*
 * Coordinates the main window: a collection of workspace tabs (session tabs plus at most one
 * accounts tab), the status bar text, a newest-first log list fed by an in-memory log sink, the
 * MCP panel state, and a background update-check loop with its notification bubble. The
 * constructor wires these to the account and transfer services, and builds the update service from
 * stored preferences. The view then calls InitializeAsync to restore tabs and StartUpdateCheckLoop
 * to begin polling. Update results come back on the UI thread through the dispatcher. Events hand
 * links, dialogs and tab creation to the view, which must subscribe to them for those features to
 * work.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3Lite.App.Infrastructure;
using S3Lite.Core.Logging;
using S3Lite.Core.Models;
using S3Lite.Core.Services;
using S3Lite.Core.Update;
using Serilog;

namespace S3Lite.App.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Source of accounts and preferences; preferences are read, changed and saved back in several
    /// methods below, each time via a fresh GetPreferences call.
    /// </summary>
    private readonly AccountService _accountService;
    private readonly TransferService _transferService;
    private readonly InMemoryLogSink _logSink;

    [ObservableProperty]
    private WorkspaceTab? _selectedTab;

    [ObservableProperty]
    private bool _isLogPanelExpanded;

    [ObservableProperty]
    private bool _isMcpEnabled;

    public TransferPanelViewModel TransferPanel { get; }

    /// <summary>
    /// Joined in LogEntries order, which is newest first because entries are inserted at index 0;
    /// the sink callback raises the change for this property by hand after each insert.
    /// </summary>
    public string LogEntriesText => string.Join("\n", LogEntries);

    /// <summary>
    /// Session tab whose PropertyChanged is currently subscribed, kept so the handler can be
    /// detached when the selection moves.
    /// </summary>
    private SessionTabViewModel? _jumpLayerObservedTab;

    public SessionTabViewModel? SelectedSessionTab => SelectedTab as SessionTabViewModel;

    /// <summary>
    /// False whenever the selected tab is not a session tab; kept current by
    /// OnObservedSessionPropertyChanged and OnSelectedTabChanged.
    /// </summary>
    public bool IsJumpLayerOpen => SelectedSessionTab?.IsJumpLayerOpen ?? false;

    public McpPanelViewModel McpPanel { get; }

    /// <summary>
    /// Null while the MCP service is off, so bindings can hide the address.
    /// </summary>
    public string? McpUrl => McpPanel.IsEnabled ? McpPanel.Address : null;

    public string McpToolTip => IsMcpEnabled
        ? $"MCP 服务已开启: {McpPanel.Address}\n点击打开管理面板"
        : "MCP 服务已关闭\n点击打开管理面板";

    /// <summary>
    /// A new brush is built on every read; NotifyMcpUiChanged raises this and the related
    /// properties after an MCP status change.
    /// </summary>
    public IBrush McpStatusDotBrush => IsMcpEnabled
        ? new SolidColorBrush(Color.Parse("#22c55e"))
        : new SolidColorBrush(Color.Parse("#9ca3af"));

    public IBrush McpIconBrush => IsMcpEnabled
        ? new SolidColorBrush(Color.Parse("#22c55e"))
        : new SolidColorBrush(Color.Parse("#6b7280"));

    // ---------- 关于 / 产品页 ----------

    public const string ProductPageUrl = "https://www.priratec.com/product/s3lite/";
    public const string ProductPageDisplay = "www.priratec.com/product/s3lite/";

    public string AppVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return version is null ? "v1.0.0" : $"v{version.ToString(3)}";
        }
    }

    public string AppVersionBadge => $"{AppVersion} 正式版";

    // ---------- 版本更新（v1.3.x） ----------

    private static readonly TimeSpan ActiveWindowSpan = TimeSpan.FromSeconds(5);
    /// <summary>
    /// First check waits InitialCheckDelay after the loop starts, then the loop wakes every
    /// LoopWakeInterval; ActiveWindowSpan above is how recent a user interaction must be for the
    /// bubble to appear.
    /// </summary>
    private static readonly TimeSpan InitialCheckDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan LoopWakeInterval = TimeSpan.FromMinutes(10);

    private static readonly IBrush UpdateGreenBrush = new SolidColorBrush(Color.Parse("#22c55e"));
    private static readonly IBrush UpdateRedBrush = new SolidColorBrush(Color.Parse("#ef4444"));
    private static readonly IBrush UpdateGrayBrush = new SolidColorBrush(Color.Parse("#9ca3af"));

    /// <summary>
    /// Cached result of ResolveIndicator; UpdateIconBrush and UpdateToolTip read it, so
    /// RefreshUpdateUi must run before those changes are raised.
    /// </summary>
    private UpdateIndicator _updateIndicator;
    private bool _windowActive;
    /// <summary>
    /// Display text of the version shown in the open bubble; DismissUpdate parses it back, and
    /// CloseUpdateBubble clears it.
    /// </summary>
    private string? _bubblePromptedVersion;
    /// <summary>
    /// Single token source for the loop; once StopUpdateCheckLoop cancels it, a later
    /// StartUpdateCheckLoop gets an already-cancelled token and the loop ends at its first delay.
    /// </summary>
    private readonly CancellationTokenSource _updateCheckCts = new();

    /// <summary>
    /// Also checked by TryShowUpdateBubble, so an open bubble is never replaced by another.
    /// </summary>
    [ObservableProperty]
    private bool _updateBubbleVisible;

    [ObservableProperty]
    private string _updateBubbleTitle = string.Empty;

    [ObservableProperty]
    private string _updateBubbleSubtitle = string.Empty;

    /// <summary>上次用户交互的 UTC 时间；气泡只在最近有交互时弹出。</summary>
    private DateTime _lastInteractionUtc = DateTime.MinValue;

    /// <summary>更新检查服务；在构造时初始化。</summary>
    private UpdateCheckService? _updateCheckService;

    /// <summary>
    /// Any indicator other than UpToDate or UpdateAvailable falls through to gray.
    /// </summary>
    public IBrush UpdateIconBrush => _updateIndicator switch
    {
        UpdateIndicator.UpToDate => UpdateGreenBrush,
        UpdateIndicator.UpdateAvailable => UpdateRedBrush,
        _ => UpdateGrayBrush
    };

    private static string ProductPageHint
        => $"S3Lite 产品页（作者 示例作者）\n{ProductPageDisplay}\n点击访问";

    public string UpdateToolTip => _updateIndicator switch
    {
        UpdateIndicator.UpdateAvailable => $"发现新版本 v{LatestKnownDisplay}（当前 {AppVersion}）\n点击前往下载\n\n{ProductPageHint}",
        UpdateIndicator.UpToDate => $"已是最新版本 {AppVersion}\n\n{ProductPageHint}",
        _ => ProductPageHint
    };

    /// <summary>
    /// Shows "-" when the service is missing or has no non-empty latest version recorded.
    /// </summary>
    private string LatestKnownDisplay
        => _updateCheckService?.State.LatestKnownVersion is { Length: > 0 } v ? v : "-";

    /// <summary>
    /// Falls back to 1.0.0 when the assembly version is absent or does not parse, matching the
    /// fallback in AppVersion.
    /// </summary>
    private static VersionTriple LocalVersion
    {
        get
        {
            if (VersionTriple.TryParse(Assembly.GetExecutingAssembly().GetName().Version?.ToString(3), out var v))
            {
                return v;
            }

            return VersionTriple.Parse("1.0.0");
        }
    }

    private UpdateCheckService? UpdateCheckService => _updateCheckService;

    /// <summary>读取环境变量 S3LITE_UPDATE_URL（未设置时使用默认地址及备用地址）并初始化更新检查服务。</summary>
    private void InitializeUpdateCheck()
    {
        // When the environment variable is set, its value is used alone with no fallback address;
        // otherwise the built-in primary and fallback addresses are used.
        var url = Environment.GetEnvironmentVariable("S3LITE_UPDATE_URL");
        var isDefault = string.IsNullOrWhiteSpace(url);
        InitializeUpdateCheck(
            isDefault
                ? "https://www.priratec.com/product/s3lite/version.json"
                : url!,
            isDefault
                ? "https://priratec.oss-cn-chengdu.aliyuncs.com/product/s3lite/version.json"
                : null);
    }

    private static HttpClient CreateUpdateCheckHttp(string versionJsonUrl)
    {
        if (Uri.TryCreate(versionJsonUrl, UriKind.Absolute, out var uri)
            && (uri.Host == "127.0.0.1" || uri.Host == "localhost" || uri.Host == "::1"))
        {
            return new HttpClient(new HttpClientHandler { UseProxy = false })
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
        }

        return new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
    }

    /// <summary>
    /// Update state is persisted through the account preferences store; the UI is refreshed at once
    /// so the indicator reflects stored state before any network check.
    /// </summary>
    private void InitializeUpdateCheck(string versionJsonUrl, string? fallbackUrl = null)
    {
        var store = new PreferencesUpdateStateStore(_accountService);
        var http = CreateUpdateCheckHttp(versionJsonUrl);
        _updateCheckService = new UpdateCheckService(store, http, versionJsonUrl, fallbackUrl: fallbackUrl);
        RefreshUpdateUi();
    }

    /// <summary>启动更新检查循环（AC-U-01）：先 Task.Delay(10s) 检查 → 每 10 分钟下一次；检查失败静默跳过。</summary>
    public void StartUpdateCheckLoop()
    {
        // Guard for the case where the constructor did not set up the service; the loop is then
        // never started.
        if (_updateCheckService is null)
        {
            Log.Warning("更新检查: 服务未初始化, 循环未启动");
            return;
        }

        Log.Information("更新检查循环已启动 (首次检查延迟 {Delay}s)", InitialCheckDelay.TotalSeconds);
        // Fire-and-forget on the thread pool; the loop catches its own exceptions, so none reach
        // the caller.
        _ = Task.Run(() => RunUpdateCheckLoopAsync(_updateCheckCts.Token));
    }

    public void StopUpdateCheckLoop() => _updateCheckCts.Cancel();

    private async Task RunUpdateCheckLoopAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(InitialCheckDelay, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                // The null-forgiving operator relies on the guard in StartUpdateCheckLoop, since
                // the service is only assigned during construction.
                var outcome = await UpdateCheckService!.CheckAsync(ct).ConfigureAwait(false);
                // A Cooldown outcome is neither logged nor pushed to the UI; the loop just sleeps
                // until the next wake.
                if (outcome.Kind != CheckResultKind.Cooldown)
                {
                    Log.Information("更新检查完成: kind={Kind}, latest={Latest}", outcome.Kind, outcome.LatestVersion ?? "-");
                    // RefreshUpdateUi raises property changes and may set bubble properties, so it
                    // runs on the UI thread rather than on this pool thread.
                    await Dispatcher.UIThread.InvokeAsync(RefreshUpdateUi);
                }

                await Task.Delay(LoopWakeInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // 应用退出
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good; no further checks run in this session.
            Log.Warning(ex, "更新检查循环异常退出");
        }
    }

    private void RefreshUpdateUi()
    {
        if (_updateCheckService is null)
        {
            return;
        }

        var local = LocalVersion;
        // Cleanup runs before the indicator is resolved, so state recorded for versions at or
        // below the installed one cannot keep the red indicator lit.
        _updateCheckService.CleanupAfterLocalUpgrade(local);
        _updateIndicator = _updateCheckService.ResolveIndicator(local);
        RaiseUpdateUiChanged();

        // UpdateAvailable only asks for a bubble; the window-active, recent-interaction and
        // candidate checks in TryShowUpdateBubble still apply.
        if (_updateIndicator == UpdateIndicator.UpdateAvailable)
        {
            TryShowUpdateBubble();
        }
    }

    private void RaiseUpdateUiChanged()
    {
        OnPropertyChanged(nameof(UpdateIconBrush));
        OnPropertyChanged(nameof(UpdateToolTip));
    }

    /// <summary>窗口活跃且最近 5 秒内有用户交互时，若存在可提示的新版本则弹出气泡。</summary>
    public void TryShowUpdateBubble()
    {
        var service = _updateCheckService;
        // Nothing happens without the service, while a bubble is already open, or while the window
        // is inactive.
        if (service is null || UpdateBubbleVisible || !_windowActive)
        {
            return;
        }

        // Example: last interaction at 12:00:00 and a check at 12:00:07 gives 7 s, which exceeds 5
        // s, so no bubble; the next NotifyUserInteraction retries.
        if (DateTime.UtcNow - _lastInteractionUtc > ActiveWindowSpan)
        {
            return;
        }

        // The service decides which version, if any, is worth prompting; null means nothing to
        // show.
        var candidate = service.GetPromptCandidate(LocalVersion);
        if (candidate is null)
        {
            return;
        }

        // Recorded as prompted through the service before the bubble properties are set.
        service.MarkPrompted(candidate.Value);
        _bubblePromptedVersion = candidate.Value.ToDisplay();
        UpdateBubbleTitle = $"发现新版本 v{candidate.Value.ToDisplay()}";
        UpdateBubbleSubtitle = $"当前版本 {AppVersion}，点击前往下载";
        UpdateBubbleVisible = true;
    }

    /// <summary>由交互行为(鼠标/键盘/TextInput/焦点切换)调用，记录最近交互并尝试弹气泡。</summary>
    public void NotifyUserInteraction()
    {
        // Updates the timestamp first, because TryShowUpdateBubble compares against it.
        _lastInteractionUtc = DateTime.UtcNow;
        TryShowUpdateBubble();
    }

    /// <summary>窗口活跃性变化时调用；变为活跃时尝试弹气泡。</summary>
    public void SetWindowActive(bool active)
    {
        // Only becoming active triggers a retry; going inactive just blocks future bubbles.
        _windowActive = active;
        if (active)
        {
            TryShowUpdateBubble();
        }
    }

    public void CloseUpdateBubble()
    {
        UpdateBubbleVisible = false;
        // Clearing the version means a later DismissUpdate without an open bubble records nothing.
        _bubblePromptedVersion = null;
    }

    [RelayCommand]
    private void DismissUpdate()
    {
        // A version is recorded as dismissed only when the bubble's version text parses; otherwise
        // the bubble just closes.
        if (_bubblePromptedVersion != null && VersionTriple.TryParse(_bubblePromptedVersion, out var version))
        {
            UpdateCheckService?.Dismiss(version);
            Log.Information("用户忽略版本更新提示: v{Version}", version.ToDisplay());
        }

        CloseUpdateBubble();
        // Re-raises the icon and tooltip bindings; _updateIndicator itself is not recomputed here.
        RaiseUpdateUiChanged();
    }

    [RelayCommand]
    private void OpenUpdatePage()
    {
        CloseUpdateBubble();
        // The view handles the actual opening of the product page through this event.
        ExternalLinkRequested?.Invoke(ProductPageUrl);
    }

    public ObservableCollection<WorkspaceTab> Tabs { get; } = new();
    /// <summary>
    /// Newest first, capped at 200 entries by the sink callback.
    /// </summary>
    public ObservableCollection<string> LogEntries { get; } = new();

    [ObservableProperty]
    private string _statusText = "就绪";

    [ObservableProperty]
    private string _currentTheme = "Light";

    public event System.Action<AccountsTabViewModel>? AccountsTabCreated;
    public event System.Action<string>? ExternalLinkRequested;
    public event System.Action<string>? McpErrorOccurred;
    public event System.Action? McpPanelRequested;
    /// <summary>
    /// The view answers with the user's choice for the given port; with no subscriber,
    /// AskPortConflictAsync returns Cancel.
    /// </summary>
    public event System.Func<int, Task<McpPortConflictChoice>>? PortConflictRequested;

    public MainWindowViewModel(AccountService accountService, TransferService transferService)
    {
        _accountService = accountService;
        _transferService = transferService;
        TransferPanel = new TransferPanelViewModel(_transferService);

        var prefs = _accountService.GetPreferences();
        // The theme is loaded from preferences here; ToggleTheme changes it in memory and
        // SavePreferences writes it back.
        CurrentTheme = prefs.Theme;

        // The panel receives the port-conflict callback and the saved port; port changes flow back
        // through OnMcpPanelStatusChanged.
        McpPanel = new McpPanelViewModel(
            new McpPanelHostService(accountService),
            AskPortConflictAsync,
            prefs.McpPort);
        McpPanel.StatusChanged += OnMcpPanelStatusChanged;
        McpPanel.ErrorOccurred += msg => McpErrorOccurred?.Invoke(msg);

        // Log entries can arrive on any thread, so each is posted to the UI thread; when the 201st
        // entry is inserted at the top, the oldest at the bottom is removed.
        _logSink = new InMemoryLogSink(entry =>
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                LogEntries.Insert(0, entry);
                while (LogEntries.Count > 200)
                {
                    LogEntries.RemoveAt(LogEntries.Count - 1);
                }
                OnPropertyChanged(nameof(LogEntriesText));
            });
        });

        LogManager.AddSink(_logSink);

        _accountService.AccountsChanged += OnAccountsChanged;

        // Runs last; by this point the account service and preferences it depends on are set.
        InitializeUpdateCheck();
    }

    private void OnAccountsChanged()
    {
        // Account changes may fire off the UI thread; the work is posted because it touches tabs
        // and bound collections.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            var accountIds = new System.Collections.Generic.HashSet<string>(
                _accountService.GetAccounts().Select(a => a.Id));

            foreach (var tab in Tabs.OfType<SessionTabViewModel>())
            {
                tab.RefreshAvailableAccounts();

                // A tab whose account was deleted is disconnected without awaiting, and its
                // account list is still refreshed first.
                if (tab.CurrentAccount != null && !accountIds.Contains(tab.CurrentAccount.Id))
                {
                    _ = tab.DisconnectAsync();
                    Serilog.Log.Information("标签页已断开（账户已删除）: {Name}", tab.DisplayName);
                }
            }

            if (_accountsTab != null)
            {
                _accountsTab.Refresh();
            }
        });
    }

    [RelayCommand]
    private void AddTab()
    {
        TryCreateTab();
    }

    /// <summary>
    /// With no accounts, the accounts tab is opened and selected instead of a session tab, so
    /// callers that need a session must check SelectedSessionTab afterwards.
    /// </summary>
    public void TryCreateTab()
    {
        var accounts = _accountService.GetAccounts();
        Serilog.Log.Information("TryCreateTab: GetAccounts返回 {Count} 个账户", accounts.Count);
        if (accounts.Count == 0)
        {
            OpenAccountsTab();
            return;
        }

        CreateTab();
    }

    private AccountsTabViewModel? _accountsTab;

    public AccountsTabViewModel OpenAccountsTab()
    {
        // Keeps a single accounts tab; a new one is created only if none exists or the earlier one
        // was closed, and it is selected in every case.
        if (_accountsTab == null || !Tabs.Contains(_accountsTab))
        {
            _accountsTab = new AccountsTabViewModel(_accountService);
            Tabs.Add(_accountsTab);
            AccountsTabCreated?.Invoke(_accountsTab);
            Serilog.Log.Information("账户页已打开");
        }
        SelectedTab = _accountsTab;
        return _accountsTab;
    }

    private SessionTabViewModel CreateTab()
    {
        var session = new SessionTabViewModel(_accountService, _transferService);
        session.StatusChanged += OnTabStatusChanged;
        // The tab is added before being selected, because OnSelectedTabChanged sets IsSelected by
        // walking Tabs and would miss a tab not yet in the collection.
        Tabs.Add(session);
        SelectedTab = session;
        TabCreated?.Invoke(session);
        Serilog.Log.Information("新标签页已创建");
        return session;
    }

    public void CreateTabAndConnect(S3Lite.Core.Models.S3Account account)
    {
        var session = CreateTab();
        Serilog.Log.Information("新建标签页并连接账户: {Name}", account.Name);
        // Connection runs without awaiting; the new tab reports progress through its StatusChanged
        // event.
        _ = session.DoConnectAsync(account);
    }

    [RelayCommand]
    private async Task CloseTabAsync(WorkspaceTab? tab)
    {
        if (tab == null) return;

        // Index is taken before removal so a neighbour can be selected; closing index 2 of 3 tabs
        // leaves 2, and Math.Min(2, 1) selects the new last tab.
        var index = Tabs.IndexOf(tab);
        if (tab is SessionTabViewModel session)
        {
            // Disconnect finishes before the handler is detached and the tab leaves the
            // collection.
            await session.DisconnectAsync();
            session.StatusChanged -= OnTabStatusChanged;
            TabClosed?.Invoke(session);
        }

        Tabs.Remove(tab);

        if (Tabs.Count > 0)
        {
            SelectedTab = Tabs[Math.Min(index, Tabs.Count - 1)];
        }
        else
        {
            // Closing the last tab opens a fresh session tab, or the accounts tab when no accounts
            // exist.
            TryCreateTab();
        }

        Serilog.Log.Information("标签页已关闭: {Title}", tab.TabTitle);
    }

    [RelayCommand]
    private void ManageAccounts()
    {
        OpenAccountsTab();
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // Only Light and Dark alternate; any other stored value switches to Light.
        CurrentTheme = CurrentTheme == "Light" ? "Dark" : "Light";
        (Avalonia.Application.Current as App)?.ApplyTheme(CurrentTheme);
        Serilog.Log.Information("切换主题: {Theme}", CurrentTheme);
    }

    [RelayCommand]
    private void ToggleLogPanel()
    {
        IsLogPanelExpanded = !IsLogPanelExpanded;
    }

    [RelayCommand]
    private void OpenMcpPanel()
    {
        McpPanelRequested?.Invoke();
    }

    private async Task<McpPortConflictChoice> AskPortConflictAsync()
    {
        if (PortConflictRequested != null)
        {
            return await PortConflictRequested(McpPanel.Port);
        }
        return McpPortConflictChoice.Cancel;
    }

    /// <summary>
    /// Mirrors the panel's state into the status bar and saves the port only when it differs from
    /// preferences; a save failure is logged and the UI is still notified.
    /// </summary>
    private void OnMcpPanelStatusChanged()
    {
        IsMcpEnabled = McpPanel.IsEnabled;
        StatusText = McpPanel.StatusText;
        try
        {
            var prefs = _accountService.GetPreferences();
            if (prefs.McpPort != McpPanel.Port)
            {
                prefs.McpPort = McpPanel.Port;
                _accountService.SavePreferences(prefs);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "保存 MCP 端口偏好失败");
        }

        NotifyMcpUiChanged();
    }

    public async Task StopMcpAsync()
    {
        await McpPanel.StopAsync();
        Serilog.Log.Information("MCP 服务已关闭");
    }

    private void NotifyMcpUiChanged()
    {
        OnPropertyChanged(nameof(McpToolTip));
        OnPropertyChanged(nameof(McpStatusDotBrush));
        OnPropertyChanged(nameof(McpIconBrush));
        OnPropertyChanged(nameof(McpUrl));
    }

    /// <summary>
    /// Overwrites the theme and window geometry in preferences; errors are logged and not rethrown.
    /// </summary>
    public void SavePreferences(double windowX = 0, double windowY = 0, double windowWidth = 1024, double windowHeight = 680)
    {
        try
        {
            var prefs = _accountService.GetPreferences();
            prefs.Theme = CurrentTheme;
            prefs.WindowX = windowX;
            prefs.WindowY = windowY;
            prefs.WindowWidth = windowWidth;
            prefs.WindowHeight = windowHeight;
            _accountService.SavePreferences(prefs);
            Serilog.Log.Information("偏好设置已保存");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "保存偏好设置失败");
        }
    }

    private void SubscribeSelectedSession()
    {
        // Detaches from the previous tab first so a tab never holds two handlers and a deselected
        // tab stops raising IsJumpLayerOpen here.
        if (_jumpLayerObservedTab != null)
        {
            _jumpLayerObservedTab.PropertyChanged -= OnObservedSessionPropertyChanged;
        }

        _jumpLayerObservedTab = SelectedSessionTab;

        if (_jumpLayerObservedTab != null)
        {
            _jumpLayerObservedTab.PropertyChanged += OnObservedSessionPropertyChanged;
        }
    }

    private void OnObservedSessionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SessionTabViewModel.IsJumpLayerOpen))
        {
            OnPropertyChanged(nameof(IsJumpLayerOpen));
        }
    }

    /// <summary>
    /// Generated hook called when SelectedTab changes; it updates selection flags and status text,
    /// then resubscribes to the new session tab.
    /// </summary>
    partial void OnSelectedTabChanged(WorkspaceTab? value)
    {
        foreach (var tab in Tabs)
        {
            tab.IsSelected = tab == value;
        }

        if (value is SessionTabViewModel s)
        {
            StatusText = s.StatusBarText ?? "就绪";
        }
        else
        {
            StatusText = "就绪";
        }

        OnPropertyChanged(nameof(SelectedSessionTab));
        OnPropertyChanged(nameof(IsJumpLayerOpen));
        SubscribeSelectedSession();
    }

    private void OnTabStatusChanged(object? sender, string status)
    {
        // Status from background tabs is ignored; only the selected tab drives the status bar.
        if (sender == SelectedSessionTab)
        {
            StatusText = status;
        }
    }

    public event System.Action<SessionTabViewModel>? TabCreated;
    public event System.Action<SessionTabViewModel>? TabClosed;
    /// <summary>
    /// The view asks the user whether to reconnect, passing the account name; true means reconnect.
    /// </summary>
    public event System.Func<string, System.Threading.Tasks.Task<bool>>? RestoreConnectionRequested;

    public void SaveSessionState()
    {
        try
        {
            var prefs = _accountService.GetPreferences();
            // The saved list is rebuilt from scratch, keeping only connected session tabs with an
            // account.
            prefs.SavedTabs.Clear();
            foreach (var tab in Tabs.OfType<SessionTabViewModel>())
            {
                if (tab.IsConnected && tab.CurrentAccount != null)
                {
                    prefs.SavedTabs.Add(new SavedTabState
                    {
                        AccountId = tab.CurrentAccount.Id,
                        BucketName = tab.CurrentBucketName,
                        Prefix = tab.CurrentPrefix
                    });
                }
            }
            _accountService.SavePreferences(prefs);
            Serilog.Log.Information("会话状态已保存, 共 {Count} 个标签页", prefs.SavedTabs.Count);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "保存会话状态失败");
        }
    }

    public async System.Threading.Tasks.Task InitializeAsync()
    {
        // No accounts means no restore at all; TryCreateTab then opens the accounts tab.
        var accounts = _accountService.GetAccounts();
        if (accounts.Count == 0)
        {
            TryCreateTab();
            return;
        }

        var prefs = _accountService.GetPreferences();
        var savedTabs = prefs.SavedTabs;

        if (savedTabs == null || savedTabs.Count == 0)
        {
            // With no saved tabs, the last used account may be offered for reconnection if it
            // still exists and the view handles the prompt.
            if (!string.IsNullOrEmpty(prefs.LastUsedAccountId))
            {
                var lastAccount = accounts.FirstOrDefault(a => a.Id == prefs.LastUsedAccountId);
                if (lastAccount != null && RestoreConnectionRequested != null)
                {
                    var shouldRestore = await RestoreConnectionRequested(lastAccount.Name);
                    if (shouldRestore)
                    {
                        // Accounts exist here, so TryCreateTab creates and selects a session tab,
                        // which is then connected and awaited.
                        TryCreateTab();
                        if (SelectedSessionTab != null)
                        {
                            await SelectedSessionTab.DoConnectAsync(lastAccount);
                        }
                        return;
                    }
                }
            }
            TryCreateTab();
            return;
        }

        Serilog.Log.Information("开始恢复 {Count} 个标签页", savedTabs.Count);

        // Saved tabs are restored one after another, each restore awaited before the next tab is
        // created; entries whose account no longer exists are skipped.
        foreach (var saved in savedTabs)
        {
            var account = accounts.FirstOrDefault(a => a.Id == saved.AccountId);
            if (account == null)
            {
                Serilog.Log.Warning("跳过标签页: 账户 {Id} 不存在", saved.AccountId);
                continue;
            }

            TryCreateTab();
            if (SelectedSessionTab != null)
            {
                await SelectedSessionTab.RestoreStateAsync(account, saved.BucketName, saved.Prefix);
            }
        }

        // If every saved entry was skipped, a fresh tab is created; otherwise the first tab is
        // selected rather than the last restored one.
        if (Tabs.Count == 0)
        {
            TryCreateTab();
        }
        else
        {
            SelectedTab = Tabs[0];
        }
    }
}
