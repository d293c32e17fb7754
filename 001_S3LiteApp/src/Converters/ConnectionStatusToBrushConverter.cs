/*
 * Maps a ConnectionStatus value to the colour of a connection status dot. It asks ThemeBrushes.Get
 * for a theme resource key and passes a hex fallback colour with each request. Bindings can share
 * the single static Instance, and the conversion only runs one way.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;
using S3Lite.App.Infrastructure;
using S3Lite.App.ViewModels;

namespace S3Lite.App.Converters;

/// <summary>
/// 连接状态指示点的颜色转换：
/// Disconnected → TextTertiaryBrush，Connecting → WarningBrush，Connected → SuccessBrush。
/// </summary>
public class ConnectionStatusToBrushConverter : IValueConverter
{
    public static readonly ConnectionStatusToBrushConverter Instance = new();

    private const string DisconnectedFallback = "#9ca3af"; // TextTertiaryBrush 灰
    private const string ConnectingFallback = "#f59e0b";   // WarningBrush 琥珀
    private const string ConnectedFallback = "#22c55e";    // SuccessBrush 绿

    /// <summary>将连接状态枚举值转换为对应的画笔颜色。</summary>
    /// <param name="value">输入值，应为 ConnectionStatus 枚举类型（Disconnected、Connecting 或 Connected）。</param>
    /// <param name="targetType">目标类型（忽略）。</param>
    /// <param name="parameter">转换参数（忽略）。</param>
    /// <param name="culture">区域设置（忽略）。</param>
    /// <returns>对应的 Avalonia IBrush 颜色对象，若输入无效则返回灰色画笔。</returns>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Null input, or a value that is not a ConnectionStatus, gets the same grey as
        // Disconnected, so the dot never ends up without a brush.
        if (value is not ConnectionStatus status)
            return ThemeBrushes.Get("TextTertiaryBrush", DisconnectedFallback);

        // The default arm covers Disconnected and any other enum value, so only Connecting and
        // Connected get their own colours.
        return status switch
        {
            ConnectionStatus.Connecting => ThemeBrushes.Get("WarningBrush", ConnectingFallback),
            ConnectionStatus.Connected => ThemeBrushes.Get("SuccessBrush", ConnectedFallback),
            _ => ThemeBrushes.Get("TextTertiaryBrush", DisconnectedFallback),
        };
    }

    /// <summary>反向转换未实现（只读绑定）。</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A binding that tries to write back through this converter gets this exception.
        throw new NotImplementedException();
    }
}
