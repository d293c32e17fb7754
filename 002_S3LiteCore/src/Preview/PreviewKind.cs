/*
 * Engine kinds used to choose a preview, plus the string tags for preview results. PreviewTypes
 * also has too_large and not_found, which have no PreviewKind member.
 */
namespace S3Lite.Core.Preview;

/// <summary>预览引擎种类。</summary>
public enum PreviewKind
{
    /// <summary>文本预览。</summary>
    Text,

    /// <summary>静态图预览。</summary>
    Image,

    /// <summary>GIF 动图预览。</summary>
    Gif,

    /// <summary>二进制预览。</summary>
    Binary,

    /// <summary>不支持预览。</summary>
    Unsupported
}

public static class PreviewTypes
{
    public const string Text = "text";
    public const string Image = "image";
    public const string Gif = "gif";
    public const string TooLarge = "too_large";
    public const string Binary = "binary";
    public const string Unsupported = "unsupported";
    public const string NotFound = "not_found";
}
