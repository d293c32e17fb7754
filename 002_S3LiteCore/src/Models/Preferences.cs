/*
 * Groups the user settings: window position and size, transfer concurrency, multipart sizes, speed
 * limits, logging, theme, last account and open tabs, the MCP port and feature switches,
 * update-check state and preview settings. The nested settings objects and the tab list are
 * created by their initializers, so a new instance never holds null for them.
 */
using S3Lite.Core.Update;

namespace S3Lite.Core.Models;

public class Preferences
{
    public double WindowX { get; set; }
    public double WindowY { get; set; }
    public double WindowWidth { get; set; } = 1024;
    public double WindowHeight { get; set; } = 680;

    /// <summary>
    /// UI 最大并发传输数，最小为 1。
    /// </summary>
    private int _maxConcurrentTransfers = 3;
    public int MaxConcurrentTransfers
    {
        get => _maxConcurrentTransfers;
        // Values below 1 are raised to 1, so assigning 0 or -5 stores 1, while 8 stays 8.
        set => _maxConcurrentTransfers = Math.Max(1, value);
    }

    /// <summary>
    /// The default is 100 MiB (104,857,600 bytes), and the part size below defaults to 16 MiB
    /// (16,777,216 bytes).
    /// </summary>
    public long MultipartThresholdBytes { get; set; } = 100L * 1024 * 1024;
    public long MultipartPartSizeBytes { get; set; } = 16L * 1024 * 1024;

    public double UploadSpeedLimitKBs { get; set; } = 0;
    public double DownloadSpeedLimitKBs { get; set; } = 0;

    public int LogRetentionDays { get; set; } = 30;
    public string LogLevel { get; set; } = "Information";

    /// <summary>主题名称: "Dark", "Light"。</summary>
    public string Theme { get; set; } = "Light";

    public string? LastUsedAccountId { get; set; }

    public List<SavedTabState> SavedTabs { get; set; } = new();

    public int McpPort { get; set; } = 8001;

    /// <summary>MCP 功能开关。</summary>
    public McpFeatureOptions McpFeatures { get; set; } = new();

    public UpdateCheckState UpdateCheck { get; set; } = new();

    /// <summary>预览相关参数。</summary>
    public PreviewSettings Preview { get; set; } = new();
}

/// <summary>
/// One saved browsing location, made of an account id, a bucket and a prefix. Each of them defaults
/// to an empty string rather than null.
/// </summary>
public class SavedTabState
{
    public string AccountId { get; set; } = string.Empty;
    public string BucketName { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
}
