/*
 * Holds the fixed texts for the connectivity probe's status labels and button, plus three
 * formatters that build progress and summary lines from counts.
 */
namespace S3Lite.App.ViewModels;

/// <summary>节点「连通性探查」的状态标签/按钮文案。</summary>
internal static class ProbeLabels
{
    public const string Starting = "探查中…";
    public const string Probing = "检测中…";
    public const string Reachable = "可联通";
    public const string Unreachable = "不可联通";
    public const string ReachableDetail = "连接正常";
    public const string Failed = "探查失败";
    /// <summary>
    /// Done uses this as its prefix, so changing it also changes the final summary text.
    /// </summary>
    public const string SummaryDone = "探查完成";
    public const string ButtonIdle = "逐个检测所有账户能否联通";
    public const string ButtonBusy = "仍有节点正在探查中，请稍候…（全部完成后可再次探查）";

    /// <summary>探查尚未全部完成时的按钮提示。</summary>
    public static string Progress(int done, int total, int reachable)
        => $"探查中… {done}/{total}（可联通 {reachable}）";

    /// <summary>探查尚有账户未决定时的看板汇总。</summary>
    public static string Partial(int decided, int total, int reachable)
        => $"已探查 {decided}/{total}（可联通 {reachable}）";

    /// <summary>探查全部完成时的看板汇总。</summary>
    public static string Done(int reachable, int total)
        => $"{SummaryDone}: {reachable}/{total} 可联通";
}
