/*
 * Describes one S3-compatible account: its endpoint, keys, region and connection options, along
 * with when it was created, updated and last connected. The two static helpers return read-only
 * lists ordered newest first. Clone copies every stored field, including Id.
 */
using S3Lite.Core.Models;

namespace S3Lite.Core.Models;

public class S3Account
{
    /// <summary>
    /// Each new instance gets a fresh GUID string. A copy has to assign Id explicitly, or it would
    /// receive a different identity.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string AccessKey { get; set; } = string.Empty;
    public string SecretKey { get; set; } = string.Empty;
    public string Region { get; set; } = "us-east-1";
    public bool ForcePathStyle { get; set; } = false;
    public bool SkipSslVerification { get; set; } = false;
    public string? ProxyUrl { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    [Newtonsoft.Json.JsonIgnore]
    public bool NeedsResecretKey { get => SecretKey == NEEDS_REKEY_MARKER; set { if (value) SecretKey = NEEDS_REKEY_MARKER; } }
    public DateTime? LastConnectedAt { get; set; }

    public const string NEEDS_REKEY_MARKER = "__NEEDS_REKEY__";

    public static IReadOnlyList<S3Account> SortByLastModifiedDesc(IEnumerable<S3Account> accounts)
        => accounts.OrderByDescending(a => a.UpdatedAt).ToList().AsReadOnly();

    public static IReadOnlyList<S3Account> SortByLastConnectedDesc(IEnumerable<S3Account> accounts)
        => accounts.OrderByDescending(a => a.LastConnectedAt ?? DateTime.MinValue).ToList().AsReadOnly();

    public S3Account Clone()
    {
        return new S3Account
        {
            Id = Id,
            Name = Name,
            Endpoint = Endpoint,
            AccessKey = AccessKey,
            SecretKey = SecretKey,
            Region = Region,
            ForcePathStyle = ForcePathStyle,
            SkipSslVerification = SkipSslVerification,
            ProxyUrl = ProxyUrl,
            CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt,
            LastConnectedAt = LastConnectedAt
        };
    }
}
