/*
 * Registers S3 object operations as named MCP tools on a registry. Each handler reads its
 * arguments through McpToolArgs and validates them. It then resolves a connection with
 * BucketTools.RequireConnectionAsync from getSession and the optional account_id, and calls one or
 * more session methods. Results are serialized with McpJson. Validation failures return an error
 * before any connection is made, and exceptions thrown after that point are caught and turned into
 * error results. Inline reads and writes are bounded by MaxInlineBytes, and destructive calls need
 * an explicit flag.
 */
using System.IO;
using System.Text;
using S3Lite.Core.Models;
using S3Lite.Core.Preview;

namespace S3Lite.Core.Mcp.Tools;

/// <summary>
/// 对象工具集（13 个）：list/stat/exists/delete/delete_many/copy/move/
/// read/read_range/preview/write/upload/get_presigned_url。
///
/// 截断与本地路径：
/// - object.read 默认最多读取 MaxInlineBytes(1MB)；实际读取字节数达到上限即判定为截断。
/// - read/read_range 按 UTF-8 解码返回，非 UTF-8 字节有损。
/// - 大文件/二进制请改走 object.preview(分段读取)/object.get_presigned_url。
/// - object.write 写入上限 1MB。
/// - object.upload.local_path 为「服务端本机」绝对路径（服务端直接读盘）；**服务端不在本机时无法访问你的电脑文件**。
/// </summary>
public static class ObjectTools
{
    /// <summary>
    /// 1 × 1024 × 1024 = 1,048,576 bytes. It is the ceiling for object.read and object.write and
    /// the upper bound for object.read_range length.
    /// </summary>
    public const long MaxInlineBytes = 1 * 1024 * 1024;

    /// <summary>
    /// getSession is not called here; each handler passes it on to RequireConnectionAsync when the
    /// tool runs.
    /// </summary>
    public static void Register(McpToolRegistry registry, Func<McpSessionManager> getSession)
    {
        // ===================== 1. list =====================
        registry.RegisterAsync(
            "object.list",
            "列出桶内对象（支持前缀过滤和分页）",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("prefix", "前缀过滤", required: false),
                McpToolParameter.Int("max_keys", "最多返回条数, 默认 100", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var bucket = McpToolArgs.GetString(args, "bucket");
                if (string.IsNullOrEmpty(bucket)) return McpToolArgs.Error("缺少参数 bucket");
                var prefix = McpToolArgs.GetString(args, "prefix");
                // Defaults to 100 when max_keys is absent.
                var maxKeys = McpToolArgs.GetInt(args, "max_keys", 100);

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    // The "/" delimiter lists one level only. Deeper paths come back as entries
                    // with IsFolder set, not as their contents.
                    var items = await session.ListObjectsAsync(bucket, prefix, "/");
                    // The page is capped at 1000 even if max_keys is larger, e.g. max_keys 5000
                    // returns at most 1000. A zero or negative value gives an empty page, because
                    // Take returns nothing.
                    var page = items.Take(Math.Min(maxKeys, 1000)).Select(o => new
                    {
                        o.Name, o.Key, o.IsFolder, o.Size,
                        o.FormattedSize, o.FormattedLastModified
                    });
                    // The whole level is listed first; hasMore compares its size with the cap. For
                    // example, 250 entries with max_keys 100 gives count 100 and hasMore true. No
                    // continuation token is returned.
                    return McpJson.Serialize(new
                    {
                        bucket,
                        prefix,
                        items = page,
                        count = page.Count(),
                        hasMore = items.Count > Math.Min(maxKeys, 1000)
                    });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 2. stat =====================
        registry.RegisterAsync(
            "object.stat",
            "获取对象元信息（大小/时间/类型）",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("key", "对象键", required: true),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var (bucket, key, err) = GetBucketKey(args);
                if (err != null) return err;
                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);

                    // The existence check runs first, so a missing key fails before any listing.
                    if (!await session.ObjectExistsAsync(bucket, key))
                        return McpToolArgs.Error($"对象不存在: {bucket}/{key}");

                    // 尝试列目录拿到完整元信息; 若未列出则按全部键查找
                    var items = await session.ListObjectsAsync(bucket, key[..(key.LastIndexOf('/') + 1)], "/");
                    var hit = items.FirstOrDefault(o => o.Key == key);
                    if (hit == null)
                    {
                        // Fallback when the one-level listing does not contain the key: a full key
                        // search under the key as prefix. A hit returns a placeholder with size 0
                        // and "--" fields, because no metadata is available on this path.
                        var deep = await session.ListAllObjectKeysAsync(bucket, key);
                        if (deep.Any(k => k == key))
                            return McpJson.Serialize(new
                            {
                                name = key.Split('/').Last(),
                                key,
                                isFolder = false,
                                size = 0,
                                formattedSize = "--",
                                formattedLastModified = "--"
                            });
                        // Reached when the existence check passed but neither listing found an
                        // exact key match.
                        return McpToolArgs.Error($"对象不存在: {bucket}/{key}");
                    }

                    return McpJson.Serialize(new
                    {
                        name = hit.Name,
                        key = hit.Key,
                        isFolder = hit.IsFolder,
                        size = hit.Size,
                        formattedSize = hit.FormattedSize,
                        formattedLastModified = hit.FormattedLastModified,
                        fileExtension = hit.FileExtension,
                        iconKind = hit.IconKind
                    });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 3. exists =====================
        registry.RegisterAsync(
            "object.exists",
            "检查对象是否存在",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("key", "对象键", required: true),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var (bucket, key, err) = GetBucketKey(args);
                if (err != null) return err;
                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    var exists = await session.ObjectExistsAsync(bucket, key);
                    return McpJson.Serialize(new { bucket, key, exists });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 4. delete =====================
        registry.RegisterAsync(
            "object.delete",
            "删除对象（需 confirm=true）",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("key", "对象键", required: true),
                McpToolParameter.Bool("confirm", "危险操作确认; 必须传 true 才会执行", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var (bucket, key, err) = GetBucketKey(args);
                if (err != null) return err;
                // The confirm check runs before connecting. Anything GetBool does not read as true
                // is rejected with CODE_CONFIRM_REQUIRED.
                if (!McpToolArgs.GetBool(args, "confirm"))
                    return McpToolArgs.Error("删除对象是危险操作, 请传 confirm=true 确认", "CODE_CONFIRM_REQUIRED");

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    await session.DeleteObjectAsync(bucket, key);
                    return McpJson.Serialize(new { deleted = true, bucket, key });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 5. delete_many =====================
        registry.RegisterAsync(
            "object.delete_many",
            "批量删除对象（需 confirm=true, 上限1000）",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Strs("keys", "待删除的对象键数组 (上限 1000)", required: true),
                McpToolParameter.Bool("confirm", "危险操作确认; 必须传 true 才会执行", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var bucket = McpToolArgs.GetString(args, "bucket");
                if (string.IsNullOrEmpty(bucket)) return McpToolArgs.Error("缺少参数 bucket");
                if (!McpToolArgs.GetBool(args, "confirm"))
                    return McpToolArgs.Error("批量删除是危险操作, 请传 confirm=true 确认", "CODE_CONFIRM_REQUIRED");

                // Keys may come as an array or as a comma-separated string, e.g. "a, b,,c" gives
                // [a, b, c]. An absent or null argument yields an empty list, which is reported
                // below as missing.
                var keys = GetStringList(args, "keys");
                if (keys.Count == 0) return McpToolArgs.Error("缺少参数 keys (字符串数组)");
                // The 1000-key limit is enforced before connecting, so oversized batches never
                // reach the server.
                if (keys.Count > 1000)
                    return McpToolArgs.Error($"批量删除上限 1000, 当前 {keys.Count}");

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    await session.DeleteObjectsAsync(bucket, keys);
                    return McpJson.Serialize(new { deleted = true, bucket, count = keys.Count });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 6. copy =====================
        registry.RegisterAsync(
            "object.copy",
            "复制对象到新位置",
            new[]
            {
                McpToolParameter.Str("source_bucket", "源桶", required: true),
                McpToolParameter.Str("source_key", "源对象键", required: true),
                McpToolParameter.Str("dest_key", "目标对象键", required: true),
                McpToolParameter.Str("dest_bucket", "目标桶; 省略则与源桶相同", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var srcBucket = McpToolArgs.GetString(args, "source_bucket");
                var srcKey = McpToolArgs.GetString(args, "source_key");
                // An absent or empty dest_bucket falls back to the source bucket. A missing source
                // bucket becomes "" here and is rejected by the next check.
                var dstBucket = McpToolArgs.GetString(args, "dest_bucket") ?? "";
                if (string.IsNullOrEmpty(dstBucket)) dstBucket = srcBucket ?? "";
                var dstKey = McpToolArgs.GetString(args, "dest_key");

                if (string.IsNullOrEmpty(srcBucket) || string.IsNullOrEmpty(srcKey) || string.IsNullOrEmpty(dstKey))
                    return McpToolArgs.Error("缺少参数: source_bucket/source_key/dest_key");

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    await session.CopyObjectAsync(srcBucket, srcKey, dstBucket, dstKey);
                    return McpJson.Serialize(new { copied = true, from = $"{srcBucket}/{srcKey}", to = $"{dstBucket}/{dstKey}" });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 7. move =====================
        registry.RegisterAsync(
            "object.move",
            "移动/重命名对象（copy+delete）",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("source_key", "源对象键", required: true),
                McpToolParameter.Str("dest_key", "目标对象键", required: true),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var bucket = McpToolArgs.GetString(args, "bucket");
                var srcKey = McpToolArgs.GetString(args, "source_key");
                var dstKey = McpToolArgs.GetString(args, "dest_key");
                if (string.IsNullOrEmpty(bucket) || string.IsNullOrEmpty(srcKey) || string.IsNullOrEmpty(dstKey))
                    return McpToolArgs.Error("缺少参数: bucket/source_key/dest_key");
                // 源与目标相同时 copy+delete 会删掉对象本身
                if (srcKey == dstKey)
                    return McpToolArgs.Error($"源对象键与目标对象键相同: {srcKey}");

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    // Copy comes first and delete runs only after it succeeds. If the delete
                    // throws, the object remains under both keys and the error result is returned.
                    await session.CopyObjectAsync(bucket, srcKey, bucket, dstKey);
                    await session.DeleteObjectAsync(bucket, srcKey);
                    return McpJson.Serialize(new { moved = true, bucket, from = srcKey, to = dstKey });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 8. read =====================
        registry.RegisterAsync(
            "object.read",
            "读取对象内容（文本, ≤1MB）",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("key", "对象键", required: true),
                McpToolParameter.Int("max_bytes", "最多读取字节数, 上限 1MB", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var (bucket, key, err) = GetBucketKey(args);
                if (err != null) return err;
                // Only the upper bound is clamped; values above 1 MiB become 1 MiB.
                var maxBytes = McpToolArgs.GetLong(args, "max_bytes", MaxInlineBytes);
                if (maxBytes > MaxInlineBytes) maxBytes = MaxInlineBytes;

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    var bytes = await session.ReadObjectBytesAsync(bucket, key, maxBytes);
                    // A multi-byte character cut at the read limit decodes to a replacement
                    // character.
                    var text = Encoding.UTF8.GetString(bytes);
                    return McpJson.Serialize(new
                    {
                        bucket,
                        key,
                        size = bytes.Length,
                        // 实际读取达到 maxBytes 顶满 => 截断
                        truncated = bytes.Length >= maxBytes,
                        content = text
                    });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 9. read_range =====================
        registry.RegisterAsync(
            "object.read_range",
            "按字节范围读取对象",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("key", "对象键", required: true),
                McpToolParameter.Int("offset", "起始字节偏移, 默认 0", required: false),
                McpToolParameter.Int("length", "读取字节数, 默认 1024", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var (bucket, key, err) = GetBucketKey(args);
                if (err != null) return err;
                // A negative offset becomes 0. A length that is zero, negative or above 1 MiB
                // resets to 1024 rather than to the ceiling, e.g. 2,000,000 becomes 1024.
                var offset = McpToolArgs.GetLong(args, "offset", 0);
                var length = McpToolArgs.GetLong(args, "length", 1024);
                if (offset < 0) offset = 0;
                if (length <= 0 || length > MaxInlineBytes) length = Math.Min(1024, MaxInlineBytes);

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    var bytes = await session.ReadObjectBytesAsync(bucket, key, length, offset, length);
                    var text = Encoding.UTF8.GetString(bytes);
                    // The result has no truncated flag; the caller compares size with the
                    // requested length. The offset echoed back is the clamped one.
                    return McpJson.Serialize(new
                    {
                        bucket,
                        key,
                        offset,
                        size = bytes.Length,
                        content = text
                    });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 10. preview =====================
        registry.RegisterAsync(
            "object.preview",
            "预览文件（文本分段读取/图片信息，默认步长 1KB，truncated 时用 next_offset 续读）",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("key", "对象键", required: true),
                McpToolParameter.Int("offset", "起始字节偏移, 默认 0", required: false),
                McpToolParameter.Int("max_bytes", "本次读取字节数, 默认 1024", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var (bucket, key, err) = GetBucketKey(args);
                if (err != null) return err;
                var offset = McpToolArgs.GetLong(args, "offset", 0);
                // Only non-positive max_bytes is reset to 1024; no upper clamp is applied in this
                // handler.
                var maxBytes = McpToolArgs.GetLong(args, "max_bytes", 1024);
                if (offset < 0) offset = 0;
                if (maxBytes <= 0) maxBytes = 1024;

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    // The extension is taken from the key without its dot, e.g. "docs/a.TXT" gives
                    // "TXT". A key with no extension passes null instead of an empty string.
                    var ext = Path.GetExtension(key).TrimStart('.');
                    if (string.IsNullOrEmpty(ext)) ext = null;

                    // A new PreviewService is created for every call.
                    var preview = new PreviewService(null);
                    var result = await preview.PreviewAsync(session, new PreviewRequest(bucket, key, offset, maxBytes, ext));

                    string? presignedUrl = null;
                    // Image and gif results also get a presigned URL valid for 3600 seconds.
                    if (result.Type is "image" or "gif")
                        presignedUrl = session.GetPresignedUrl(bucket, key, 3600);

                    object? content = null;
                    // Text takes precedence over image dimensions. If neither is present, content
                    // stays null in the output.
                    if (result.Text != null)
                        content = new { text = result.Text };
                    else if (result.Width.HasValue)
                        content = new { width = result.Width, height = result.Height, animated = result.Animated };

                    return McpJson.Serialize(new
                    {
                        type = result.Type,
                        extension = result.Extension,
                        mime = result.Mime,
                        size = result.Size,
                        totalSize = result.TotalSize,
                        offset = result.Offset,
                        truncated = result.Truncated,
                        nextOffset = result.NextOffset,
                        content,
                        presignedUrl,
                    });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 11. write =====================
        registry.RegisterAsync(
            "object.write",
            "写入文本内容到对象（小文件）",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("key", "对象键", required: true),
                McpToolParameter.Str("content", "文本内容 (上限 1MB)", required: true),
                McpToolParameter.Str("content_type", "Content-Type, 默认 text/plain", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var (bucket, key, err) = GetBucketKey(args);
                if (err != null) return err;
                var content = McpToolArgs.GetString(args, "content");
                // Only null is rejected, so an empty string writes an empty object.
                if (content == null) return McpToolArgs.Error("缺少参数 content");
                var contentType = McpToolArgs.GetString(args, "content_type") ?? "text/plain";

                // The limit counts UTF-8 bytes, not characters. For example, 400,000 three-byte
                // CJK characters make 1,200,000 bytes, which exceeds 1,048,576 and is rejected
                // before connecting.
                if (Encoding.UTF8.GetByteCount(content) > MaxInlineBytes)
                    return McpToolArgs.Error($"内容超限 (>{MaxInlineBytes / 1024}KB), 请分批写入或减小内容");

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    var bytes = Encoding.UTF8.GetBytes(content);
                    await session.WriteObjectBytesAsync(bucket, key, bytes, contentType);
                    return McpJson.Serialize(new { written = true, bucket, key, bytes = bytes.Length });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 12. upload =====================
        registry.RegisterAsync(
            "object.upload",
            "从本地路径上传文件到对象（服务端直接读盘流式传输, 适合大文件/二进制; 覆盖已有对象需 overwrite=true）",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("key", "对象键", required: true),
                McpToolParameter.Str("local_path", "本地文件绝对路径 (服务端所在机器)", required: true),
                McpToolParameter.Bool("overwrite", "目标已存在时是否覆盖; 默认 false", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var (bucket, key, err) = GetBucketKey(args);
                if (err != null) return err;
                var localPath = McpToolArgs.GetString(args, "local_path");
                if (string.IsNullOrEmpty(localPath))
                    return McpToolArgs.Error("缺少参数 local_path");
                // The path checks run against the server machine's filesystem before any
                // connection is made.
                if (!Path.IsPathFullyQualified(localPath))
                    return McpToolArgs.Error($"local_path 必须是绝对路径: {localPath}");
                if (!File.Exists(localPath))
                    return McpToolArgs.Error($"本地文件不存在: {localPath}");
                var overwrite = McpToolArgs.GetBool(args, "overwrite");

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    // 关键安全: 未 overwrite 时先 exists 探测, 已存在则拒绝(覆盖需用户显式传 overwrite=true)。
                    if (!overwrite && await session.ObjectExistsAsync(bucket, key))
                        return McpToolArgs.Error($"目标已存在: {bucket}/{key} (如需覆盖请传 overwrite=true)", "CODE_CONFIRM_REQUIRED");

                    // The reported size is read from the local file after the upload finishes.
                    await session.UploadFileAsync(bucket, key, localPath);
                    var size = new FileInfo(localPath).Length;
                    return McpJson.Serialize(new { uploaded = true, bucket, key, size });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

        // ===================== 13. get_presigned_url =====================
        registry.RegisterAsync(
            "object.get_presigned_url",
            "生成临时下载链接",
            new[]
            {
                McpToolParameter.Str("bucket", "桶名", required: true),
                McpToolParameter.Str("key", "对象键", required: true),
                McpToolParameter.Int("expires", "有效期(秒), 60-604800, 默认 3600", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            },
            async args =>
            {
                var (bucket, key, err) = GetBucketKey(args);
                if (err != null) return err;
                var expires = McpToolArgs.GetInt(args, "expires", 3600);
                // Out-of-range values fall back to 3600 instead of being clamped to the nearest
                // bound. For example, 30 and 700,000 both give 3600; the allowed maximum is 7 × 24
                // × 3600 = 604,800.
                if (expires < 60 || expires > 7 * 24 * 3600) expires = 3600;

                try
                {
                    var session = await BucketTools.RequireConnectionAsync(getSession, args);
                    var url = session.GetPresignedUrl(bucket, key, expires);
                    return McpJson.Serialize(new { success = true, url, expiresInSeconds = expires });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });
    }

    // ------------------------------ helpers ------------------------------

    private static (string bucket, string key, string? err) GetBucketKey(
        IDictionary<string, object?> args)
    {
        // Bucket is checked before key, so when both are missing the error names bucket. On error
        // the returned strings are empty and must not be used.
        var bucket = McpToolArgs.GetString(args, "bucket");
        var key = McpToolArgs.GetString(args, "key");
        if (string.IsNullOrEmpty(bucket))
            return ("", "", McpToolArgs.Error("缺少参数 bucket"));
        if (string.IsNullOrEmpty(key))
            return ("", "", McpToolArgs.Error("缺少参数 key"));
        return (bucket, key, null);
    }

    /// <summary>keys 参数可能是数组或逗号分隔字符串。</summary>
    private static List<string> GetStringList(IDictionary<string, object?> args, string key)
    {
        if (args.TryGetValue(key, out var v) && v != null)
        {
            // A string is itself enumerable as characters, so it is excluded here and handled
            // separately below. Array items that are null are skipped and the rest are converted
            // with ToString, untrimmed.
            if (v is System.Collections.IEnumerable seq && v is not string)
            {
                var list = new List<string>();
                foreach (var item in seq)
                    if (item != null) list.Add(item.ToString()!);
                return list;
            }
            if (v is string str)
            {
                // Only the string form trims each piece and drops empty ones.
                return str.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                          .Select(x => x.Trim())
                          .Where(x => x.Length > 0)
                          .ToList();
            }
        }
        return new List<string>();
    }
}
