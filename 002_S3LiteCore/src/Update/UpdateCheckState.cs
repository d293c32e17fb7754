namespace S3Lite.Core.Update;

/// <summary>
/// 更新检查的持久化状态（存于 Preferences.UpdateCheck）。
/// </summary>
public class UpdateCheckState
{
    /// <summary>最近一次成功检查得到的最新版本（"1.3.2"）。</summary>
    public string? LatestKnownVersion { get; set; }
    /// <summary>最近一次成功检查的时间，用于检查间隔（失败的检查不记录，下次照常重试）。</summary>
    public DateTime? LastCheckUtc { get; set; }
    /// <summary>已弹过提示气泡的版本。</summary>
    public string? PromptedVersion { get; set; }
    /// <summary>用户选择“忽略”的版本。</summary>
    public string? DismissedVersion { get; set; }
}
