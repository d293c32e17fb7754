using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace S3Lite.App.Converters;

/// <summary>
/// 将字符串类型的 IconKind 转换为对应文件图标的 StreamGeometry。
/// 输入: "folder" | "image" | "video" | "audio" | "code" | "document" | "archive" | "file"
/// </summary>
public class IconKindToGeometryConverter : IValueConverter
{
    /// <summary>将字符串图标类型转换为对应的 Geometry 资源。</summary>
    /// <param name="value">输入的图标类型字符串，应为 "folder"、"image"、"video"、"audio"、"code"、"document"、"archive" 或其他值。</param>
    /// <param name="targetType">目标类型（忽略）。</param>
    /// <param name="parameter">转换参数（忽略）。</param>
    /// <param name="culture">区域设置（忽略）。</param>
    /// <returns>对应的 Avalonia 资源 Geometry 对象，若输入不是有效字符串则返回 null。</returns>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A non-string or null input returns null, not the generic file icon.
        if (value is string kind)
        {
            var app = Avalonia.Application.Current;
            if (app == null) return null;

            // Matching is case-sensitive, and any unlisted kind falls back to IconFile.
            var key = kind switch
            {
                "folder" => "IconFolder",
                "image" => "IconImage",
                "video" => "IconVideo",
                "audio" => "IconAudio",
                "code" => "IconCode",
                "document" => "IconDocument",
                "archive" => "IconArchive",
                _ => "IconFile"
            };

            // Without a resource under that key the result is null; there is no built-in geometry
            // to fall back on.
            if (app.TryGetResource(key, null, out var res))
                return res;

            return null;
        }

        return null;
    }

    /// <summary>返回转换结果时触发的反向转换，未实现。</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
