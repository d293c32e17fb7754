/*
 * Talks to an S3-compatible service in virtual-hosted style. Each bucket operation goes to a host
 * built from the bucket name plus the endpoint, with only the encoded key in the path, while
 * bucket listing goes to the account's base endpoint. Public operations build a path and a
 * canonical query string, then pass through SendBucketRequestAsync, either directly or via
 * SendSignedRequestAsync, which signs with SigV4 using the region for that bucket and sends. When
 * an error body names a PermanentRedirect or TemporaryRedirect endpoint, the bucket's endpoint and
 * inferred region are stored in a shared concurrent cache, and a request is sent once more unless
 * it carries content and is not GET or HEAD. Later calls and presigned URLs use that cached
 * location. Downloads go to a temporary file that survives failures, so a later call can resume
 * with a Range request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using S3Lite.Core.Exceptions;
using S3Lite.Core.Models;
using S3Lite.Core.Preview;
using Serilog;

namespace S3Lite.Core.Services;

/// <summary>
/// S3 协议客户端（虚拟主机风格 / Virtual-Hosted Style）。
///
/// 1. **服务性请求**：<c>GET /</c>（ListAllBuckets）直接走 base endpoint。
/// 2. **桶级请求**：每条 URI 路径都只包含对象 Key，Bucket 名作为 Host 前缀。
///
/// 重定向处理：当错误体中返回 PermanentRedirect / TemporaryRedirect 及 `Endpoint` 时，
/// 本客户端会把该 bucket 的 endpoint 缓存下来，后续请求优先走缓存。
/// 不带请求体的请求（以及 GET/HEAD）会自动重试一次。
/// </summary>
internal class VirtualHostedS3Client : IDisposable
{
    /// <summary>
    /// Credentials used in every SigV4 signature: the access key appears in the Credential scope
    /// and the secret key seeds the derived signing key.
    /// </summary>
    private readonly string _accessKey;
    private readonly string _secretKey;
    /// <summary>账户配置的初始 region，仅用于尚未缓存 bucket 级 region 的请求（如 ListAllBuckets）。</summary>
    private readonly string _accountRegion;
    /// <summary>账户配置的初始 endpoint，作为 bucket 级缓存的 fallback。</summary>
    private readonly string _baseEndpoint;
    /// <summary>
    /// Service name placed in the signing scope and in the key derivation; the constructor defaults
    /// it to "oss".
    /// </summary>
    private readonly string _service;
    /// <summary>协议方案："http"（内网自建）或 "https"（默认）。</summary>
    private readonly string _scheme;
    /// <summary>
    /// Shared by all requests; whether Dispose releases it depends on _disposeHttpClient.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly bool _disposeHttpClient;
    /// <summary>
    /// Set by Dispose so that a second call does nothing.
    /// </summary>
    private bool _disposed;

    /// <summary>每个 bucket 当前解析出的真实 endpoint + region。</summary>
    private readonly ConcurrentDictionary<string, BucketLocation> _bucketLocations =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Aliyun endpoint 解析：oss-cn-hangzhou.aliyuncs.com</summary>
    private static readonly Regex AliyunEndpointPattern = new(
        @"^oss-([a-z0-9-]+?)(?:-internal)?\.aliyuncs\.com$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>AWS endpoint 解析：s3.us-west-2.amazonaws.com / s3-eu-west-1.amazonaws.com</summary>
    private static readonly Regex AwsEndpointPattern = new(
        @"^s3[.-](?:dualstack\.)?([a-z0-9-]+)\.amazonaws\.com(?:\.cn)?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>单个 bucket 解析出的真实 endpoint + region。</summary>
    private readonly record struct BucketLocation(string Endpoint, string Region);

    /// <summary>
    /// region and baseEndpoint are the fallback location for any bucket not yet in the redirect
    /// cache, and the only location ListBucketsAsync uses. isHttp switches every built URL,
    /// presigned ones included, to plain http.
    /// </summary>
    public VirtualHostedS3Client(string accessKey, string secretKey, string region, string baseEndpoint, string service = "oss", HttpClient? httpClient = null, bool disposeHttpClient = true, bool isHttp = false)
    {
        _accessKey = accessKey;
        _secretKey = secretKey;
        _accountRegion = region;
        _baseEndpoint = baseEndpoint;
        _service = service;
        _scheme = isHttp ? "http" : "https";
        _httpClient = httpClient ?? new HttpClient();
        // Only a client created here is ever disposed: a caller-supplied HttpClient leaves this
        // false even when disposeHttpClient is true.
        _disposeHttpClient = disposeHttpClient && httpClient == null;
    }

    // ===================================================================
    // 公开 API
    // ===================================================================

    public async Task<List<S3Bucket>> ListBucketsAsync(CancellationToken ct = default)
    {
        // Service-level call to the base endpoint with no bucket host and no redirect handling; a
        // non-2xx status throws from ReadBodyOrThrowAsync before any parsing.
        var xml = await SendServiceRequestAsync("GET", "/", "", ct);
        var doc = XDocument.Parse(xml);
        // The root's namespace is reused for every lookup, so namespaced and plain XML both match;
        // with no root it falls back to no namespace.
        var ns = doc.Root?.Name.Namespace ?? XNamespace.None;

        // Each Bucket element becomes one entry; a missing Name yields an empty string and an
        // unparseable CreationDate yields null rather than failing the list.
        return doc.Descendants(ns + "Bucket")
            .Select(b => new S3Bucket
            {
                Name = b.Element(ns + "Name")?.Value ?? "",
                CreationDate = DateTime.TryParse(
                        b.Element(ns + "CreationDate")?.Value ?? "", CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var dt)
                    ? dt : (DateTime?)null
            })
            .ToList();
    }

    /// <summary>
    /// Returns one listing page of at most 1000 entries under the prefix, without following a
    /// continuation token. With the default "/" delimiter, deeper keys collapse into
    /// CommonPrefixes, which come back as folder items.
    /// </summary>
    public async Task<List<S3ObjectItem>> ListObjectsAsync(
        string bucketName,
        string? prefix = null,
        string? delimiter = "/",
        CancellationToken ct = default)
    {
        // 构建排序后的查询字符串；该字符串同时用于签名和最终的 GET，三方必须一致。
        var queryString = BuildCanonicalQueryString(
            ("list-type", "2"),
            ("max-keys", "1000"),
            string.IsNullOrEmpty(prefix) ? null : ("prefix", prefix),
            string.IsNullOrEmpty(delimiter) ? null : ("delimiter", delimiter));

        // ListObjects 走桶级 host：GET / + Host: bucket.endpoint
        var xml = await SendSignedRequestAsync("GET", bucketName, "/", queryString, ct);
        var items = new List<S3ObjectItem>();
        var doc = XDocument.Parse(xml);
        var ns = doc.Root?.Name.Namespace ?? XNamespace.None;

        // Folder entries: e.g. prefix "docs/reports/" trims to "docs/reports" and displays as
        // "reports"; Size is fixed at 0.
        foreach (var commonPrefix in doc.Descendants(ns + "CommonPrefixes"))
        {
            var pfx = commonPrefix.Element(ns + "Prefix")?.Value ?? "";
            var displayName = pfx.TrimEnd('/').Split('/').Last();
            items.Add(new S3ObjectItem { Key = pfx, Name = displayName, IsFolder = true, Size = 0 });
        }

        foreach (var content in doc.Descendants(ns + "Contents"))
        {
            var key = content.Element(ns + "Key")?.Value ?? "";
            // Skips the marker object whose key equals the listed prefix, such as "docs/" when
            // listing "docs/", so a folder does not list itself.
            if (key == prefix)
                continue;

            var lastModified = content.Element(ns + "LastModified")?.Value ?? "";
            var sizeStr = content.Element(ns + "Size")?.Value ?? "0";
            // ETag values arrive wrapped in double quotes; they are stripped here.
            var etag = content.Element(ns + "ETag")?.Value?.Trim('"');

            // Display name is the last path segment, e.g. "a/b/c.txt" gives "c.txt"; an empty key
            // gives an empty name.
            var displayName = key.TrimEnd('/').Split('/').Last();

            items.Add(new S3ObjectItem
            {
                Key = key,
                Name = displayName,
                IsFolder = false,
                Size = long.TryParse(sizeStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var s) ? s : 0,
                LastModified = DateTime.TryParse(
                        lastModified, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var dt)
                    ? dt : (DateTime?)null,
                ETag = etag
            });
        }

        // false sorts before true, so negating IsFolder puts folders first; within each group
        // names sort with the default string comparer.
        return items
            .OrderBy(i => !i.IsFolder)   // 文件夹置顶
            .ThenBy(i => i.Name)
            .ToList();
    }

    /// <summary>
    /// Pages through the whole prefix, following NextContinuationToken until a response has none,
    /// and returns raw keys only. No delimiter is sent, so nested keys are all included.
    /// </summary>
    public async Task<List<string>> ListAllObjectKeysAsync(string bucketName, string prefix, CancellationToken ct = default)
    {
        var allKeys = new List<string>();
        string? continuationToken = null;

        do
        {
            // Rebuilt for each page, so only the previous page's token is sent, never an
            // accumulated list.
            var parameters = new List<(string, string)?>
            {
                ("list-type", "2"),
                ("max-keys", "1000")
            };

            if (!string.IsNullOrEmpty(prefix))
                parameters.Add(("prefix", prefix));

            if (continuationToken != null)
                parameters.Add(("continuation-token", continuationToken));

            // The same canonical string feeds both the signature and the URL, so the two stay
            // identical; a token with reserved characters is escaped once here.
            var queryString = BuildCanonicalQueryString(parameters.ToArray());

            var xml = await SendSignedRequestAsync("GET", bucketName, "/", queryString, ct);

            var doc = XDocument.Parse(xml);
            var ns = doc.Root?.Name.Namespace ?? XNamespace.None;

            // Every element named Key in the page is collected; with no delimiter these are the
            // object keys under Contents.
            foreach (var keyElement in doc.Descendants(ns + "Key"))
                allKeys.Add(keyElement.Value);

            // Absent on the last page, which ends the loop.
            continuationToken = doc.Descendants(ns + "NextContinuationToken").FirstOrDefault()?.Value;
        } while (continuationToken != null);

        return allKeys;
    }

    /// <summary>
    /// Streams the file as a single PUT with an unsigned payload, so the file is never hashed
    /// before sending. Progress is reported once, after the request finishes, with transferred
    /// equal to total.
    /// </summary>
    public async Task UploadFileAsync(string bucketName, string key, string localPath,
        IProgress<TransferProgress>? progress = null, CancellationToken ct = default,
        TransferRateLimiter? throttler = null)
    {
        var encodedKey = EncodeKeyForPath(key);
        var requestUri = "/" + encodedKey;

        var fileInfo = new FileInfo(localPath);
        // Length is read up front and set as Content-Length, so the body is sent with a fixed
        // length; a missing file throws here.
        var totalBytes = fileInfo.Length;

        // Content type comes only from the extension, lowered first, e.g. "Photo.JPG" maps to
        // image/jpeg and anything unlisted to application/octet-stream.
        var contentType = Path.GetExtension(localPath).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html",
            ".css" => "text/css",
            ".js" => "application/javascript",
            ".json" => "application/json",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".ico" => "image/x-icon",
            ".pdf" => "application/pdf",
            ".xml" => "application/xml",
            ".txt" => "text/plain",
            _ => "application/octet-stream"
        };

        using var fileStream = File.OpenRead(localPath);
        Stream bodyStream = fileStream;
        // Throttling applies only when a limiter with a positive limit is given; otherwise the
        // file stream is read directly.
        if (throttler != null && throttler.LimitBytesPerSecond > 0)
            bodyStream = new ThrottledReadStream(fileStream, throttler, ct);

        using var content = new StreamContent(bodyStream);
        content.Headers.ContentLength = totalBytes;
        // The content type is also signed in AddV4Headers, so it must be set before the request is
        // passed on for signing.
        if (!string.IsNullOrEmpty(contentType))
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        // A PUT with a body is not replayed on redirect, so a redirect here surfaces as an
        // S3OperationException; other non-2xx replies throw from ReadBodyOrThrowAsync.
        await SendSignedRequestAsync("PUT", bucketName, requestUri, "", ct, content, "UNSIGNED-PAYLOAD");

        progress?.Report(new TransferProgress
        {
            TransferredBytes = totalBytes,
            TotalBytes = totalBytes
        });
    }

    /// <summary>
    /// Same single-PUT path as UploadFileAsync but from memory, with no throttling or progress.
    /// </summary>
    public async Task PutBytesAsync(string bucketName, string key, byte[] data,
        string contentType = "application/octet-stream", CancellationToken ct = default)
    {
        var encodedKey = EncodeKeyForPath(key);
        var requestUri = "/" + encodedKey;

        using var ms = new MemoryStream(data);
        using var content = new StreamContent(ms);
        content.Headers.ContentLength = data.Length;
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        await SendSignedRequestAsync("PUT", bucketName, requestUri, "", ct, content, "UNSIGNED-PAYLOAD");
    }

    /// <summary>
    /// Writes into localPath plus ".s3lite_tmp" and moves it into place only after the whole body
    /// is written. With a positive resumeOffset it requests the remaining bytes with an open-ended
    /// Range and appends to the existing temp file when the server answers 206.
    /// </summary>
    public async Task DownloadFileAsync(string bucketName, string key, string localPath,
        IProgress<TransferProgress>? progress = null, CancellationToken ct = default,
        long resumeOffset = 0, TransferRateLimiter? throttler = null)
    {
        var encodedKey = EncodeKeyForPath(key);
        var requestUri = "/" + encodedKey;
        long? totalBytes = null;

        // 推断文件大小：走桶级 HEAD；失败就保持为 null，
        // 之后用 GET 响应的 Content-Length 补上。
        try
        {
            // Size probe: any failure, thrown exception included, leaves totalBytes null so the
            // GET's Content-Length is used instead.
            using var headResp = await SendBucketRequestAsync("HEAD", bucketName, requestUri, "",
                host => NewRequest("HEAD", host, requestUri, null, null), null,
                HttpCompletionOption.ResponseContentRead, ct);
            if (headResp.IsSuccessStatusCode)
                totalBytes = headResp.Content.Headers.ContentLength;
        }
        catch
        {
            // 忽略
        }

        var requestedResume = resumeOffset > 0;
        using var response = await SendBucketRequestAsync("GET", bucketName, requestUri, "",
            host =>
            {
                // 断点续传：带上 Range 头请求剩余部分
                var request = NewRequest("GET", host, requestUri, null, null);
                // Sends an open-ended range starting at resumeOffset; it is set inside the factory
                // so a redirect retry carries the same header.
                if (requestedResume)
                    request.Headers.Range = new RangeHeaderValue(resumeOffset, null);
                return request;
            }, null, HttpCompletionOption.ResponseHeadersRead, ct);

        // Any non-2xx after a possible redirect retry throws here, before the temp file is
        // touched.
        if (!response.IsSuccessStatusCode)
        {
            throw new S3OperationException(
                $"下载失败: HTTP {(int)response.StatusCode}",
                suggestedAction: "请检查文件路径和访问权限",
                httpStatusCode: (int)response.StatusCode);
        }

        // A zero or missing size from HEAD falls back to the GET header, which may also be absent,
        // leaving progress TotalBytes at 0.
        if (totalBytes is null or 0)
            totalBytes = response.Content.Headers.ContentLength;

        var dir = Path.GetDirectoryName(localPath);
        // A bare file name has no directory part and skips directory creation.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var tempPath = localPath + ".s3lite_tmp";

        // resumeOffset > 0 且不是 206 PartialContent => 服务端没给部分内容，该次下载视为全新。
        var partialContent = requestedResume && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
        // Only a 206 reply to a requested range keeps the offset; e.g. resumeOffset 5000 answered
        // with 200 gives appendOffset 0 and the file is rewritten from the start.
        var appendOffset = partialContent ? resumeOffset : 0;
        if (requestedResume && appendOffset == 0)
        {
            Log.Warning("服务端未响应 Range (HTTP 200 全量), 下载重新开始: {Key}", key);
            // Deleting the stale temp file is best effort; File.Create below truncates a leftover
            // file anyway.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }

        try
        {
            // Resume opens the existing temp file without truncation; a fresh download uses
            // File.Create, which empties any leftover temp file.
            await using (var fileStream = appendOffset > 0
                ? new FileStream(tempPath, FileMode.OpenOrCreate, FileAccess.Write)
                : File.Create(tempPath))
            {
                if (appendOffset > 0)
                {
                    // The range sent starts at appendOffset, so the bytes go there. A temp file
                    // longer than that is cut back to it; a shorter one lacks bytes this response
                    // cannot fill, so the download fails and keeps the file for a retry to resume.
                    if (fileStream.Length < appendOffset)
                        throw new S3OperationException(
                            $"断点续传失败: 临时文件只有 {fileStream.Length} 字节, 少于续传位置 {appendOffset}",
                            suggestedAction: "请重试下载");
                    // e.g. appendOffset 5000 with a 6000-byte temp file drops the last 1000 bytes
                    // before writing continues at byte 5000.
                    fileStream.SetLength(appendOffset);
                    fileStream.Seek(appendOffset, SeekOrigin.Begin);
                }

                // Counting starts at the offset so progress covers the whole file, not only this
                // response.
                var transferredBytes = appendOffset;
                await using var responseStream = await response.Content.ReadAsStreamAsync(ct);
                // With a limit, each read is sized by the limiter so one read stays within one
                // throttling slice; otherwise reads are 81920 bytes.
                var slice = throttler != null && throttler.LimitBytesPerSecond > 0
                    ? TransferRateLimiter.SliceBytesForLimit(throttler.LimitBytesPerSecond)
                    : 81920;
                // The buffer is at least 4096 bytes and never smaller than slice, so reading slice
                // bytes always fits.
                var buffer = new byte[Math.Max(slice, 4096)];
                int bytesRead;
                while ((bytesRead = await responseStream.ReadAsync(buffer.AsMemory(0, slice), ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    transferredBytes += bytesRead;
                    progress?.Report(new TransferProgress
                    {
                        TransferredBytes = transferredBytes,
                        TotalBytes = totalBytes ?? 0
                    });

                    // The limiter is told about each chunk after it is written and before the next
                    // read.
                    throttler?.Throttle(bytesRead, ct);
                }
            }
        }
        catch
        {
            // 不删除 .s3lite_tmp，保留它以便后续断点续传
            throw;
        }

        var targetPath = localPath;
        // Runs only after the block above has closed the temp file; overwrite replaces an existing
        // target.
        File.Move(tempPath, targetPath, overwrite: true);
    }

    /// <summary>
    /// Server-side copy: a PUT to the destination with an x-amz-copy-source header and no body, so
    /// a redirect on the destination can be retried. Only the status code decides failure; the
    /// error body is not parsed.
    /// </summary>
    public async Task CopyObjectAsync(string sourceBucket, string sourceKey, string destBucket, string destKey, CancellationToken ct = default)
    {
        var encodedDestKey = EncodeKeyForPath(destKey);
        var requestUri = "/" + encodedDestKey;
        // The source key is escaped as one piece, so its '/' characters become %2F; e.g. bucket
        // "src" and key "a/b.txt" give "/src/a%2Fb.txt".
        var copySource = "/" + sourceBucket + "/" + Uri.EscapeDataString(sourceKey);

        using var response = await SendBucketRequestAsync("PUT", destBucket, requestUri, "",
            host =>
            {
                var request = NewRequest("PUT", host, requestUri, null, null);
                // Not part of the signed set, which holds only host, content hash, date and
                // content type.
                request.Headers.TryAddWithoutValidation(
                    "x-amz-copy-source",
                    copySource);
                return request;
            },
            completionOption: HttpCompletionOption.ResponseContentRead, ct: ct);

        if (!response.IsSuccessStatusCode)
        {
            throw new S3OperationException(
                $"复制失败: HTTP {(int)response.StatusCode}",
                suggestedAction: "请检查源对象存在性和目标路径权限",
                httpStatusCode: (int)response.StatusCode);
        }
    }

    /// <summary>
    /// Any non-2xx status, 403 included, yields false; network failures or cancellation still
    /// throw.
    /// </summary>
    public async Task<bool> ObjectExistsAsync(string bucketName, string key, CancellationToken ct = default)
    {
        var encodedKey = EncodeKeyForPath(key);
        var requestUri = "/" + encodedKey;

        using var response = await SendBucketRequestAsync("HEAD", bucketName, requestUri, "",
            host => NewRequest("HEAD", host, requestUri, null, null), null,
            HttpCompletionOption.ResponseContentRead, ct);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Reads size and last-modified time from a HEAD; a missing object or any non-2xx returns size
    /// 0 and no date instead of throwing.
    /// </summary>
    public async Task<ObjectMetadata> GetMetadataAsync(string bucketName, string key, CancellationToken ct = default)
    {
        var encodedKey = EncodeKeyForPath(key);
        var uri = "/" + encodedKey;
        using var resp = await SendBucketRequestAsync("HEAD", bucketName, uri, "",
            host => NewRequest("HEAD", host, uri, null, null), null,
            HttpCompletionOption.ResponseContentRead, ct);

        if (!resp.IsSuccessStatusCode)
        {
            return new ObjectMetadata(0L, null);
        }

        var length = resp.Content.Headers.ContentLength ?? 0L;
        DateTime? lastModified = null;
        if (resp.Content.Headers.LastModified is { } lm)
        {
            // Converted to UTC so callers get the same kind whatever offset the header carried.
            lastModified = lm.UtcDateTime;
        }

        return new ObjectMetadata(length, lastModified);
    }

    /// <summary>
    /// Convenience overload that always passes CancellationToken.None.
    /// </summary>
    public async Task<bool> ObjectExistsAsync(string bucketName, string key)
    {
        return await ObjectExistsAsync(bucketName, key, CancellationToken.None);
    }

    /// <summary>
    /// Bodiless DELETE, so a redirect is retried; non-2xx replies throw through
    /// ReadBodyOrThrowAsync.
    /// </summary>
    public async Task DeleteObjectAsync(string bucketName, string key, CancellationToken ct = default)
    {
        var encodedKey = EncodeKeyForPath(key);
        var requestUri = "/" + encodedKey;
        await SendSignedRequestAsync("DELETE", bucketName, requestUri, "", ct);
    }

    /// <summary>
    /// Returns at most maxBytes, optionally from a range built by ApplyRangeHeader; with neither
    /// offset nor length the whole object is fetched and cut afterwards.
    /// </summary>
    public async Task<byte[]> ReadObjectBytesAsync(string bucketName, string key, long maxBytes = 1048576,
                                                   long? offset = null, long? length = null,
                                                   CancellationToken ct = default)
    {
        var encodedKey = EncodeKeyForPath(key);
        var requestUri = "/" + encodedKey;

        using var response = await SendBucketRequestAsync("GET", bucketName, requestUri, "",
            host =>
            {
                var request = NewRequest("GET", host, requestUri, null, null);
                ApplyRangeHeader(request, maxBytes, offset, length);
                return request;
            }, null, HttpCompletionOption.ResponseHeadersRead, ct);

        // Ranged replies arrive as 206 and pass; any other non-2xx throws with its status code.
        if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
        {
            throw new S3OperationException(
                $"读取失败: HTTP {(int)response.StatusCode}",
                suggestedAction: "请检查对象是否存在及访问权限",
                httpStatusCode: (int)response.StatusCode);
        }

        await using var responseStream = await response.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        // The whole response is buffered before the size limit applies, so a server that ignores
        // the range still costs the full transfer.
        await responseStream.CopyToAsync(ms, ct);
        var data = ms.ToArray();

        // e.g. maxBytes 1048576 with a 2 MB body returns only the first 1048576 bytes.
        if (data.Length > maxBytes)
        {
            var limited = new byte[maxBytes];
            Array.Copy(data, limited, (int)maxBytes);
            return limited;
        }

        return data;
    }

    /// <summary>
    /// A folder is a zero-byte object whose key ends in '/'; e.g. "photos" is stored as "photos/"
    /// and "photos/" is used unchanged.
    /// </summary>
    public async Task CreateFolderAsync(string bucketName, string folderKey, CancellationToken ct = default)
    {
        var key = folderKey.EndsWith("/") ? folderKey : folderKey + "/";
        var encodedKey = EncodeKeyForPath(key);
        var requestUri = "/" + encodedKey;

        // Counts as a body even though empty, so a redirect here throws rather than retrying.
        using var content = new StringContent("", Encoding.UTF8, "application/x-directory");
        await SendSignedRequestAsync("PUT", bucketName, requestUri, "", ct, content, "UNSIGNED-PAYLOAD");
    }

    public async Task CreateBucketAsync(string bucketName, CancellationToken ct = default)
    {
        // The cached region for this name if a redirect was seen, otherwise the account region.
        var region = ResolveLocation(bucketName).Region;
        // us-east-1 and an empty region send an empty body; e.g. region "eu-west-1" sends a
        // LocationConstraint of eu-west-1.
        var body = (string.IsNullOrEmpty(region) || region == "us-east-1")
            ? ""
            : $"<CreateBucketConfiguration><LocationConstraint>{region}</LocationConstraint></CreateBucketConfiguration>";

        // Sent as content with an application/xml type, which AddV4Headers then signs.
        using var content = new StringContent(body, Encoding.UTF8, "application/xml");
        await SendSignedRequestAsync("PUT", bucketName, "/", "", ct, content, "UNSIGNED-PAYLOAD");

        Log.Information("创建Bucket成功(虚拟主机风格): {Bucket}", bucketName);
    }

    public async Task DeleteBucketAsync(string bucketName, CancellationToken ct = default)
    {
        // Bodiless DELETE on the bucket host with path "/"; failures throw through
        // ReadBodyOrThrowAsync.
        await SendSignedRequestAsync("DELETE", bucketName, "/", "", ct);
        Log.Information("删除Bucket成功(虚拟主机风格): {Bucket}", bucketName);
    }

    // ===================================================================
    // 内部工具
    // ===================================================================

    /// <summary>把 null 参数过滤后按键排序拼成 SigV4 要求的 canonical query string。</summary>
    private static string BuildCanonicalQueryString(params (string Key, string Value)?[] parameters)
    {
        // Sorting escaped keys ordinally gives the byte order SigV4 expects; a repeated key keeps
        // its last value. Example: list-type 2, max-keys 1000, prefix "docs/", delimiter "/" give
        // "delimiter=%2F&list-type=2&max-keys=1000&prefix=docs%2F".
        var sorted = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in parameters)
        {
            if (p.HasValue)
                sorted[Uri.EscapeDataString(p.Value.Key)] = Uri.EscapeDataString(p.Value.Value);
        }

        return string.Join("&", sorted.Select(kv => $"{kv.Key}={kv.Value}"));
    }

    /// <summary>对 key 按 '/' 分段独立编码，保留原始路径分隔符。</summary>
    private static string EncodeKeyForPath(string key)
    {
        // Segments are escaped separately so '/' stays a separator; e.g. "my dir/a+b.txt" becomes
        // "my%20dir/a%2Bb.txt", and "dir/" keeps its trailing slash through an empty last segment.
        return string.Join("/", key.Split('/').Select(Uri.EscapeDataString));
    }

    /// <summary>应用 RFC 7233 Range 头（调用方在每次 retry 工厂函数里设置）。</summary>
    private static void ApplyRangeHeader(HttpRequestMessage request, long maxBytes, long? offset, long? length)
    {
        // e.g. offset 100 with length 50 asks for bytes 100-149; offset 100 alone asks for 100
        // through 100+maxBytes-1; length 10 alone asks for 0-9; neither sets no Range header.
        if (offset.HasValue)
        {
            var end = length.HasValue ? offset.Value + length.Value - 1 : offset.Value + maxBytes - 1;
            request.Headers.Range = new RangeHeaderValue(offset.Value, end);
        }
        else if (length.HasValue)
        {
            request.Headers.Range = new RangeHeaderValue(0, length.Value - 1);
        }
    }

    /// <summary>
    /// 构建 bucket 级 host：`{bucketName}.{endpointHost}`。
    /// URI 中永远只含 Key。
    /// </summary>
    private static string BucketHost(string bucketName, BucketLocation location)
    {
        // e.g. bucket "photos" with endpoint "oss-cn-hangzhou.aliyuncs.com" gives
        // "photos.oss-cn-hangzhou.aliyuncs.com"; the endpoint must be a bare host without a
        // scheme.
        return bucketName + "." + location.Endpoint;
    }

    /// <summary>解析 bucket 当前应该访问的真实 endpoint；尚未探测过时回退到账户初始配置。</summary>
    private BucketLocation ResolveLocation(string bucketName)
    {
        // Read-only lookup; the cache is written only by ApplyRedirect.
        return _bucketLocations.TryGetValue(bucketName, out var hit)
            ? hit
            : new BucketLocation(_baseEndpoint, _accountRegion);
    }

    /// <summary>
    /// 构建 HTTP 请求，**不带签名**（调用方随后再添加签名相关的头）。
    /// </summary>
    private HttpRequestMessage NewRequest(string method, string host, string uri, string? queryString,
                                          HttpContent? body = null)
    {
        // The query string is appended verbatim, so it must already be canonical and escaped to
        // match what AddV4Headers signs.
        var url = string.IsNullOrEmpty(queryString)
            ? $"{_scheme}://{host}{uri}"
            : $"{_scheme}://{host}{uri}?{queryString}";

        var httpMethod = new HttpMethod(method);
        var request = new HttpRequestMessage(httpMethod, url);
        if (body != null)
            request.Content = body;
        return request;
    }

    /// <summary>服务级请求：总是针对 base endpoint（账户配置的 region），用于 ListBuckets 等。</summary>
    private async Task<string> SendServiceRequestAsync(string method, string uri, string queryString, CancellationToken ct)
    {
        // ListBuckets 不需要 bucket 重定向，直接用账户配置的 base endpoint
        using var request = NewRequest(method, _baseEndpoint, uri, queryString);
        // The base endpoint is signed as host; a null payload hash means the empty-body hash.
        AddV4Headers(request, method, _baseEndpoint, uri, queryString, null, _accountRegion);

        // No redirect handling here; ReadBodyOrThrowAsync turns any non-2xx into an exception.
        using var response = await _httpClient.SendAsync(request, ct);
        return await ReadBodyOrThrowAsync(response, ct);
    }

    /// <summary>
    /// 桶级请求核心：用当前缓存的 bucket 位置发请求，错误体返回重定向 Endpoint 时
    /// 缓存新位置；不带请求体（或 GET/HEAD）的请求重试一次，其余直接抛异常。
    /// </summary>
    private async Task<HttpResponseMessage> SendBucketRequestAsync(
        string method, string bucketName, string uri, string queryString,
        Func<string, HttpRequestMessage> requestFactory, string? payloadHash = null,
        HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead, CancellationToken ct = default)
    {
        // Location is read on every call, so a redirect learned by another concurrent call is
        // picked up.
        var location = ResolveLocation(bucketName);
        var host = BucketHost(bucketName, location);
        // The factory builds a new message per attempt because a sent HttpRequestMessage cannot be
        // sent again and the retry targets another host; Range or copy headers must therefore be
        // set inside it.
        using var request = requestFactory(host);
        // Signing needs the final host and region, so it runs after the factory and before
        // sending.
        AddV4Headers(request, method, host, uri, queryString, payloadHash, location.Region);

        var response = await _httpClient.SendAsync(request, completionOption, ct);

        // Only non-2xx bodies are inspected; with no redirect the response is returned as is,
        // success or failure, and the caller owns its disposal.
        var redirectEndpoint = await TryReadRedirectEndpointAsync(response, ct);
        if (redirectEndpoint is null)
            return response;

        // PermanentRedirect 命中 —— 若请求带 body（PUT/UPLOAD）则不可安全重放，直接抛异常
        if (request.Content is not null && method is not ("GET" or "HEAD"))
        {
            // A request carrying content, unless it is GET or HEAD, is not sent again since its
            // content object was already sent once; the response is released before throwing.
            var code = (int)response.StatusCode;
            response.Dispose();
            throw new S3OperationException(
                $"S3重定向到 {redirectEndpoint}, 但带请求体的操作无法自动重试",
                s3ErrorCode: "PermanentRedirect",
                httpStatusCode: code,
                suggestedAction: "请将该账户的Endpoint修改为正确的地址后重试");
        }

        response.Dispose();
        // The cache is updated before the retry resolves its location, so the retry and all later
        // calls for this bucket use the new endpoint and inferred region.
        ApplyRedirect(bucketName, redirectEndpoint);
        Log.Information("S3重定向重试: {Method} {Bucket} → 新Endpoint: {Endpoint}",
            method, bucketName, redirectEndpoint);

        var retryLocation = ResolveLocation(bucketName);
        var retryHost = BucketHost(bucketName, retryLocation);
        using var retryRequest = requestFactory(retryHost);
        AddV4Headers(retryRequest, method, retryHost, uri, queryString, payloadHash, retryLocation.Region);

        // Only one retry: a second redirect in this reply is not followed and goes back to the
        // caller like any other failure.
        var retryResponse = await _httpClient.SendAsync(retryRequest, completionOption, ct);
        if (!retryResponse.IsSuccessStatusCode)
        {
            Log.Warning("S3重定向重试仍失败: {Method} {Bucket} → HTTP {Status}",
                method, bucketName, (int)retryResponse.StatusCode);
        }
        return retryResponse;
    }

    /// <summary>桶级请求封装：内部读取 body 并转为 string 返回。</summary>
    private async Task<string> SendSignedRequestAsync(
        string method, string bucketName, string uri, string queryString,
        CancellationToken ct, HttpContent? body = null, string? payloadHash = null)
    {
        // The same body goes to the factory; bodied requests other than GET or HEAD are never
        // retried, so it is sent at most once.
        using var response = await SendBucketRequestAsync(method, bucketName, uri, queryString,
            host => NewRequest(method, host, uri, queryString, body),
            payloadHash, HttpCompletionOption.ResponseContentRead, ct);

        return await ReadBodyOrThrowAsync(response, ct);
    }

    /// <summary>读取 200 body 或非 2xx 时构造 <see cref="S3OperationException"/>。</summary>
    private static async Task<string> ReadBodyOrThrowAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Read before the status check so the body serves both as the return value and for error
        // parsing.
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        var body = Encoding.UTF8.GetString(bytes);

        if (response.IsSuccessStatusCode)
            return body;

        string? errorCode = null;
        string? message = null;

        try
        {
            var errorDoc = XDocument.Parse(body);
            // Elements are matched by local name so error bodies with or without a namespace parse
            // alike; a non-XML body leaves both values null.
            errorCode = errorDoc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Code")?.Value;
            message = errorDoc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value;
        }
        catch
        {
            // 解析失败则使用 HTTP 状态码作为兜底信息
        }

        // The server's Message wins over the generic status text; e.g. an unparseable 500 reply
        // gives the HTTP 500 message and no error code.
        throw new S3OperationException(
            message ?? $"S3操作失败: HTTP {(int)response.StatusCode}",
            s3ErrorCode: errorCode,
            httpStatusCode: (int)response.StatusCode,
            suggestedAction: GetSuggestedAction(errorCode, (int)response.StatusCode));
    }

    /// <summary>
    /// 解析非 2xx 响应体中的 `Code` 与 `Endpoint`。命中 PermanentRedirect（或 TemporaryRedirect）
    /// 且 Endpoint 字段非空时返回，否则返回 null。
    /// </summary>
    private static async Task<string?> TryReadRedirectEndpointAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // Success replies are never treated as redirects and their body is left unread.
        if (response.IsSuccessStatusCode) return null;

        string body;
        try
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            body = Encoding.UTF8.GetString(bytes);
            // 缓冲 body 以便调用方仍然可以读到错误体
            response.Content = new StringContent(body, Encoding.UTF8);
        }
        catch
        {
            // Any read failure, cancellation included, ends redirect detection with null, and the
            // response goes back unchanged.
            return null;
        }

        try
        {
            var doc = XDocument.Parse(body);
            var code = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Code")?.Value;
            // Only these two codes count; e.g. an AccessDenied body returns null even if it
            // carries an Endpoint.
            if (code != "PermanentRedirect" && code != "TemporaryRedirect")
                return null;
            var endpoint = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Endpoint")?.Value;
            // An empty Endpoint cannot be followed, so it is reported as no redirect.
            return string.IsNullOrEmpty(endpoint) ? null : endpoint;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>将重定向结果落到 per-bucket 缓存，后续请求会直接走新的 endpoint。</summary>
    private void ApplyRedirect(string bucketName, string redirectEndpoint)
    {
        // e.g. bucket "photos" with Endpoint "photos.oss-cn-beijing.aliyuncs.com" becomes
        // "oss-cn-beijing.aliyuncs.com" with region "cn-beijing"; an unrecognised host keeps the
        // account region.
        var newEndpoint = StripBucketPrefix(redirectEndpoint, bucketName);
        var region = InferRegion(newEndpoint) ?? _accountRegion;
        var newLocation = new BucketLocation(newEndpoint, region);

        // An unchanged location skips both the write and the log.
        if (_bucketLocations.TryGetValue(bucketName, out var existing) && existing.Equals(newLocation))
            return;

        // The indexer overwrites; concurrent writers for one bucket end with whichever assigned
        // last.
        _bucketLocations[bucketName] = newLocation;
        Log.Information("S3 Endpoint已自动修正: bucket={Bucket}, {Old} → {New} (region={Region})",
            bucketName, _baseEndpoint, newEndpoint, region);
    }

    /// <summary>服务端返回的 Endpoint 可能带 bucket 前缀，裁剪为账户级 endpoint。</summary>
    private static string StripBucketPrefix(string endpoint, string bucketName)
    {
        var prefix = bucketName + ".";
        // Ignores case, like the cache's keys; an endpoint without the prefix is returned
        // unchanged.
        return endpoint.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? endpoint[prefix.Length..]
            : endpoint;
    }

    /// <summary>从 Aliyun/AWS endpoint 主机名反推 region。</summary>
    private static string? InferRegion(string endpoint)
    {
        // e.g. "oss-cn-hangzhou-internal.aliyuncs.com" gives "cn-hangzhou", because the lazy group
        // leaves "-internal" to the optional suffix.
        var ali = AliyunEndpointPattern.Match(endpoint);
        if (ali.Success) return ali.Groups[1].Value;

        // e.g. "s3.us-west-2.amazonaws.com" and "s3-eu-west-1.amazonaws.com" give "us-west-2" and
        // "eu-west-1"; a dualstack prefix is skipped.
        var aws = AwsEndpointPattern.Match(endpoint);
        if (aws.Success) return aws.Groups[1].Value;

        return null;
    }

    /// <summary>AWS Signature V4 签名（region 可按 bucket 动态传入）。</summary>
    private void AddV4Headers(HttpRequestMessage request, string method, string host,
                              string uri, string queryString, string? payloadHash, string region)
    {
        // One timestamp feeds both the date stamp and x-amz-date so they cannot disagree across
        // midnight.
        var now = DateTime.UtcNow;
        var dateStamp = now.ToString("yyyyMMdd");
        var amzDate = now.ToString("yyyyMMddTHHmmssZ");
        // Null means an empty body; callers streaming content pass "UNSIGNED-PAYLOAD", which is
        // also what goes out as x-amz-content-sha256.
        payloadHash ??= Sha256Hex("");

        var scope = $"{_accessKey}/{dateStamp}/{region}/{_service}/aws4_request";

        // Keys are already lower case, so the sorted order is the canonical order; any header
        // signed here must be sent with exactly this value.
        var headersToSign = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["host"] = host,
            ["x-amz-content-sha256"] = payloadHash,
            ["x-amz-date"] = amzDate
        };
        // Content-Type is signed only when present, in its formatted form, which includes
        // parameters such as charset for StringContent.
        if (request.Content?.Headers.ContentType != null)
            headersToSign["content-type"] = request.Content.Headers.ContentType.ToString();

        var signedHeaders = string.Join(";", headersToSign.Keys);
        var canonicalHeaders = string.Join("\n", headersToSign.Select(kv => kv.Key + ":" + kv.Value)) + "\n";

        // uri and queryString go in as given, so they must be the same encoded strings used in the
        // URL.
        var canonicalRequest = $"{method}\n{uri}\n{queryString}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";
        var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{dateStamp}/{region}/{_service}/aws4_request\n" +
                           Sha256Hex(canonicalRequest);

        var signingKey = GetSigningKey(_secretKey, dateStamp, region, _service);
        var signature = HmacSha256Hex(signingKey, stringToSign);

        // Headers are added, not replaced, so each message must be signed once; the factory in
        // SendBucketRequestAsync gives every attempt a fresh one.
        request.Headers.TryAddWithoutValidation(
            "Authorization",
            $"AWS4-HMAC-SHA256 Credential={scope}, SignedHeaders={signedHeaders}, Signature={signature}");
        request.Headers.TryAddWithoutValidation("x-amz-date", amzDate);
        request.Headers.TryAddWithoutValidation("x-amz-content-sha256", payloadHash);
        // Set explicitly so the Host sent matches the signed value.
        request.Headers.Host = host;
    }

    /// <summary>根据 S3 错误码和 HTTP 状态生成用户友好的修复建议。</summary>
    private static string? GetSuggestedAction(string? errorCode, int httpCode)
    {
        // The S3 error code takes priority; with no recognised code the HTTP status decides, e.g.
        // a bare 404 gets the not-found hint and a 500 gets null.
        var action = errorCode switch
        {
            "AccessDenied" => "请检查AccessKey/SecretKey是否正确，以及该账户是否具有相应权限",
            "NoSuchBucket" => "请确认Bucket名称拼写正确",
            "NoSuchKey" => "请确认文件路径是否正确",
            "SignatureDoesNotMatch" => "请检查SecretKey是否正确",
            _ => httpCode switch
            {
                403 => "请检查凭据和权限",
                404 => "请求的资源不存在",
                _ => null
            }
        };
        return action;
    }

    // ===================================================================
    // 预签名 URL（虚拟主机风格）
    // ===================================================================

    /// <summary>
    /// 生成 AWS SigV4 预签名下载 URL（虚拟主机风格）。
    /// URL 格式: http(s)://{bucketName}.{endpointHost}/{key}?X-Amz-Algorithm=...&amp;...&amp;X-Amz-Signature=...
    /// 预签名 URL 生成时会读取 bucket 当前缓存的 endpoint，使之与最近一次请求对齐。
    /// </summary>
    public string GetPresignedUrl(string bucketName, string key, int expiresSeconds = 3600, string method = "GET")
    {
        // Uses the cached location, so a URL made after a redirect points at the corrected host
        // and signs with its region.
        var location = ResolveLocation(bucketName);
        var host = BucketHost(bucketName, location);
        var encodedKey = EncodeKeyForPath(key);
        var uri = $"{_scheme}://{host}/{encodedKey}";

        var now = DateTime.UtcNow;
        var dateStamp = now.ToString("yyyyMMdd");
        var amzDate = now.ToString("yyyyMMddTHHmmssZ");
        // Not range-checked here; the value is signed and sent as given.
        var expiresStr = expiresSeconds.ToString();
        var scope = $"{_accessKey}/{dateStamp}/{location.Region}/{_service}/aws4_request";

        // 规范查询字符串（按键名排序，Host 头必须包含）
        var queryParams = new SortedDictionary<string, string>(
            StringComparer.Ordinal)
        {
            ["X-Amz-Algorithm"] = "AWS4-HMAC-SHA256",
            ["X-Amz-Credential"] = scope,
            ["X-Amz-Date"] = amzDate,
            ["X-Amz-Expires"] = expiresStr,
            ["X-Amz-SignedHeaders"] = "host"
        };

        // Each key and value is escaped, so the Credential's '/' separators become %2F; ordinal
        // order of these raw names matches their escaped order.
        var canonicalQueryString = string.Join("&",
            queryParams.Select(kv => $"{Uri.EscapeDataString(kv.Key)}={Uri.EscapeDataString(kv.Value)}"));

        // Only host is signed, so the URL needs no other headers from whoever uses it.
        var canonicalHeaders = $"host:{host}\n";
        var signedHeaders = "host";
        var payloadHash = "UNSIGNED-PAYLOAD";

        // method is part of the signature and must match the HTTP method the URL will be used
        // with.
        var canonicalRequest = $"{method}\n/{encodedKey}\n{canonicalQueryString}\n{canonicalHeaders}\n{signedHeaders}\n{payloadHash}";

        var stringToSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{dateStamp}/{location.Region}/{_service}/aws4_request\n" +
                           Sha256Hex(canonicalRequest);

        var signingKey = GetSigningKey(_secretKey, dateStamp, location.Region, _service);
        var signature = HmacSha256Hex(signingKey, stringToSign);

        // The signature is appended after the canonical query, outside what was signed.
        return $"{uri}?{canonicalQueryString}&X-Amz-Signature={signature}";
    }

    // ===================================================================
    // AWS Signature V4 签名密钥派生
    // ===================================================================

    private static byte[] GetSigningKey(string secretKey, string dateStamp, string region, string service)
    {
        // Each step keys the next HMAC with the previous result: secret, then date, region,
        // service and the fixed "aws4_request" terminator, so the key changes every UTC day and
        // per region.
        var kDate = HmacSha256(Encoding.UTF8.GetBytes("AWS4" + secretKey), dateStamp);
        var kRegion = HmacSha256(kDate, region);
        var kService = HmacSha256(kRegion, service);
        return HmacSha256(kService, "aws4_request");
    }

    private static byte[] HmacSha256(byte[] key, string data)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
    }

    private static string HmacSha256Hex(byte[] key, string data)
    {
        // Lower-case hex, as SigV4 signatures and hashes require.
        return Convert.ToHexString(HmacSha256(key, data)).ToLowerInvariant();
    }

    private static string Sha256Hex(string data)
    {
        using var sha256 = SHA256.Create();
        return Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(data))).ToLowerInvariant();
    }

    // ===================================================================
    // IDisposable
    // ===================================================================

    public void Dispose()
    {
        // Guards against double disposal; only an HttpClient this class created is released.
        if (_disposed)
            return;

        if (_disposeHttpClient)
            _httpClient.Dispose();

        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
