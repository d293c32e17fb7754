using System;
using Avalonia.Data.Converters;
using Avalonia.Media;
using S3Lite.Core.Models;

namespace S3Lite.App.Converters;

/// <summary>
/// 传输类型转浅色背景画刷：Upload → 浅绿 #E9F7EF，Download → 浅蓝 #E8F0FE。
/// </summary>
public class TransferTypeToSurfaceBrushConverter : IValueConverter
{
    public static readonly TransferTypeToSurfaceBrushConverter Instance = new();

    /// <summary>
    /// Fixed pale colours with no theme lookup, shared by every binding.
    /// </summary>
    private static readonly SolidColorBrush UploadSurface = new(Color.FromRgb(233, 247, 239));
    private static readonly SolidColorBrush DownloadSurface = new(Color.FromRgb(232, 240, 254));

    /// <summary>将 TransferType 枚举值转换为对应的浅色背景画笔：Upload 返回浅绿色，Download 返回浅蓝色。</summary>
    /// <param name="value">输入值，应为 TransferType 枚举类型（Upload 或 Download）。</param>
    /// <param name="targetType">目标类型（忽略）。</param>
    /// <param name="parameter">转换参数（忽略）。</param>
    /// <param name="culture">区域设置（忽略）。</param>
    /// <returns>对应的 IBrush 浅色背景对象，输入无效时返回蓝色背景。</returns>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Any non-Upload value, and any non-enum input, gets the blue surface.
        if (value is TransferType t)
            return t == TransferType.Upload ? UploadSurface : DownloadSurface;

        return DownloadSurface;
    }

    /// <summary>返回转换结果时触发的反向转换，未实现。</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
