/*
 * Builds a preview for a stored object. It takes metadata from the caller or the source and
 * reports an empty object as not_found. It then picks a kind from the extension, reading header
 * bytes only when the extension alone gives no answer. Text reads a window starting at the request
 * offset and decodes it as strict UTF-8, then GBK, then Latin1. Images within the size limits are
 * read whole and their dimensions parsed.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using S3Lite.Core.Models;

namespace S3Lite.Core.Preview;

public class PreviewService
{
    private readonly PreviewSettings _settings;

    public PreviewService(PreviewSettings? settings = null)
    {
        _settings = settings ?? new PreviewSettings();
    }

    /// <summary>
    /// Registers code-page encodings so `GetEncoding("GBK")` in DecodeText can resolve; if this
    /// fails, the GBK step is skipped and decoding falls to Latin1.
    /// </summary>
    static PreviewService()
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        catch { }
    }

    /// <summary>
    /// Zero or negative means "use the default": (0, 1024) gives 1024, while (4096, 1024) gives
    /// 4096.
    /// </summary>
    public static long NormalizeMaxBytes(long value, long defaultValue)
    {
        if (value <= 0)
            return defaultValue;

        return value;
    }

    public async Task<PreviewResult> PreviewAsync(IPreviewSource source, PreviewRequest request, ObjectMetadata? meta = null, System.Threading.CancellationToken ct = default)
    {
        meta ??= await source.GetMetadataAsync(request.Bucket, request.Key, ct);
        
        // Checked before any bytes are read, so a zero-length object gets the same not_found
        // result as a missing one.
        if (meta.Size == 0)
        {
             return new PreviewResult { Type = "not_found", Extension = request.Extension, Mime = request.Mime, TotalSize = 0 };
        }

        var kind = await DetectKind(source, request, ct);

        switch (kind)
        {
            case PreviewKind.Text:
                return await ReadTextAsync(source, request, meta.Size, ct);
            case PreviewKind.Image:
                // Oversized images are rejected from metadata alone, without downloading them.
                if (meta.Size > _settings.ImageMaxBytes)
                    return new PreviewResult { Type = "too_large", Extension = request.Extension, Mime = request.Mime, TotalSize = meta.Size, Size = 0 };
                return await ReadImageAsync(source, request, meta.Size, animated: false, ct);
            case PreviewKind.Gif:
                if (meta.Size > _settings.ImageMaxBytes)
                    return new PreviewResult { Type = "too_large", Extension = request.Extension, Mime = request.Mime, TotalSize = meta.Size, Size = 0 };
                // A GIF between GifMaxBytes and ImageMaxBytes is still read, but is returned as a
                // still "image" with Animated false.
                return await ReadImageAsync(source, request, meta.Size, animated: meta.Size <= _settings.GifMaxBytes, ct);
            case PreviewKind.Binary:
                return new PreviewResult { Type = "binary", Extension = request.Extension, Mime = request.Mime, TotalSize = meta.Size, Size = 0 };
            default:
                 return new PreviewResult { Type = "unsupported", Extension = request.Extension, Mime = request.Mime, TotalSize = meta.Size, Size = 0 };
        }
    }

    /// <summary>
    /// The second Detect call still receives the extension, now together with the header bytes.
    /// </summary>
    private static async Task<PreviewKind> DetectKind(IPreviewSource source, PreviewRequest request, System.Threading.CancellationToken ct)
    {
        var kind = PreviewKind.Unsupported;
        if (!string.IsNullOrEmpty(request.Extension))
        {
            kind = DetectByExtension(request.Extension);
            if (kind != PreviewKind.Unsupported)
                return kind;
        }

        // Header sniffing
        var header = await source.ReadBytesAsync(request.Bucket, request.Key, 512, 0, 512, ct);
        return PreviewTypeDetector.Detect(request.Extension, header);
    }

    private static PreviewKind DetectByExtension(string extension)
    {
         // Basic sniffing based on extension if we don't read bytes
         return PreviewTypeDetector.Detect(extension, null);
    }

    private static async Task<PreviewResult> ReadTextAsync(IPreviewSource source, PreviewRequest request, long totalSize, System.Threading.CancellationToken ct)
    {
        // Read 3 extra bytes to check for UTF-8 multi-byte chars split at boundary
        var extraBuffer = 3L;
        // Reads MaxBytes + 3 from the request offset. ValidBytes can include those extra bytes:
        // with MaxBytes 1024 on a 5000-byte ASCII object at offset 0, 1027 bytes decode and
        // NextOffset is 1027.
        var bytes = await source.ReadBytesAsync(request.Bucket, request.Key, request.MaxBytes + extraBuffer, request.Offset, request.MaxBytes + extraBuffer, ct);
        
        // Reading at or past the end gives empty, untruncated text.
        if (bytes.Length == 0)
        {
            return new PreviewResult
            {
                Type = "text",
                Extension = request.Extension,
                Mime = request.Mime,
                Size = 0,
                TotalSize = totalSize,
                Offset = request.Offset,
                Truncated = false,
                NextOffset = null,
                Text = ""
            };
        }

        // Decode - trim incomplete UTF-8 from end if any
        var decodeResult = DecodeText(bytes);
        var nextOffset = request.Offset + decodeResult.ValidBytes;
        // Truncated is true only while bytes remain after this window; NextOffset is null
        // otherwise.
        var truncated = nextOffset < totalSize;

        return new PreviewResult
        {
            Type = "text",
            Extension = request.Extension,
            Mime = request.Mime,
            Size = decodeResult.ValidBytes,
            TotalSize = totalSize,
            Offset = request.Offset,
            Truncated = truncated,
            NextOffset = truncated ? nextOffset : null,
            Text = decodeResult.Text
        };
    }

    private sealed record DecodeResult(string Text, int ValidBytes);

    private static DecodeResult DecodeText(byte[] bytes)
    {
        // UTF-8 continuation byte detection and skipping
        // We skip up to 2 leading continuation bytes (10xxxxxx)
        int startIdx = 0;
        // Skips stray continuation bytes left from a character split at the window start. With
        // bytes 0x80 0x80 0x41, startIdx becomes 2, but those bytes still count in ValidBytes.
        while (startIdx < bytes.Length && startIdx < 2 && (bytes[startIdx] & 0xC0) == 0x80)
        {
            startIdx++;
        }

        // Try UTF-8 (strict mode to detect errors)
        var strictUtf8 = new UTF8Encoding(false, true);
        try
        {
            return new DecodeResult(strictUtf8.GetString(bytes, startIdx, bytes.Length - startIdx), bytes.Length);
        }
        catch (DecoderFallbackException)
        {
            // Try trimming 1-3 bytes from the end to handle incomplete multi-byte sequences at chunk boundary
            for (int trim = 1; trim <= 3 && trim < bytes.Length - startIdx; trim++)
            {
                try
                {
                    var trimmedLen = bytes.Length - trim;
                    return new DecodeResult(strictUtf8.GetString(bytes, startIdx, trimmedLen - startIdx), trimmedLen);
                }
                catch (DecoderFallbackException)
                {
                    // Continue trying with more trimming
                }
            }
        }

        // Try GBK
        try
        {
            // The outer catch covers GetEncoding failing when no code-page provider is registered.
            var gbk = Encoding.GetEncoding("GBK");
            try
            {
                return new DecodeResult(gbk.GetString(bytes, startIdx, bytes.Length - startIdx), bytes.Length);
            }
            catch (DecoderFallbackException)
            {
                // Try trimming 1 byte from the end
                for (int trim = 1; trim <= 1 && trim < bytes.Length - startIdx; trim++)
                {
                    try
                    {
                        var trimmedLen = bytes.Length - trim;
                        return new DecodeResult(gbk.GetString(bytes, startIdx, trimmedLen - startIdx), trimmedLen);
                    }
                    catch (DecoderFallbackException)
                    {
                    }
                }
            }
        }
        catch
        {
            // GBK encoding not available
        }

        // Fallback to Latin1
        return new DecodeResult(Encoding.Latin1.GetString(bytes, startIdx, bytes.Length - startIdx), bytes.Length);
    }

    /// <summary>
    /// Ignores the request's Offset and MaxBytes. PreviewAsync bounds the read beforehand through
    /// ImageMaxBytes.
    /// </summary>
    private static async Task<PreviewResult> ReadImageAsync(IPreviewSource source, PreviewRequest request, long totalSize, bool animated, System.Threading.CancellationToken ct)
    {
        // Read whole file
        var bytes = await source.ReadBytesAsync(request.Bucket, request.Key, totalSize, 0, totalSize, ct);
        
        // Width and height come from ParseSize given the extension and the full bytes.
        var (width, height) = ImageHeaderParser.ParseSize(request.Extension, bytes);
        
        return new PreviewResult
        {
            Type = animated ? "gif" : "image",
            Extension = request.Extension,
            Mime = request.Mime,
            Size = bytes.Length,
            TotalSize = totalSize,
            Offset = 0,
            Truncated = false,
            NextOffset = null,
            Width = width,
            Height = height,
            Animated = animated,
            ImageBytes = bytes
        };
    }

}
