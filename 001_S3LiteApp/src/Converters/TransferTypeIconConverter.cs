using System;
using Avalonia.Data.Converters;
using S3Lite.Core.Models;

namespace S3Lite.App.Converters;

/// <summary>
/// 传输类型转图标名称：Upload → IconUpload，Download → IconDownload。
/// </summary>
public class TransferTypeIconConverter : IValueConverter
{
    public static readonly TransferTypeIconConverter Instance = new();

    /// <summary>将 TransferType 枚举值转换为对应的资源图标：Upload 返回 IconUpload，Download 返回 IconDownload。</summary>
    /// <param name="value">输入值，应为 TransferType 枚举类型。</param>
    /// <param name="targetType">目标类型（忽略）。</param>
    /// <param name="parameter">转换参数（忽略）。</param>
    /// <param name="culture">区域设置（忽略）。</param>
    /// <returns>对应的 Avalonia 资源对象（图标资源），若输入无效则返回 null。</returns>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Without a running Application the result is always null, even for a valid TransferType.
        var app = Avalonia.Application.Current;
        if (app == null) return null;

        if (value is TransferType t)
        {
            // Every value that is not Upload, including undefined enum values, maps to
            // IconDownload.
            var key = t == TransferType.Upload ? "IconUpload" : "IconDownload";
            if (app.TryGetResource(key, null, out var res))
                return res;
        }

        return null;
    }

    /// <summary>返回转换结果时触发的反向转换，未实现。</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
