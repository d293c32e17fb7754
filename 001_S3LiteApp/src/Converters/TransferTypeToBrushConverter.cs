using System;
using Avalonia.Data.Converters;
using Avalonia.Media;
using S3Lite.Core.Models;

namespace S3Lite.App.Converters;

/// <summary>
/// 传输类型转画刷：Upload → 绿色，Download → 蓝色。
/// </summary>
public class TransferTypeToBrushConverter : IValueConverter
{
    public static readonly TransferTypeToBrushConverter Instance = new();

    /// <summary>
    /// These brushes are fixed colours, not theme resources, so they do not follow a theme change;
    /// one instance is shared by every binding.
    /// </summary>
    private static readonly SolidColorBrush UploadBrush = new(Color.FromRgb(34, 197, 94));
    private static readonly SolidColorBrush DownloadBrush = new(Color.FromRgb(59, 130, 246));

    /// <summary>将 TransferType 枚举值转换为对应的画笔颜色：Upload 返回绿色，Download 返回蓝色。</summary>
    /// <param name="value">输入值，应为 TransferType 枚举类型（Upload 或 Download）。</param>
    /// <param name="targetType">目标类型（忽略）。</param>
    /// <param name="parameter">转换参数（忽略）。</param>
    /// <param name="culture">区域设置（忽略）。</param>
    /// <returns>对应的 IBrush 颜色对象，输入无效时返回蓝色。</returns>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Any value that is not Upload, including undefined enum values, gets the download colour.
        if (value is TransferType t)
            return t == TransferType.Upload ? UploadBrush : DownloadBrush;

        // Null or a non-TransferType input also gets the download colour.
        return DownloadBrush;
    }

    /// <summary>返回转换结果时触发的反向转换，未实现。</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
