namespace S3Lite.Core.Services;

/// <summary>
/// 传输限速策略（壳无关纯逻辑）：设置页保存限速前的校验与转换，单一来源。
/// 字段语义：KB/s = 1024 字节/秒，0 = 不限速；<see cref="TransferService.UpdateSpeedLimits(double, double)"/> 的 ≤0 clamp 作夹底保险。
/// </summary>
public static class TransferSpeedPolicy
{
    /// <summary>限速最小值 0.1 KB/s（0 保留作「不限速」哨兵）</summary>
    public const double MinLimitKBs = 0.1;

    /// <summary>限速最大值（9,999,999 KB/s），防 UI 误输极大数导致极端配置</summary>
    public const double MaxLimitKBs = 9_999_999;

    /// <summary>判定限速输入合法性；失败时 error 含原因、避免空字符串。NaN/Infinity 显式拒绝。</summary>
    public static bool IsValidLimit(double kbs, out string? error)
    {
        // Comparisons with NaN are always false, so without this check NaN would pass every range
        // test below and be accepted.
        if (double.IsNaN(kbs) || double.IsInfinity(kbs))
        {
            error = "请输入有效数字";
            return false;
        }
        if (kbs < 0)
        {
            error = "限速不能为负数";
            return false;
        }
        // 0 must be accepted before the minimum check, because it is the no-limit value and 0 <
        // 0.1 would otherwise reject it.
        if (kbs == 0)
        {
            error = null;
            return true;
        }
        if (kbs < MinLimitKBs)
        {
            error = $"限速最小为 {MinLimitKBs} KB/s（0 表示不限速）";
            return false;
        }
        if (kbs > MaxLimitKBs)
        {
            error = $"限速最大为 {MaxLimitKBs:N0} KB/s";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>KB/s → 字节/秒：0/负数=不限速（返回 0）；否则×1024。</summary>
    public static double ToBytesPerSecond(double kbs) => kbs <= 0 ? 0 : kbs * 1024d;

    /// <summary>设置项显示用 KB/s 文本（InvariantCulture 小数点 '.'，0 → "0"；KB/s=1024 字节/秒）。</summary>
    public static string FormatLimit(double kbs) => kbs == 0 ? "0" : kbs.ToString("0.############", System.Globalization.CultureInfo.InvariantCulture);
}
