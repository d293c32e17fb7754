/*
 * Maps an icon-kind string to a fixed colour for file list icons. Unlike the theme-aware
 * converters, it returns static brushes with no resource lookup, so these colours stay the same in
 * every theme variant. There is no shared Instance field, so each use creates its own converter
 * object.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace S3Lite.App.Converters;

/// <summary>
/// 将字符串类型的 IconKind 转换为对应的图标画笔颜色。
/// </summary>
public class IconKindToBrushConverter : IValueConverter
{
    /// <summary>
    /// These brushes are static and created once, so every item of the same kind gets the same
    /// brush object.
    /// </summary>
    private static readonly SolidColorBrush FolderBrush = new(Color.FromRgb(37, 99, 235));    // PrimaryBrush blue
    private static readonly SolidColorBrush ImageBrush = new(Color.FromRgb(34, 197, 94));      // green
    private static readonly SolidColorBrush VideoBrush = new(Color.FromRgb(233, 30, 99));      // pink
    private static readonly SolidColorBrush AudioBrush = new(Color.FromRgb(0, 150, 136));     // teal
    private static readonly SolidColorBrush CodeBrush = new(Color.FromRgb(200, 135, 62));      // sandy gold
    private static readonly SolidColorBrush DocBrush = new(Color.FromRgb(59, 130, 246));       // blue
    private static readonly SolidColorBrush ArchiveBrush = new(Color.FromRgb(121, 85, 72));    // brown
    private static readonly SolidColorBrush FileBrush = new(Color.FromRgb(144, 164, 174));      // light gray

    /// <summary>将字符串图标类型转换为对应的画笔颜色。</summary>
    /// <param name="value">输入的图标类型字符串，应为 "folder"、"image"、"video"、"audio"、"code"、"document" 或 "archive"。</param>
    /// <param name="targetType">目标类型（忽略）。</param>
    /// <param name="parameter">转换参数（忽略）。</param>
    /// <param name="culture">区域设置（忽略）。</param>
    /// <returns>对应的 IBrush 颜色对象，若输入不是有效字符串或类型不匹配则返回默认颜色。</returns>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // The match is exact and case-sensitive. For example, "Folder" or "image " does not match
        // and falls through to FileBrush.
        if (value is string kind)
        {
            // "file" has no arm of its own; it reaches FileBrush through the default case, as
            // every unlisted string does.
            return kind switch
            {
                "folder" => FolderBrush,
                "image" => ImageBrush,
                "video" => VideoBrush,
                "audio" => AudioBrush,
                "code" => CodeBrush,
                "document" => DocBrush,
                "archive" => ArchiveBrush,
                _ => FileBrush
            };
        }

        // Null and non-string values also get FileBrush, so this method never returns null.
        return FileBrush;
    }

    /// <summary>返回转换结果时触发的反向转换，未实现。</summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only one-way bindings are supported; a write-back hits this exception.
        throw new NotImplementedException();
    }
}
