/*
 * Colours the message column of a transfer row: red when there is a message, grey when there is
 * none. It looks up a theme brush for the current theme variant and builds a fixed RGB brush when
 * that lookup fails.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace S3Lite.App.Converters;

/// <summary>
/// 传输任务「消息」列颜色：错误信息用错误红 ErrorBrush，其余回落辅助灰 TextTertiaryBrush。
/// </summary>
public class ErrorMessageToBrushConverter : IValueConverter
{
    public static readonly ErrorMessageToBrushConverter Instance = new();

    /// <summary>将错误信息字符串转换为对应画笔颜色：有错误信息返回 ErrorBrush（红色），否则返回 TextTertiaryBrush（灰色）。</summary>
    /// <param name="value">输入值，应为 string 类型（nullable）。</param>
    /// <param name="targetType">目标类型（忽略）。</param>
    /// <param name="parameter">转换参数（忽略）。</param>
    /// <param name="culture">区域设置（忽略）。</param>
    /// <returns>对应的 IBrush 颜色对象。</returns>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null, the empty string and any non-string value all count as "no message". For example,
        // a boxed int gives the grey brush.
        var hasErrorMessage = !string.IsNullOrEmpty(value as string);
        var app = Avalonia.Application.Current;
        var key = hasErrorMessage ? "ErrorBrush" : "TextTertiaryBrush";
        // The lookup falls back when there is no running Application, when the key is missing, or
        // when the resource is not an IBrush. A fallback creates a new brush on every call.
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var obj) && obj is IBrush brush)
            return brush;
        return hasErrorMessage
            ? new SolidColorBrush(Color.FromRgb(220, 38, 38))
            : new SolidColorBrush(Color.FromRgb(156, 163, 175));
    }

    /// <summary>返回转换结果时触发的反向转换，未实现。</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
