/*
 * Picks a foreground brush for a speed value: the primary theme colour while data is moving, grey
 * otherwise. It first looks up a theme brush and builds a fixed RGB brush when the lookup fails.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace S3Lite.App.Converters;

/// <summary>
/// 根据速度值返回前景色：速度>0 主色，否则灰色。
/// </summary>
public class SpeedForegroundConverter : IValueConverter
{
    public static readonly SpeedForegroundConverter Instance = new();

    /// <summary>将速度值转换为前景色 Brush：正速度返回主色，零速度返回灰色。</summary>
    /// <param name="value">输入值，可为 double/float/int/long 类型的速度数值。</param>
    /// <param name="targetType">目标类型（忽略）。</param>
    /// <param name="parameter">转换参数（忽略）。</param>
    /// <param name="culture">区域设置（忽略）。</param>
    /// <returns>主色或灰色的 IBrush 对象。</returns>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only double, float, int and long are read. Null and any other numeric type, such as
        // decimal or short, become 0 and show grey.
        double speed = value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            _ => 0
        };

        var app = Avalonia.Application.Current;
        // The test is strictly greater than 0, so both 0 and negative speeds get
        // TextTertiaryBrush.
        var key = speed > 0 ? "PrimaryBrush" : "TextTertiaryBrush";
        if (app != null && app.TryGetResource(key, app.ActualThemeVariant, out var obj) && obj is IBrush brush)
            return brush;

        // 回退
        return speed > 0
            ? new SolidColorBrush(Color.FromRgb(37, 99, 235))
            : new SolidColorBrush(Color.FromRgb(156, 163, 175));
    }

    /// <summary>返回转换结果时触发的反向转换，未实现。</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
