/*
 * Decides how a file is previewed: as text, image, GIF, binary or unsupported. Detect first looks
 * up the extension in fixed case-insensitive sets. Only when the extension is null, empty or
 * unlisted does it sniff the head bytes: known magic prefixes first, then a strict UTF-8 and
 * control-character test, then a control-byte ratio that decides binary. The UTF-8 check is built
 * around a head of up to SniffBytes bytes.
 */
namespace S3Lite.Core.Preview;

/// <summary>
/// 类型判定:扩展名优先,Magic byte sniff 兜底。
/// </summary>
public static class PreviewTypeDetector
{
    /// <summary>
    /// 读取原始字节里头部最多 512 字节用于类型嗅探。
    /// </summary>
    public const int SniffBytes  = 512;

    private const string IcoExtension = "ico";

    /// <summary>
    /// The entries carry no leading dot, so ".txt" matches none of the sets and falls through to
    /// sniffing. "JSON" does match, because the comparison ignores case.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "txt", "log", "md", "csv", "ini", "conf", "cfg", "properties", "env", "gitignore", "dockerignore",
        "json", "jsonl", "yaml", "yml", "xml", "toml", "sql",
        "cs", "java", "py", "js", "ts", "go", "rb", "php", "c", "h", "cpp", "hpp", "rs", "kt", "swift",
        "html", "css", "scss", "sh", "bat", "cmd", "ps1", "vue", "gradle", "sln", "csproj"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "png", "jpg", "jpeg", "webp", "bmp"
    };

    private static readonly byte[] PngMagic  = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    private static readonly byte[] JpegMagic = { 0xFF, 0xD8, 0xFF };
    private static readonly byte[] GifMagic  = { 0x47, 0x49, 0x46, 0x38 };
    private static readonly byte[] ZipMagic  = { 0x50, 0x4B, 0x03, 0x04 };
    private static readonly byte[] IcoMagic  = { 0x00, 0x00, 0x01, 0x00 };

    private static readonly HashSet<string> BinaryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "exe", "dll", "so", "dylib", "bin", "iso", "img", "deb", "rpm"
    };

    /// <summary>
    /// A listed extension decides the result on its own, and the content is never examined. For
    /// example, "log" gives Text, "ico" gives Image, and "pdf" (unlisted) is sniffed.
    /// </summary>
    public static PreviewKind Detect(string? extension, byte[]? headBytes)
    {
        if (!string.IsNullOrEmpty(extension))
        {
            if (TextExtensions.Contains(extension))    return PreviewKind.Text;
            if (ImageExtensions.Contains(extension))   return PreviewKind.Image;
            if (extension.Equals("gif", StringComparison.OrdinalIgnoreCase)) return PreviewKind.Gif;
            if (extension.Equals(IcoExtension, StringComparison.OrdinalIgnoreCase)) return PreviewKind.Image;   // ICO: 静态小图，直接 decode
            if (BinaryExtensions.Contains(extension))  return PreviewKind.Binary;
        }

        return Sniff(headBytes);
    }

    private static PreviewKind Sniff(byte[]? head)
    {
        // With no bytes there is nothing to sniff, so the result is Unsupported rather than a
        // guess.
        if (head is null || head.Length == 0) return PreviewKind.Unsupported;

        // PNG / JPEG / GIF / ICO
        if (StartsWith(head, PngMagic))  return PreviewKind.Image;
        // JPEG is recognised by its three-byte prefix alone.
        if (StartsWith(head, JpegMagic)) return PreviewKind.Image;
        if (StartsWith(head, GifMagic))  return PreviewKind.Gif;
        if (StartsWith(head, IcoMagic))  return PreviewKind.Image;

        // ZIP and typical compressed archives
        if (StartsWith(head, ZipMagic))  return PreviewKind.Binary;

        // 先做 UTF-8 校验与控制字符占比判断是否为文本
        if (IsLikelyText(head)) return PreviewKind.Text;

        // 非文本时，控制字符占比达到 10% 判为二进制
        int controlCount = 0;
        foreach (var b in head)
        {
            // This counts the same control bytes as IsLikelyText, namely 0x00–0x08 and 0x0E–0x1F.
            if (b < 0x09) controlCount++;
            else if (b > 0x0D && b < 0x20) controlCount++;
        }
        // The threshold uses integer division: a 512-byte head needs 51 control bytes. A head that
        // was valid UTF-8 but failed the text test always meets this threshold. So Unsupported is
        // reached only by invalid UTF-8 with few control bytes, such as 20 out of 512.
        if (controlCount >= head.Length / 10) return PreviewKind.Binary;

        return PreviewKind.Unsupported;
    }

    private static bool StartsWith(byte[] data, byte[] magic)
    {
        // A head shorter than the signature can never match it.
        if (data.Length < magic.Length) return false;
        for (int i = 0; i < magic.Length; i++) if (data[i] != magic[i]) return false;
        return true;
    }

    /// <summary>
    /// These use the same sets as Detect, and null or empty input returns false.
    /// </summary>
    public static bool IsTextExtension(string? ext)       => !string.IsNullOrEmpty(ext) && TextExtensions.Contains(ext);

    public static bool IsImageOrGifExtension(string? ext) => !string.IsNullOrEmpty(ext)
                                                             && (ImageExtensions.Contains(ext)
                                                                 || ext.Equals("gif", StringComparison.OrdinalIgnoreCase)
                                                                 || ext.Equals(IcoExtension, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 类文本启发：先要求内容是合法 UTF-8，再逐字节统计 C0 控制字符（排除 HT/LF/VT/FF/CR），
    /// 控制字符占比低于 10% 判为文本。
    /// </summary>
    private static bool IsLikelyText(byte[] data)
    {
        // 构造严格的 UTF-8 解码器，遇到非法字节直接判非文本
        var utf8 = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                                                throwOnInvalidBytes: true);
        try
        {
            // Without a flush, a multi-byte character cut off at the end of the 512-byte sniff window
            // is held back instead of throwing, so such text is still judged as text.
            _ = utf8.GetDecoder().GetCharCount(data, 0, data.Length, flush: false);
        }
        catch (System.Text.DecoderFallbackException)
        {
            return false;   // 非合法 UTF-8，大概率是二进制
        }

        // 即便合法 UTF-8，如果散布大量控制字符，仍判非文本
        int controlCount = 0;
        foreach (var b in data)
        {
            if (b < 0x09) { controlCount++; continue; }                  // 不含 HT(0x09)/LF(0x0A)/VT(0x0B)/FF(0x0C)/CR(0x0D)
            if (b >= 0x0E && b <= 0x1F) { controlCount++; continue; }
        }
        // Checking controlCount == 0 keeps short input working, because under 10 bytes the
        // threshold is 0. For example, 5 clean bytes count as text, while 5 bytes with one control
        // byte do not. For 512 bytes, 50 control bytes still count as text and 51 do not.
        return controlCount == 0 || controlCount < data.Length / 10;
    }
}
