/*
 * View model for an MCP service panel. It starts and stops the service through IMcpPanelHost,
 * edits the port and a set of feature toggles, and reports results through Feedback and events.
 * The UI switch bound to IsServiceSwitch triggers StartAsync or StopAsync. Changes made from code
 * go through SyncServiceSwitch so they do not fire that trigger a second time. Port and feature
 * edits are compared against a snapshot taken at construction and after each save. ClosePanel uses
 * that snapshot to ask whether to save, and restores it if the user discards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3Lite.Core.Mcp;
using S3Lite.Core.Models;

namespace S3Lite.App.ViewModels;

public partial class McpPanelViewModel : ObservableObject
{
    /// <summary>
    /// Default for the Port and PortText fields and for the constructor parameter, which is passed
    /// through McpPortManager.NormalizePort before use.
    /// </summary>
    private const int DefaultPort = 8001;

    private readonly IMcpPanelHost _host;
    /// <summary>
    /// Awaited only after the host reports a failed start. Its choice decides whether StartAsync
    /// retries on an auto-assigned port or gives up.
    /// </summary>
    private readonly Func<Task<McpPortConflictChoice>> _portConflictPrompt;

    /// <summary>
    /// Becomes true only after StartAsync succeeds and false after StopAsync, so every derived
    /// label, brush and command guard below follows the service state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart), nameof(CanStop), nameof(CanCopy), nameof(CanTest), nameof(StatusText), nameof(StatusDotBrush), nameof(StatusIconBrush), nameof(AddressHint), nameof(AddressDisplay))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(StopCommand), nameof(CopyAddressCommand), nameof(CopyHttpConfigCommand), nameof(TestConnectionCommand))]
    private bool _isEnabled;

    /// <summary>
    /// True while TestConnectionAsync awaits the host, which both disables the test command and
    /// makes a second direct call return early.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTest), nameof(IsTestingText), nameof(TestButtonText))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private bool _isTesting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFeedback))]
    private string? _feedback;

    [ObservableProperty]
    private bool _hasUnsavedChanges;

    /// <summary>
    /// Two-way state of the service toggle. User changes reach OnIsServiceSwitchChanged, while
    /// code-side changes go through SyncServiceSwitch.
    /// </summary>
    [ObservableProperty]
    private bool _isServiceSwitch;

    /// <summary>
    /// Set only inside SyncServiceSwitch so that writing IsServiceSwitch from code does not start
    /// or stop the service again.
    /// </summary>
    private bool _serviceSyncGuard;

    /// <summary>
    /// Raised while RestoreSnapshot rewrites values, so the change handlers neither mark the panel
    /// dirty nor toggle the service.
    /// </summary>
    private bool _restoring;

    /// <summary>
    /// Port as of the last snapshot. Save compares the new Port against it to choose its message.
    /// </summary>
    private int _savedPort;

    /// <summary>
    /// Asked on close when there are unsaved edits: null cancels the close, true saves, false
    /// restores the snapshot. When unset, the panel closes without asking.
    /// </summary>
    public Func<Task<bool?>>? ConfirmSaveRequested;
    /// <summary>
    /// Receives the text to copy and returns whether copying succeeded. It is used for the address
    /// and both config JSON strings.
    /// </summary>
    public Func<string, Task<bool>>? CopyAddressRequested;

    private void CaptureSnapshot()
    {
        _savedPort = Port;
        // Cleared first so that keys from a previous feature list do not survive into the new
        // snapshot.
        _savedFeatureStates.Clear();
        foreach (var item in FeatureItems)
        {
            _savedFeatureStates[item.Key] = item.IsEnabled;
        }
    }

    private void RestoreSnapshot()
    {
        // Set before any write, because assigning PortText and IsEnabled would otherwise raise the
        // dirty flag. The finally block lowers it even if a setter throws.
        _restoring = true;
        try
        {
            Port = _savedPort;
            PortText = Port.ToString();

            foreach (var item in FeatureItems)
            {
                // Items with no recorded state keep their current value.
                if (_savedFeatureStates.TryGetValue(item.Key, out var value))
                {
                    item.IsEnabled = value;
                }
            }
        }
        finally
        {
            _restoring = false;
        }

        // Cleared after the guard is lowered, because the restored values now match the snapshot.
        HasUnsavedChanges = false;
    }

    public bool CanEditFeatures => true;

    public bool CanStart => !IsEnabled;
    public bool CanStop => IsEnabled;
    /// <summary>
    /// Address is empty whenever the service is stopped, so both conditions normally change
    /// together.
    /// </summary>
    public bool CanCopy => IsEnabled && !string.IsNullOrEmpty(Address);
    public bool CanTest => IsEnabled && !IsTesting;

    public string IsTestingText => IsTesting ? "测试中..." : "测试连接";
    public string TestButtonText => IsTestingText;

    public string StatusText => IsEnabled ? "MCP 服务已开启" : "MCP 服务已关闭";
    public string AddressHint => IsEnabled ? "粘贴到 AI 客户端的 HTTP MCP Server 地址栏" : "开启服务后显示地址";
    public string AddressDisplay => IsEnabled ? Address : "开启服务后显示地址";
    /// <summary>
    /// A new brush is created on every read. It is green while running and a gray shade otherwise,
    /// as is StatusIconBrush.
    /// </summary>
    public IBrush StatusDotBrush => IsEnabled
        ? new SolidColorBrush(Avalonia.Media.Color.Parse("#22c55e"))
        : new SolidColorBrush(Avalonia.Media.Color.Parse("#9ca3af"));
    public IBrush StatusIconBrush => IsEnabled
        ? new SolidColorBrush(Avalonia.Media.Color.Parse("#22c55e"))
        : new SolidColorBrush(Avalonia.Media.Color.Parse("#6b7280"));
    public bool HasFeedback => !string.IsNullOrEmpty(Feedback);

    public event Action? StatusChanged;
    public event Action? CopyCompleted;
    public event Action? CloseRequested;
    public event Action<string>? ErrorOccurred;

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task CopyAddress()
    {
        // Without a copy callback the raw address is put into Feedback so the user can select it
        // by hand.
        if (CopyAddressRequested is not null)
        {
            var ok = await CopyAddressRequested(Address);
            Feedback = ok ? "已复制连接地址，粘贴到 AI 客户端即可" : "复制失败，请手动选择地址复制";
        }
        else
        {
            Feedback = Address;
        }

        CopyCompleted?.Invoke();
    }

    private const string McpConfigServerName = "s3lite";

    public string HttpConfigJson =>
        McpConfigGenerator.GenerateHttpConfig(McpConfigServerName, Address);

    public string StdioConfigJson =>
        McpConfigGenerator.GenerateStdioConfig(McpConfigServerName, GetExePath());

    private static string GetExePath()
    {
        try
        {
            // The app's own executable beside its assembly: started as `dotnet S3Lite.App.dll`
            // ProcessPath is dotnet itself. Without one, ProcessPath, and failing that the bare
            // executable name, is used for the stdio config.
            var exe = System.IO.Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "S3Lite.App.exe" : "S3Lite.App");
            return System.IO.File.Exists(exe) ? exe : Environment.ProcessPath ?? "S3Lite.App.exe";
        }
        catch
        {
            return "S3Lite.App.exe";
        }
    }

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private async Task CopyHttpConfig()
    {
        // Unlike CopyAddress, this does nothing at all when no copy callback is set.
        if (CopyAddressRequested is not null)
        {
            var ok = await CopyAddressRequested(HttpConfigJson);
            Feedback = ok ? "HTTP 配置 JSON 已复制，粘贴到 AI 客户端的 MCP 设置即可" : "复制失败，请重试";
        }
    }

    /// <summary>
    /// Has no CanExecute: the stdio config is built from the executable path rather than Address,
    /// so it can be copied while the service is stopped.
    /// </summary>
    [RelayCommand]
    private async Task CopyStdioConfig()
    {
        if (CopyAddressRequested is not null)
        {
            var ok = await CopyAddressRequested(StdioConfigJson);
            Feedback = ok ? "stdio 配置 JSON 已复制，AI 客户端可直接拉起 S3Lite" : "复制失败，请重试";
        }
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task Start()
    {
        var ok = await StartAsync();
        // This replaces whatever message StartAsync itself may have written to Feedback.
        Feedback = ok ? "服务已开启: " + Address : "启动失败（端口被占用或已取消）";
    }

    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task Stop()
    {
        await StopAsync();
        Feedback = "服务已关闭";
    }

    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task TestConnection()
    {
        var err = await TestConnectionAsync();
        Feedback = err is null ? "连接正常" : "连接失败: " + err;
    }

    public McpPanelViewModel(IMcpPanelHost host, Func<Task<McpPortConflictChoice>> portConflictPrompt, int initialPort = DefaultPort)
    {
        _host = host;
        _portConflictPrompt = portConflictPrompt;
        Port = McpPortManager.NormalizePort(initialPort);
        // Assigning PortText here runs OnPortTextChanged and sets HasUnsavedChanges; LoadFeatures
        // clears it again at its end.
        PortText = Port.ToString();

        // Tools are fetched once, with a null argument, and are not refreshed elsewhere in this
        // class.
        Tools = _host.GetTools(null);
        LoadFeatures();
        // Taken after the features load, so closing the panel right away finds nothing to save.
        CaptureSnapshot();
    }

    private void LoadFeatures()
    {
        // Each Key is the McpFeatureOptions property name, which is what BuildFeatureOptions
        // switches on to map items back.
        var f = _host.GetFeatureOptions();
        FeatureItems.Clear();
        FeatureItems.Add(new McpFeatureItem(nameof(McpFeatureOptions.AccountManage), "账户管理", "account.list / account.get / account.create", f.AccountManage));
        FeatureItems.Add(new McpFeatureItem(nameof(McpFeatureOptions.AccountDelete), "账号删除", "account.delete（危险操作，默认关闭）", f.AccountDelete));
        FeatureItems.Add(new McpFeatureItem(nameof(McpFeatureOptions.Connection), "连接管理", "connection.connect / connection.list / connection.disconnect / connection.test", f.Connection));
        FeatureItems.Add(new McpFeatureItem(nameof(McpFeatureOptions.Bucket), "桶管理", "bucket.list / bucket.exists / bucket.create", f.Bucket));
        FeatureItems.Add(new McpFeatureItem(nameof(McpFeatureOptions.BucketDelete), "桶删除", "bucket.delete（危险操作，默认关闭）", f.BucketDelete));
        FeatureItems.Add(new McpFeatureItem(nameof(McpFeatureOptions.ObjectRead), "对象读取", "object.list / object.read / object.stat / object.exists / object.read_range / object.get_presigned_url", f.ObjectRead));
        FeatureItems.Add(new McpFeatureItem(nameof(McpFeatureOptions.ObjectWrite), "对象写入", "object.write / object.upload / object.copy / object.move", f.ObjectWrite));
        FeatureItems.Add(new McpFeatureItem(nameof(McpFeatureOptions.ObjectDelete), "对象删除", "object.delete / object.delete_many（危险操作，默认关闭）", f.ObjectDelete));

        foreach (var item in FeatureItems)
        {
            // Any IsEnabled change on an item marks the panel dirty through OnFeatureToggled,
            // unless a restore is in progress.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(McpFeatureItem.IsEnabled))
                {
                    OnFeatureToggled();
                }
            };
        }
        // Clears the dirty flag raised by the constructor's PortText assignment and by building
        // the list.
        HasUnsavedChanges = false;
    }

    private McpFeatureOptions BuildFeatureOptions()
    {
        // Starts from a default McpFeatureOptions and overwrites one property per known key; items
        // with any other key are ignored.
        var f = new McpFeatureOptions();
        foreach (var item in FeatureItems)
        {
            switch (item.Key)
            {
                case nameof(McpFeatureOptions.AccountManage): f.AccountManage = item.IsEnabled; break;
                case nameof(McpFeatureOptions.AccountDelete): f.AccountDelete = item.IsEnabled; break;
                case nameof(McpFeatureOptions.Connection): f.Connection = item.IsEnabled; break;
                case nameof(McpFeatureOptions.Bucket): f.Bucket = item.IsEnabled; break;
                case nameof(McpFeatureOptions.BucketDelete): f.BucketDelete = item.IsEnabled; break;
                case nameof(McpFeatureOptions.ObjectRead): f.ObjectRead = item.IsEnabled; break;
                case nameof(McpFeatureOptions.ObjectWrite): f.ObjectWrite = item.IsEnabled; break;
                case nameof(McpFeatureOptions.ObjectDelete): f.ObjectDelete = item.IsEnabled; break;
            }
        }
        return f;
    }

    private void OnFeatureToggled()
    {
        if (_restoring)
        {
            return;
        }

        HasUnsavedChanges = true;
    }

    [RelayCommand]
    private void Save()
    {
        // Features are handed to the host right away, but the port only updates Port here. The
        // running service keeps its port until the next StartAsync, which reads Port.
        var options = BuildFeatureOptions();
        _host.SaveFeatureOptions(options);
        ApplyPortFromText();
        // Must be read before CaptureSnapshot overwrites _savedPort. For example, a saved 8001 and
        // text "9000" make portChanged true, and a running service then gets the restart message.
        var portChanged = Port != _savedPort;
        HasUnsavedChanges = false;
        CaptureSnapshot();
        Feedback = IsEnabled
            ? (portChanged ? "设置已保存；功能开关已实时生效，端口修改需重启服务后生效" : "设置已保存，已实时更新到运行中的 MCP 服务")
            : "设置已保存，启动 MCP 服务后生效";
    }

    [RelayCommand]
    private async Task ClosePanel()
    {
        if (HasUnsavedChanges && ConfirmSaveRequested is not null)
        {
            var result = await ConfirmSaveRequested();
            switch (result)
            {
                case null:
                    return;
                case true:
                {
                    // Same steps as Save, without its Feedback message.
                    var options = BuildFeatureOptions();
                    _host.SaveFeatureOptions(options);
                    ApplyPortFromText();
                    HasUnsavedChanges = false;
                    CaptureSnapshot();
                    break;
                }
                default:
                    // Discarding puts back the port and feature states captured at the last save.
                    RestoreSnapshot();
                    break;
            }
        }

        // Also reached when there were no edits or no confirmation callback.
        CloseRequested?.Invoke();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCopy), nameof(HttpConfigJson), nameof(AddressDisplay))]
    [NotifyCanExecuteChangedFor(nameof(CopyAddressCommand), nameof(CopyHttpConfigCommand))]
    private string _address = string.Empty;

    [ObservableProperty]
    private int _port = DefaultPort;

    [ObservableProperty]
    private string _portText = DefaultPort.ToString();

    [ObservableProperty]
    private IReadOnlyList<McpToolInfo> _tools = Array.Empty<McpToolInfo>();

    public ObservableCollection<McpFeatureItem> FeatureItems { get; } = new();

    private readonly Dictionary<string, bool> _savedFeatureStates = new();

    partial void OnPortTextChanged(string value)
    {
        if (_restoring)
        {
            return;
        }

        // Any edit marks the panel dirty, even one that restores the saved text.
        HasUnsavedChanges = true;
    }

    private void ApplyPortFromText()
    {
        // Text that does not parse is replaced with the current Port. Parsed text is rewritten
        // with the port as normalized by ApplyPort.
        if (int.TryParse(PortText, out var p))
        {
            ApplyPort(p);
            PortText = Port.ToString();
        }
        else
        {
            PortText = Port.ToString();
        }
    }

    public void ApplyPort(int port)
    {
        Port = McpPortManager.NormalizePort(port);
    }

    partial void OnIsServiceSwitchChanged(bool value)
    {
        if (_serviceSyncGuard || _restoring)
        {
            return;
        }

        if (value)
        {
            // Fire-and-forget: StartAsync reports its own failures and resets the switch, and
            // StopAsync is left unawaited too.
            _ = StartAsync();
        }
        else
        {
            _ = StopAsync();
        }
    }

    public async Task<bool> StartAsync()
    {
        // A failed start (false) is treated as a port conflict and the user is prompted. If the
        // user declines, the switch is turned back off; an exception is reported as an error.
        bool ok;
        string? msg;
        try
        {
            (ok, msg) = await _host.StartAsync(Port);
            if (!ok)
            {
                var choice = await _portConflictPrompt();
                if (choice == McpPortConflictChoice.AutoAssign)
                {
                    (ok, msg) = await _host.StartAsync(0);
                    if (!ok)
                    {
                        return StartFailed("MCP 服务启动失败：自动分配端口也失败");
                    }
                    // 自动分配到的端口写回面板（不算未保存的修改），StatusChanged 时存入偏好
                    Port = new Uri(msg!).Port;
                    // The PortText assignment would mark the panel dirty, so the earlier flag is
                    // saved and put back.
                    var unsaved = HasUnsavedChanges;
                    PortText = Port.ToString();
                    HasUnsavedChanges = unsaved;
                }
                else
                {
                    // Only the ChangePort choice gets a hint; any other non-AutoAssign choice just
                    // resets the switch.
                    if (choice == McpPortConflictChoice.ChangePort)
                    {
                        Feedback = $"端口 {Port} 已被占用：请在「端口设置」中输入新端口，保存后重新开启服务";
                    }
                    SyncServiceSwitch(false);
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            // A start that throws at once fails inside the switch's own binding write, where
            // resetting the switch would not reach the control; the reset runs after it.
            await Task.Yield();
            return StartFailed("MCP 服务启动失败：" + ex.Message);
        }

        // Success path: the switch is set under the guard first, then IsEnabled and Address update
        // before StatusChanged fires.
        SyncServiceSwitch(true);
        IsEnabled = true;
        Address = msg ?? string.Empty;
        StatusChanged?.Invoke();
        return true;
    }

    /// <summary>启动出错：面板提示并经 ErrorOccurred 上报，开关复位。</summary>
    private bool StartFailed(string message)
    {
        // The message shows in the panel and goes to ErrorOccurred listeners, and the switch is
        // turned back off without triggering another stop.
        Feedback = message;
        ErrorOccurred?.Invoke(message);
        SyncServiceSwitch(false);
        return false;
    }

    public async Task StopAsync()
    {
        // There is no try block: if the host throws, the switch, IsEnabled and Address keep their
        // running values.
        await _host.StopAsync();
        SyncServiceSwitch(false);
        IsEnabled = false;
        Address = string.Empty;
        StatusChanged?.Invoke();
    }

    private void SyncServiceSwitch(bool on)
    {
        // The guard makes OnIsServiceSwitchChanged return early; finally lowers it even if a
        // property-changed handler throws.
        _serviceSyncGuard = true;
        try
        {
            IsServiceSwitch = on;
        }
        finally
        {
            _serviceSyncGuard = false;
        }
    }

    public async Task<string?> TestConnectionAsync()
    {
        // The early exit returns null, the same value as a successful test, so direct callers
        // cannot tell a skipped test from a passing one.
        if (!IsEnabled || IsTesting)
        {
            return null;
        }

        IsTesting = true;
        try
        {
            return await _host.TestConnectionAsync();
        }
        finally
        {
            // Runs even when the host throws, so the test command is re-enabled.
            IsTesting = false;
        }
    }
}
