/*
 * Data shapes exchanged with the preview service: the request, object size and time, and one
 * result type shared by every preview kind, with text and image fields filled only for their kind.
 */
using System;
using System.Text.Json.Serialization;

namespace S3Lite.Core.Preview;

public class PreviewResult
{
    /// <summary>
    /// `Type` decides which of the later fields are meaningful.
    /// </summary>
    public required string Type { get; init; } // "text", "image", "gif", "binary", "not_found", "too_large", "unsupported"
    public string? Extension { get; init; }
    public string? Mime { get; init; }
    public long Size { get; init; }
    public long TotalSize { get; init; }
    public long Offset { get; init; }
    public bool Truncated { get; init; }
    /// <summary>
    /// Null once the text window reaches the end of the object.
    /// </summary>
    public long? NextOffset { get; init; }

    // Text
    public string? Text { get; init; }

    // Image
    public int? Width { get; init; }
    public int? Height { get; init; }
    public bool Animated { get; init; }
    public string? ImageUrl { get; init; }

    /// <summary>
    /// Raw image bytes stay out of JSON output; only the other fields are serialized.
    /// </summary>
    [JsonIgnore]
    public byte[]? ImageBytes { get; init; }
}

public record ObjectMetadata(long Size, DateTime? LastModified);

/// <summary>
/// Offset and MaxBytes are used only for text reads; images are always read whole.
/// </summary>
public record PreviewRequest(
    string Bucket,
    string Key,
    long Offset = 0,
    long MaxBytes = 1024,
    string? Extension = null,
    string? Mime = null
);
