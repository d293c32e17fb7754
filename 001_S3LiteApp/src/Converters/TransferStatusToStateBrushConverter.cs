/*
 * Maps a TransferStatus to a status colour for transfer rows. Each status has a theme key and an
 * RGB fallback, both passed to GetBrush, which prefers the theme resource.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;
using S3Lite.Core.Models;

namespace S3Lite.App.Converters;

/// <summary>
/// 将 TransferStatus 映射到状态栏展示色：
/// Queued → TextSecondaryBrush，Running → PrimaryBrush，
/// Succeeded → SuccessBrush，Failed → ErrorBrush。
/// </summary>
public class TransferStatusToStateBrushConverter : IValueConverter
{
    public static readonly TransferStatusToStateBrushConverter Instance = new();

    /// <summary>
    /// Resolves a brush against the current theme variant. When there is no Application, `?? false`
    /// skips the lookup. When the resource is missing or is not an IBrush, a new SolidColorBrush is
    /// built from r, g and b on every call.
    /// </summary>
    private static IBrush GetBrush(string key, byte r, byte g, byte b)
    {
        if (Avalonia.Application.Current?.TryGetResource(key, Avalonia.Application.Current.ActualThemeVariant, out var obj) ?? false)
            if (obj is IBrush brush) return brush;
        return new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    /// <summary>将传输状态枚举转换为对应的状态栏颜色：Queued 灰色、Running 主色、Succeeded 绿色、Failed 红色。</summary>
    /// <param name="value">输入值，应为 TransferStatus 枚举类型（Queued、Running、Succeeded 或 Failed）。</param>
    /// <param name="targetType">目标类型（忽略）。</param>
    /// <param name="parameter">转换参数（忽略）。</param>
    /// <param name="culture">区域设置（忽略）。</param>
    /// <returns>对应的 IBrush 颜色对象，输入无效时返回灰色背景。</returns>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null and values that are not a TransferStatus skip the switch and get the Queued grey
        // from the final return.
        if (value is TransferStatus status)
        {
            // Any enum value besides the four listed falls to the default arm and shares the
            // Queued grey.
            return status switch
            {
                TransferStatus.Queued => GetBrush("TextSecondaryBrush", 107,114,128),
                TransferStatus.InProgress => GetBrush("PrimaryBrush", 37, 99, 235),
                TransferStatus.Completed => GetBrush("SuccessBrush", 22, 163, 74),
                TransferStatus.Failed => GetBrush("ErrorBrush", 220, 38, 38),
                _ => GetBrush("TextSecondaryBrush", 107,114,128)
            };
        }
        return GetBrush("TextSecondaryBrush", 107,114,128);
    }

    /// <summary>返回转换结果时触发的反向转换，未实现。</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // This conversion is one-way only.
        throw new NotImplementedException();
    }
}
