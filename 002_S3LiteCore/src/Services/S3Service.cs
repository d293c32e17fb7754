/*
 * Wraps one S3-compatible connection and routes every bucket and object operation to one of two
 * clients chosen at connect time: a signed HTTP client that addresses buckets as subdomains, or
 * the Minio SDK in path style. ConnectAsync builds the chosen client, proves it with a bucket
 * listing, and only then records the account. Every other public method first checks that a client
 * exists and then branches on the same style flag. Most methods turn failures into
 * S3OperationException through FromS3Exception and let cancellation pass unwrapped. The connection
 * lock serializes connect against disconnect, and the service disposes the HttpClient it creates.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Minio;
using Minio.DataModel;
using Minio.DataModel.Args;
using Minio.DataModel.Response;
using Minio.Exceptions;
using S3Lite.Core.Exceptions;
using S3Lite.Core.Models;
using S3Lite.Core.Preview;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace S3Lite.Core.Services
{
    /// <summary>
    /// S3服务实现，基于Minio SDK
    /// </summary>
    public class S3Service : IDisposable, IPreviewSource, ITransferTarget, IS3Lister
    {
        /// <summary>
        /// Path-style client. It is non-null only after the path-style branch of ConnectAsync has
        /// built it, and each teardown clears it.
        /// </summary>
        private IMinioClient? _minioClient;
        /// <summary>
        /// Virtual-hosted client, the alternative to _minioClient. At most one of the two is set
        /// after a connect, because ConnectAsync clears both before it builds either.
        /// </summary>
        private VirtualHostedS3Client? _virtualHostedClient;
        /// <summary>
        /// Set only at the very end of a successful ConnectAsync; the finally block there treats
        /// null as failure and tears the new clients down.
        /// </summary>
        private S3Account? _account;
        /// <summary>
        /// Shared with whichever client was built. The Minio path receives it with
        /// disposeHttpClient false, so this class disposes it itself after the clients in each
        /// teardown.
        /// </summary>
        private HttpClient? _httpClient;
        /// <summary>
        /// Single-permit lock. ConnectAsync waits for it, while Disconnect only tries it and never
        /// waits.
        /// </summary>
        private readonly SemaphoreSlim _connectionLock = new(1, 1);
        private bool _disposed;
        /// <summary>
        /// Set to the inverse of account.ForcePathStyle. Every operation branches on it, and it
        /// keeps its last value after a failed connect or a disconnect.
        /// </summary>
        private bool _useVirtualHostedStyle;

        /// <summary>
        /// 当前连接的账户
        /// </summary>
        public S3Account? ConnectedAccount => _account;

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected => _minioClient != null || _virtualHostedClient != null;

        /// <summary>
        /// 连接到S3服务
        /// </summary>
        public async Task ConnectAsync(S3Account account)
        {
            // Held for the whole connect, including the network test, so a concurrent Disconnect
            // finds the lock taken and skips.
            await _connectionLock.WaitAsync();
            try
            {
                // The previous connection is torn down before the new endpoint is tried, so a
                // failed attempt leaves the service disconnected rather than still on the old
                // account.
                _minioClient?.Dispose();
                _minioClient = null;
                _virtualHostedClient?.Dispose();
                _virtualHostedClient = null;
                _httpClient?.Dispose();
                _httpClient = null;
                _account = null;

                Log.Information("正在连接S3: {Name} -> {Endpoint}, Region={Region}, ForcePathStyle={FPS}, SkipSSL={SkipSSL}",
                    account.Name, account.Endpoint, account.Region, account.ForcePathStyle, account.SkipSslVerification);

                // A malformed endpoint makes new Uri throw; the general catch below wraps that as
                // a connection failure.
                var uri = new Uri(account.Endpoint);
                var isHttp = uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase);
                var host = uri.Host;
                // Uri.Port yields the scheme default when the endpoint gives no port, for example
                // 443 for https and 80 for http.
                var port = uri.Port;
                // An empty or null region falls back to us-east-1, and both clients are given the
                // resulting value.
                var region = string.IsNullOrEmpty(account.Region) ? "us-east-1" : account.Region;

                // 根据ForcePathStyle选择不同的连接方式
                _useVirtualHostedStyle = !account.ForcePathStyle;

                if (_useVirtualHostedStyle)
                {
                    // 虚拟主机风格: 自行构建HTTP客户端, 端点={bucket}.{endpoint}
                    _httpClient = new HttpClient(CreateHttpClientHandler(account));

                    // 检测服务类型: 阿里云OSS用 "oss", 其他用 "s3"
                    var service = host.Contains("aliyuncs.com", StringComparison.OrdinalIgnoreCase)
                        ? "oss"
                        : "s3";

                    // The port is kept when the scheme is http or the port is non-default. An
                    // https endpoint on port 9000 gives host:9000, plain https on 443 gives just
                    // the host, and http always gets host:port, even host:80.
                    var baseEndpoint = isHttp || !uri.IsDefaultPort ? $"{host}:{port}" : $"{host}";
                    // The client receives the shared _httpClient, whose handler carries the
                    // account's certificate and proxy settings.
                    _virtualHostedClient = new VirtualHostedS3Client(
                        account.AccessKey, account.SecretKey, region,
                        baseEndpoint, service, _httpClient, isHttp: isHttp);

                    Log.Information("虚拟主机风格: BaseEndpoint={Base}, Service={Service}, Region={Region}",
                        baseEndpoint, service, region);

                    // 测试连接
                    var buckets = await _virtualHostedClient.ListBucketsAsync();
                    // This log is reached only if the bucket listing succeeded; a failure there
                    // goes to the catch blocks and then to the teardown in finally.
                    Log.Information("S3连接成功(虚拟主机风格)! 账户: {Name}, Bucket数量: {Count}", account.Name, buckets.Count);
                }
                else
                {
                    // 路径风格: 使用Minio SDK
                    Log.Information("路径风格: 预测试连通性...");
                    // A throwaway HttpClient with the same handler settings probes the endpoint
                    // first, so an unreachable host fails with a clear ConnectionError before the
                    // SDK is involved.
                    using (var probeClient = new HttpClient(CreateHttpClientHandler(account)))
                    {
                        await PreTestConnectivity(account.Endpoint, probeClient);
                    }

                    // A fresh handler is needed because disposing the probe client also disposed
                    // the handler it owned.
                    _httpClient = new HttpClient(CreateHttpClientHandler(account));
#pragma warning disable CS0618
                    // The endpoint takes host and port separately; the scheme is expressed only
                    // through WithSSL below.
                    var builder = new MinioClient()
#pragma warning restore CS0618
                        .WithEndpoint(host, port)
                        .WithCredentials(account.AccessKey, account.SecretKey)
                        .WithRegion(region);

                    // Any scheme other than http, such as https, turns SSL on.
                    if (!isHttp)
                    {
                        builder = builder.WithSSL();
                    }

                    // With disposeHttpClient false the HttpClient stays owned by this class, and
                    // each teardown disposes _httpClient after the Minio client.
                    builder = builder.WithHttpClient(_httpClient, disposeHttpClient: false);
                    _minioClient = builder.Build();

                    Log.Information("Minio SDK路径风格: Endpoint={Host}:{Port}, SSL={SSL}, Region={Region}",
                        host, port, !isHttp, region);

                    // 测试连接
                    try
                    {
                        // The bucket listing doubles as the credential check; the SDK result
                        // exposes the list under Buckets.
                        var buckets = await _minioClient.ListBucketsAsync();
                        Log.Information("S3连接成功(路径风格)! 账户: {Name}, Bucket数量: {Count}",
                            account.Name, buckets.Buckets.Count);
                    }
                    catch (NullReferenceException nullRef)
                    {
                        // A NullReferenceException raised by the SDK during this test is reported
                        // as SdkInternalError together with a hint of likely causes. As an
                        // S3OperationException it passes the outer catch unchanged, and finally
                        // tears the clients down.
                        Log.Error(nullRef, "Minio SDK内部NullReferenceException (已知BUG)");
                        throw new S3OperationException(
                            "S3服务连接异常: 服务端返回了非标准响应",
                            "SdkInternalError",
                            null,
                            null,
                            "可能原因: 1) 服务端不在同一网络 2) Endpoint地址/端口不正确 3) 服务端不是标准S3协议 4) 凭据格式不正确",
                            nullRef);
                    }
                }

                // Recording the account last is what marks success; any exception before this
                // point leaves _account null for the finally block.
                _account = account;
            }
            catch (S3OperationException)
            {
                // Errors already shaped by the probe or by the SDK test are rethrown without being
                // wrapped again.
                throw;
            }
            catch (OperationCanceledException)
            {
                Log.Warning("连接已取消");
                // Cancellation is rethrown as is; its cleanup happens only in finally.
                throw;
            }
            catch (Exception ex)
            {
                // Clients are disposed here before the error is wrapped, so finally then finds the
                // fields already null.
                _minioClient?.Dispose();
                _minioClient = null;
                _virtualHostedClient?.Dispose();
                _virtualHostedClient = null;
                _httpClient?.Dispose();
                _httpClient = null;
                _account = null;

                Log.Error(ex, "S3连接失败: {Endpoint}", account.Endpoint);
                // The raw exception is converted by FromS3Exception with the operation label
                // passed in, and that result is thrown.
                throw S3OperationException.FromS3Exception(ex, "连接");
            }
            finally
            {
                // 未连接成功（含 S3 错误与取消）时释放本次新建的客户端，IsConnected 不会在失败后仍为 true
                if (_account == null)
                {
                    _minioClient?.Dispose();
                    _minioClient = null;
                    _virtualHostedClient?.Dispose();
                    _virtualHostedClient = null;
                    _httpClient?.Dispose();
                    _httpClient = null;
                }
                // Released only after cleanup, so Disconnect cannot run between a failed connect
                // and its teardown.
                _connectionLock.Release();
            }
        }

        /// <summary>
        /// 预测试连通性 (用于路径风格)
        /// </summary>
        private static async Task PreTestConnectivity(string endpoint, HttpClient httpClient)
        {
            // Any HTTP answer counts as reachable, including 403 or 404. Only transport errors,
            // timeouts, and a status of 0 or 408 stop the connect.
            try
            {
                // Trailing slashes are trimmed and exactly one is added back, so endpoints with or
                // without a final slash both request the root.
                var url = endpoint.TrimEnd('/') + "/";
                // ResponseHeadersRead returns as soon as the headers arrive, so a large body is
                // not downloaded.
                var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                var contentType = response.Content.Headers.ContentType?.MediaType ?? "";

                var body = "";
                // The body is read only when Content-Length is present and below 4096; a missing
                // length fails the pattern and leaves body empty. Its only use is the length shown
                // in the log.
                if (response.Content.Headers.ContentLength is < 4096)
                {
                    try
                    {
                        var encoding = System.Text.Encoding.UTF8;
                        var bytes = await response.Content.ReadAsByteArrayAsync();
                        body = encoding.GetString(bytes);
                    }
                    catch { }
                }

                Log.Information("连通性测试: HTTP {StatusCode}, ContentType={ContentType}, Body长度={Len}",
                    (int)response.StatusCode, contentType, body.Length);

                var statusCode = response.StatusCode;
                // A status of 0 and RequestTimeout are the only statuses treated as unreachable.
                if (statusCode == 0 ||
                    statusCode == HttpStatusCode.RequestTimeout)
                {
                    throw new S3OperationException(
                        $"无法连接到S3服务 ({endpoint})",
                        "ConnectionError",
                        null, null,
                        "请检查: 1) Endpoint地址和端口是否正确 2) 目标主机是否可达 3) 防火墙是否放行 4) 是否需要配置HTTP代理");
                }
            }
            catch (S3OperationException)
            {
                // Keeps the ConnectionError thrown just above from being caught by the broad
                // handler at the end.
                throw;
            }
            catch (HttpRequestException ex)
            {
                Log.Warning(ex, "S3连通性测试失败: {Endpoint}", endpoint);
                // Refused connections, name-resolution failures and TLS handshake failures surface
                // as HttpRequestException and become ConnectionError.
                throw new S3OperationException(
                    $"无法连接到S3服务 ({endpoint})", "ConnectionError", null, null,
                    "请检查: 1) Endpoint地址和端口是否正确 2) 目标主机是否可达 3) 防火墙是否放行 4) 是否需要配置HTTP代理", ex);
            }
            catch (TaskCanceledException ex)
            {
                Log.Warning(ex, "S3连通性测试超时: {Endpoint}", endpoint);
                // HttpClient reports its own timeout as TaskCanceledException, so it becomes
                // ConnectionTimeout here.
                throw new S3OperationException(
                    $"连接S3服务超时 ({endpoint})", "ConnectionTimeout", null, null,
                    "请检查网络连接, 或确认目标主机是否可达", ex);
            }
            catch (Exception ex)
            {
                // Other exceptions are only logged. The connect then continues to the SDK test,
                // which decides the outcome.
                Log.Warning(ex, "S3连通性测试异常: {Endpoint}", endpoint);
            }
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public void Disconnect()
        {
            // Wait(0) never blocks. If ConnectAsync holds the lock, Disconnect returns at once and
            // leaves in place whatever that connect ends with.
            if (!_connectionLock.Wait(0))
            {
                Log.Warning("Disconnect跳过: ConnectAsync正在执行中");
                return;
            }
            try
            {
                if (_account != null) Log.Information("断开S3连接: {Name}", _account.Name);
                // Same order as ConnectAsync: the clients first, then the HttpClient they use,
                // then the account.
                _minioClient?.Dispose();
                _minioClient = null;
                _virtualHostedClient?.Dispose();
                _virtualHostedClient = null;
                _httpClient?.Dispose();
                _httpClient = null;
                _account = null;
            }
            finally
            {
                _connectionLock.Release();
            }
        }

        /// <summary>
        /// 列出所有Bucket
        /// </summary>
        public async Task<List<S3Bucket>> ListBucketsAsync()
        {
            // EnsureConnected runs outside the try, as in each method that calls it, so its
            // InvalidOperationException reaches the caller unwrapped.
            EnsureConnected();
            Log.Debug("列出Buckets");

            try
            {
                if (_useVirtualHostedStyle)
                {
                    return await _virtualHostedClient!.ListBucketsAsync();
                }

                // The SDK model is mapped to S3Bucket, with CreationDateDateTime as the creation
                // time; the list is presized to the bucket count.
                var listBucketsResult = await _minioClient!.ListBucketsAsync();
                var list = new List<S3Bucket>(listBucketsResult.Buckets.Count);
                foreach (var b in listBucketsResult.Buckets)
                {
                    list.Add(new S3Bucket
                    {
                        Name = b.Name,
                        CreationDate = b.CreationDateDateTime,
                    });
                }
                return list;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "列出Buckets失败");
                throw S3OperationException.FromS3Exception(ex, "列出Buckets");
            }
        }

        /// <summary>
        /// 创建Bucket
        /// </summary>
        public async Task CreateBucketAsync(string bucketName)
        {
            EnsureConnected();
            Log.Information("创建Bucket: {Bucket}", bucketName);

            try
            {
                if (_useVirtualHostedStyle)
                {
                    await _virtualHostedClient!.CreateBucketAsync(bucketName);
                    return;
                }

                // On path style the bucket is made in the account's region, or in us-east-1 when
                // none is set, the same fallback used at connect.
                var region = string.IsNullOrEmpty(_account?.Region) ? "us-east-1" : _account.Region;
                await _minioClient!.MakeBucketAsync(new MakeBucketArgs()
                    .WithBucket(bucketName)
                    .WithLocation(region));
                Log.Information("创建Bucket成功(路径风格): {Bucket}", bucketName);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "创建Bucket失败");
                throw S3OperationException.FromS3Exception(ex, "创建Bucket");
            }
        }

        /// <summary>
        /// 删除Bucket
        /// </summary>
        public async Task DeleteBucketAsync(string bucketName)
        {
            EnsureConnected();
            Log.Information("删除Bucket: {Bucket}", bucketName);

            try
            {
                if (_useVirtualHostedStyle)
                {
                    await _virtualHostedClient!.DeleteBucketAsync(bucketName);
                    return;
                }

                // The removal request is sent as is; no objects are deleted first.
                await _minioClient!.RemoveBucketAsync(new RemoveBucketArgs()
                    .WithBucket(bucketName));
                Log.Information("删除Bucket成功(路径风格): {Bucket}", bucketName);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "删除Bucket失败");
                throw S3OperationException.FromS3Exception(ex, "删除Bucket");
            }
        }

        /// <summary>
        /// 列出对象
        /// </summary>
        public async Task<List<S3ObjectItem>> ListObjectsAsync(string bucketName, string? prefix = null, string? delimiter = "/")
        {
            EnsureConnected();

            try
            {
                if (_useVirtualHostedStyle)
                {
                    // The virtual-hosted listing receives the delimiter text itself, while the
                    // path-style branch below uses only whether it is null.
                    return await _virtualHostedClient!.ListObjectsAsync(bucketName, prefix, delimiter);
                }

                var objects = new List<S3ObjectItem>();

                // 用 ListObjectsEnumAsync 枚举一层（非递归），仅返回当前前缀下的直接子项
                // 这比递归列出后再过滤要高效得多
                var listArgs = new ListObjectsArgs()
                    .WithBucket(bucketName)
                    .WithPrefix(prefix ?? "")
                    .WithRecursive(delimiter == null);

                // Recursive listing is set only when delimiter is null, so any non-null delimiter
                // yields one level. With prefix "photos/" that means direct files plus folder
                // entries such as "photos/x/".
                await foreach (var item in _minioClient!.ListObjectsEnumAsync(listArgs))
                {
                    // SDK 以 encoding-type=url 列举: 对象 Key 已由 SDK 解码, 目录前缀仍是 URL 编码, 需手动解码
                    var itemKey = item.IsDir ? Uri.UnescapeDataString(item.Key) : item.Key;

                    // Folder entries get size 0 and no date or ETag. The name is the last segment
                    // after trimming the slash, so "photos/cats/" becomes "cats".
                    if (item.IsDir)
                    {
                        objects.Add(new S3ObjectItem
                        {
                            Key = itemKey,
                            Name = itemKey.TrimEnd('/').Split('/').Last(),
                            IsFolder = true,
                            Size = 0,
                        });
                    }
                    else
                    {
                        // 排除文件夹的占位对象 (Key 等于当前前缀)
                        if (itemKey == prefix) continue;

                        // The SDK size is cast to long. Date and ETag are carried over only for
                        // files.
                        objects.Add(new S3ObjectItem
                        {
                            Key = itemKey,
                            Name = itemKey.TrimEnd('/').Split('/').Last(),
                            IsFolder = false,
                            Size = (long)item.Size,
                            LastModified = item.LastModifiedDateTime,
                            ETag = item.ETag,
                        });
                    }
                }

                // 排序: 文件夹在前, 然后按名称排序
                objects = objects
                    .OrderBy(i => !i.IsFolder)
                    .ThenBy(i => i.Name)
                    .ToList();

                // Sorting happens just before this: false sorts before true, so ordering by
                // !IsFolder puts folders first, then names in default string order within each
                // group.
                Log.Information("列出 {Count} 个对象 (Bucket: {Bucket}, Prefix: {Prefix})", objects.Count, bucketName, prefix ?? "(root)");
                return objects;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "列出对象失败");
                // Failures are labelled as browsing; cancellation was rethrown above without
                // wrapping.
                throw S3OperationException.FromS3Exception(ex, "浏览对象");
            }
        }

        /// <summary>
        /// 检查对象是否存在
        /// </summary>
        public async Task<bool> ObjectExistsAsync(string bucketName, string key)
        {
            EnsureConnected();

            try
            {
                if (_useVirtualHostedStyle)
                {
                    return await _virtualHostedClient!.ObjectExistsAsync(bucketName, key);
                }

                // 用 ListObjectsEnumAsync(递归)前缀匹配 + 精确匹配 Key
                var listArgs = new ListObjectsArgs()
                    .WithBucket(bucketName)
                    .WithPrefix(key)
                    .WithRecursive(true);

                // Listing recursively with the key as prefix returns the key itself and any longer
                // keys such as "a.txt.bak". Only exact equality counts, and the loop stops at the
                // first match.
                await foreach (var item in _minioClient!.ListObjectsEnumAsync(listArgs))
                {
                    var itemKey = item.Key;
                    if (itemKey == key)
                        return true;
                }

                // Reached when no exact match was seen, including for an empty bucket or a key
                // that exists only as a prefix of deeper keys.
                return false;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "检查对象存在失败");
                throw S3OperationException.FromS3Exception(ex, "检查对象存在");
            }
        }

        /// <summary>
        /// 列出指定前缀下的所有对象返回完整的Key列表
        /// </summary>
        public async Task<List<string>> ListAllObjectKeysAsync(string bucketName, string prefix)
        {
            EnsureConnected();

            // This method has no try, so SDK and client exceptions reach the caller unwrapped.
            if (_useVirtualHostedStyle)
            {
                return await _virtualHostedClient!.ListAllObjectKeysAsync(bucketName, prefix);
            }

            var keys = new List<string>();
            var listArgs = new ListObjectsArgs()
                .WithBucket(bucketName)
                .WithPrefix(prefix)
                .WithRecursive(true);

            // Recursive listing returns every key under the prefix, including zero-byte folder
            // keys ending in "/", in the order the SDK yields them.
            await foreach (var item in _minioClient!.ListObjectsEnumAsync(listArgs))
            {
                keys.Add(item.Key);
            }

            return keys;
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        public async Task UploadFileAsync(
            string bucketName,
            string key,
            string localPath,
            IProgress<TransferProgress>? progress = null,
            CancellationToken cancellationToken = default,
            TransferRateLimiter? throttler = null)
        {
            EnsureConnected();
            Log.Information("上传文件: {Local} -> {Bucket}/{Key}", localPath, bucketName, key);

            try
            {
                if (_useVirtualHostedStyle)
                {
                    await _virtualHostedClient!.UploadFileAsync(bucketName, key, localPath, progress, cancellationToken, throttler);
                    Log.Information("上传完成: {Local} -> {Bucket}/{Key}", localPath, bucketName, key);
                    return;
                }

                // 路径风格: 使用Minio SDK
                var fileInfo = new System.IO.FileInfo(localPath);
                // totalBytes is the progress total and, when throttling, the declared object size;
                // a missing file gives 0 here rather than an error at this point.
                var totalBytes = fileInfo.Exists ? fileInfo.Length : 0;

                // 限速场景下, 用 ThrottledReadStream 包住源文件流, 让 SDK 从节流流读取,
                // 实际上传即为节流后的速度; 进度由节流流的回调驱动
                if (throttler != null && throttler.LimitBytesPerSecond > 0)
                {
                    Log.Information("上传限速生效 (路径风格): {Limit} B/s, Key={Key}", throttler.LimitBytesPerSecond, key);
                    // FileShare.Read lets other readers keep the file open, and the stream is
                    // opened for asynchronous reads.
                    using var fs = new System.IO.FileStream(localPath, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                        System.IO.FileShare.Read, bufferSize: 81920, options: System.IO.FileOptions.Asynchronous);
                    // leaveOpen true leaves the file stream to its own using; the using
                    // declarations dispose throttled first, then fs. The callback's first value is
                    // reported as the transferred count, so progress follows what the SDK has
                    // read.
                    using var throttled = new ThrottledReadStream(fs, throttler!, cancellationToken,
                        (done, _) => progress?.Report(new TransferProgress { TransferredBytes = done, TotalBytes = totalBytes }),
                        fileLength: totalBytes, leaveOpen: true);
                    // The size is declared up front because the SDK reads from a stream here, not
                    // from a file name.
                    await _minioClient!.PutObjectAsync(new PutObjectArgs()
                        .WithBucket(bucketName)
                        .WithObject(key)
                        .WithStreamData(throttled)
                        .WithObjectSize(totalBytes),
                        cancellationToken);
                    Log.Information("上传完成: {Local} -> {Bucket}/{Key}", localPath, bucketName, key);
                    return;
                }

                // Unthrottled path: the SDK opens and reads the file itself from its name.
                var putArgs = new PutObjectArgs()
                    .WithBucket(bucketName)
                    .WithObject(key)
                    .WithFileName(localPath);

                if (progress != null)
                {
                    // The SDK's cumulative TotalBytesTransferred is forwarded, paired with the
                    // size taken from FileInfo rather than from the SDK report.
                    putArgs = putArgs.WithProgress(new Progress<ProgressReport>(p =>
                    {
                        progress.Report(new TransferProgress
                        {
                            TransferredBytes = p.TotalBytesTransferred,
                            TotalBytes = totalBytes,
                        });
                    }));
                }

                await _minioClient!.PutObjectAsync(putArgs, cancellationToken);
                Log.Information("上传完成: {Local} -> {Bucket}/{Key}", localPath, bucketName, key);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "上传失败");
                throw S3OperationException.FromS3Exception(ex, "上传文件");
            }
        }

        /// <summary>
        /// 上传文件夹
        /// </summary>
        public async Task UploadDirectoryAsync(
            string bucketName,
            string keyPrefix,
            string localDirectory,
            IProgress<TransferProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            EnsureConnected();
            Log.Information("上传文件夹: {Local} -> {Bucket}/{Prefix}", localDirectory, bucketName, keyPrefix);

            try
            {
                // The missing-directory exception is raised inside the try, so the caller receives
                // it wrapped by FromS3Exception like any other failure.
                if (!System.IO.Directory.Exists(localDirectory))
                {
                    throw new System.IO.DirectoryNotFoundException($"本地目录不存在: {localDirectory}");
                }

                // Files in all subdirectories are collected up front; empty directories produce no
                // objects.
                var files = System.IO.Directory.GetFiles(localDirectory, "*", System.IO.SearchOption.AllDirectories);
                // Total for progress reporting; a file whose length cannot be read counts as 0
                // here.
                var totalBytes = files.Sum(f =>
                {
                    try { return new System.IO.FileInfo(f).Length; }
                    catch { return 0; }
                });

                var transferredBytes = 0L;
                var fileIndex = 0;

                foreach (var file in files)
                {
                    // Checked between files; within a file the same token is passed on to
                    // UploadFileAsync.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Backslashes become slashes, so "sub\a.txt" becomes "sub/a.txt".
                    var relativePath = System.IO.Path.GetRelativePath(localDirectory, file).Replace('\\', '/');

                    // 拼接S3 Key
                    var key = string.IsNullOrEmpty(keyPrefix)
                        ? relativePath
                        : $"{keyPrefix.TrimEnd('/')}/{relativePath}";

                    // From the key above, prefix "docs/" and path "sub/a.txt" give
                    // "docs/sub/a.txt", while an empty prefix uploads to the bare relative path.
                    // The size is read again here for the running total.
                    var fileSize = new System.IO.FileInfo(file).Length;

                    // Files are uploaded one at a time with no per-file progress and no throttler,
                    // so the reported progress moves only at file boundaries.
                    await UploadFileAsync(bucketName, key, file,
                        null, cancellationToken);

                    fileIndex++;
                    transferredBytes += fileSize;

                    // For example, files of 100 and 300 bytes report 100 of 400, then 400 of 400.
                    progress?.Report(new TransferProgress
                    {
                        TransferredBytes = transferredBytes,
                        TotalBytes = totalBytes,
                    });
                }

                Log.Information("文件夹上传完成: {Local} -> {Bucket}/{Prefix}, 共 {Count} 个文件", localDirectory, bucketName, keyPrefix, files.Length);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "文件夹上传失败");
                throw S3OperationException.FromS3Exception(ex, "上传文件夹");
            }
        }

        /// <summary>
        /// 是否支持断点续传下载 (虚拟主机风格走VirtualHostedS3Client, 支持 Range + 续写临时文件;
        /// 路径风格走 MinIO SDK, 暂不支持续传, 遇续传会自动降级为全量重下)
        /// </summary>
        public bool SupportsResumableDownload => _useVirtualHostedStyle;

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="resumeOffset">
        /// 断点续传起始字节偏移: &gt;0 时虚拟主机风格交由 VirtualHostedS3Client.DownloadFileAsync 续传,
        /// 路径风格走全量重下
        /// </param>
        public async Task DownloadFileAsync(
            string bucketName,
            string key,
            string localPath,
            IProgress<TransferProgress>? progress = null,
            CancellationToken cancellationToken = default,
            long resumeOffset = 0,
            TransferRateLimiter? throttler = null)
        {
            EnsureConnected();
            Log.Information("下载文件: {Bucket}/{Key} -> {Local}{Resume}", bucketName, key, localPath,
                resumeOffset > 0 ? $" (断点续传 offset={resumeOffset})" : "");

            // 使用临时文件，完成后重命名为目标文件，避免下载中途的文件被提前使用
            var tempPath = localPath + ".s3lite_tmp";
            try
            {
                // The target folder is created first; a bare file name has an empty directory part
                // and skips this.
                var dirOut = System.IO.Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(dirOut))
                    System.IO.Directory.CreateDirectory(dirOut);

                if (_useVirtualHostedStyle)
                {
                    // 虚拟主机客户端自行写 localPath + ".s3lite_tmp" 并在完成后覆盖目标
                    await _virtualHostedClient!.DownloadFileAsync(bucketName, key, localPath, progress, cancellationToken, resumeOffset, throttler);
                    // The virtual-hosted branch returns here and never reaches the Move below.
                    Log.Information("下载完成: {Bucket}/{Key} -> {Local}", bucketName, key, localPath);
                    return;
                }

                // 路径风格 Minio SDK 暂不支持续传: 降级为全量重下 (先删除可能存在的残留续传临时文件)
                if (resumeOffset > 0)
                {
                    // On path style a resume restarts from byte 0. Any leftover temp file is
                    // removed first, and a failure to delete it is ignored.
                    Log.Warning("当前连接(路径风格)不支持断点续传, 改为全量重下: {Key}", key);
                    try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { }
                }

                // 路径风格: 使用Minio SDK
                if (progress != null || throttler is { LimitBytesPerSecond: > 0 })
                {
                    // 有进度或限速需求时使用流式读取 + 自行汇报进度、限速
                    var stat = await _minioClient!.StatObjectAsync(new StatObjectArgs()
                        .WithBucket(bucketName)
                        .WithObject(key), cancellationToken);
                    // The stat gives progress reports a total, at the cost of one extra request
                    // before the body.
                    var totalBytes = stat.Size;

                    // The callback writes to the temp path, not to the target; the rename happens
                    // only after GetObjectAsync returns.
                    await _minioClient!.GetObjectAsync(new GetObjectArgs()
                        .WithBucket(bucketName)
                        .WithObject(key)
                        .WithCallbackStream(async (stream, ct) =>
                        {
                            // File.Create truncates any existing temp file, and the await using
                            // closes it when the callback ends, before the Move.
                            await using var fileStream = System.IO.File.Create(tempPath);
                            // 路径风格下载限速作用在本地文件写入侧;
                            // 块大小尽量贴近速率预算,保证小限速下时间粒度有意义
                            var slice = throttler != null && throttler!.LimitBytesPerSecond > 0
                                ? TransferRateLimiter.SliceBytesForLimit(throttler!.LimitBytesPerSecond) : 81920;
                            // The buffer holds at least 4096 bytes, but each read asks for only
                            // slice bytes; with no limit, slice is 81920.
                            var buffer = new byte[Math.Max(slice, 4096)];
                            int bytesRead;
                            var transferredBytes = 0L;
                            // Reads until the stream returns 0. Each chunk is written, counted and
                            // reported before the throttler is charged for it.
                            while ((bytesRead = await stream.ReadAsync(buffer.AsMemory(0, slice), ct)) > 0)
                            {
                                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                                transferredBytes += bytesRead;
                                progress?.Report(new TransferProgress
                                {
                                    TransferredBytes = transferredBytes,
                                    TotalBytes = totalBytes,
                                });
                                // Throttle receives the bytes just written, so the pace is
                                // enforced on the local write side after each chunk.
                                throttler?.Throttle(bytesRead, ct);
                            }
                        }), cancellationToken);
                }
                else
                {
                    // Without progress or a limit, the SDK writes the temp file itself.
                    await _minioClient!.GetObjectAsync(new GetObjectArgs()
                        .WithBucket(bucketName)
                        .WithObject(key)
                        .WithFile(tempPath), cancellationToken);
                }

                // overwrite true replaces an existing target. If anything fails before this, the
                // target stays untouched and the temp file is left in place.
                System.IO.File.Move(tempPath, localPath, overwrite: true);
                Log.Information("下载完成: {Bucket}/{Key} -> {Local}", bucketName, key, localPath);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "下载失败");
                throw S3OperationException.FromS3Exception(ex, "下载文件");
            }
        }

        /// <summary>
        /// 删除对象
        /// </summary>
        public async Task DeleteObjectAsync(string bucketName, string key)
        {
            EnsureConnected();
            Log.Information("删除对象: {Bucket}/{Key}", bucketName, key);

            try
            {
                if (_useVirtualHostedStyle)
                {
                    await _virtualHostedClient!.DeleteObjectAsync(bucketName, key);
                    Log.Information("删除成功: {Bucket}/{Key}", bucketName, key);
                    return;
                }

                // Path style removes the single key through the SDK.
                await _minioClient!.RemoveObjectAsync(new RemoveObjectArgs()
                    .WithBucket(bucketName)
                    .WithObject(key));
                Log.Information("删除成功: {Bucket}/{Key}", bucketName, key);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "删除失败");
                throw S3OperationException.FromS3Exception(ex, "删除对象");
            }
        }

        /// <summary>
        /// 批量删除对象(接受Key列表，自动分批处理S3限制的最大1000个)
        /// </summary>
        public async Task DeleteObjectsAsync(string bucketName, IEnumerable<string> keys)
        {
            EnsureConnected();
            // Materialized once, so the count and the batches see the same keys even when the
            // input is a lazy sequence.
            var keyList = keys.ToList();
            Log.Information("批量删除 {Count} 个对象: {Bucket}", keyList.Count, bucketName);

            try
            {
                if (_useVirtualHostedStyle)
                {
                    // 虚拟主机风格逐个删除
                    foreach (var key in keyList)
                    {
                        // Keys are deleted one after another. The first failure stops the loop,
                        // and the deletions already done remain.
                        await _virtualHostedClient!.DeleteObjectAsync(bucketName, key);
                    }
                    Log.Information("批量删除完成: {Count} 个对象", keyList.Count);
                    return;
                }

                var allErrors = new List<DeleteError>();
                const int BATCH_SIZE = 1000;

                // Batches of 1000: 2500 keys go out as 1000, 1000 and 500, and an empty list sends
                // no request.
                for (int i = 0; i < keyList.Count; i += BATCH_SIZE)
                {
                    var batchKeys = keyList.Skip(i).Take(BATCH_SIZE).ToList();
                    var errors = await _minioClient!.RemoveObjectsAsync(new RemoveObjectsArgs()
                        .WithBucket(bucketName)
                        .WithObjects(batchKeys));

                    // Per-key failures from every batch are collected, so all batches run before
                    // any error is raised.
                    if (errors != null && errors.Count > 0)
                    {
                        allErrors.AddRange(errors);
                    }
                }

                if (allErrors.Count > 0)
                {
                    foreach (var err in allErrors)
                    {
                        Log.Warning("删除失败: {Key} - {Code}: {Message}",
                            err.Key, err.Code, err.Message);
                    }
                    // One summary exception carries the failure count; the keys and codes appear
                    // only in the log.
                    throw new S3OperationException($"批量删除中有 {allErrors.Count} 个对象删除失败",
                        null, null, null, "请查看日志了解失败详情");
                }

                Log.Information("批量删除完成: {Count} 个对象", keyList.Count);
            }
            catch (S3OperationException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "批量删除失败");
                throw S3OperationException.FromS3Exception(ex, "批量删除");
            }
        }

        /// <summary>
        /// 复制对象
        /// </summary>
        public async Task CopyObjectAsync(string sourceBucket, string sourceKey, string destBucket, string destKey)
        {
            EnsureConnected();
            Log.Information("复制对象: {SrcBucket}/{SrcKey} -> {DstBucket}/{DstKey}", sourceBucket, sourceKey, destBucket, destKey);

            try
            {
                if (_useVirtualHostedStyle)
                {
                    await _virtualHostedClient!.CopyObjectAsync(sourceBucket, sourceKey, destBucket, destKey);
                    Log.Information("复制完成: {SrcBucket}/{SrcKey} -> {DstBucket}/{DstKey}", sourceBucket, sourceKey, destBucket, destKey);
                    return;
                }

                // The outer args name the destination and CopySourceObjectArgs names the source,
                // so the service copies the object without it passing through this process.
                var copyArgs = new CopyObjectArgs()
                    .WithBucket(destBucket)
                    .WithObject(destKey)
                    .WithCopyObjectSource(new CopySourceObjectArgs()
                        .WithBucket(sourceBucket)
                        .WithObject(sourceKey));

                await _minioClient!.CopyObjectAsync(copyArgs);

                Log.Information("复制完成: {SrcBucket}/{SrcKey} -> {DstBucket}/{DstKey}", sourceBucket, sourceKey, destBucket, destKey);
            }
            catch (S3OperationException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "复制对象失败");
                throw S3OperationException.FromS3Exception(ex, "复制对象");
            }
        }

        /// <summary>
        /// 读取对象内容
        /// </summary>
        public async Task<byte[]> ReadObjectBytesAsync(string bucketName, string key, long maxBytes = 1048576, long? offset = null, long? length = null, CancellationToken ct = default)
        {
            EnsureConnected();
            try
            {
                if (_useVirtualHostedStyle)
                {
                    // Virtual-hosted reads receive the range parameters directly.
                    return await _virtualHostedClient!.ReadObjectBytesAsync(bucketName, key, maxBytes, offset, length, ct);
                }

                // Minio SDK 回调式API: 通过 WithCallbackStream 读取完整对象后再按范围切片
                // (内存开销=整对象大小)
                byte[]? result = null;
                // Path style downloads the whole object into memory and slices it afterwards.
                await _minioClient!.GetObjectAsync(new GetObjectArgs()
                    .WithBucket(bucketName)
                    .WithObject(key)
                    .WithCallbackStream(async (stream, token) =>
                    {
                        using var ms = new System.IO.MemoryStream();
                        await stream.CopyToAsync(ms, token);
                        result = ms.ToArray();
                    }), ct);

                // If the callback never set result, an empty array is returned.
                if (result == null) return Array.Empty<byte>();

                // start defaults to 0 and the wanted length to maxBytes; an offset at or past the
                // end returns empty.
                var start = offset ?? 0L;
                var want = length ?? maxBytes;
                if (start >= result.Length) return Array.Empty<byte>();
                // take is the smallest of the wanted length, the bytes left and maxBytes. A
                // 100-byte object read at offset 90 with no length gives min(1048576, 10, 1048576)
                // = 10 bytes.
                var take = (int)Math.Min(Math.Min(want, result.Length - start), maxBytes);
                var outBytes = new byte[take];
                Array.Copy(result, (long)start, outBytes, 0, take);
                return outBytes;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "读取对象失败");
                throw S3OperationException.FromS3Exception(ex, "读取对象");
            }
        }

        /// <summary>
        /// 写入对象内容
        /// </summary>
        public async Task WriteObjectBytesAsync(string bucketName, string key, byte[] content, string contentType = "text/plain", CancellationToken ct = default)
        {
            EnsureConnected();
            try
            {
                if (_useVirtualHostedStyle)
                {
                    await _virtualHostedClient!.PutBytesAsync(bucketName, key, content, contentType, ct);
                    return;
                }

                // Minio SDK 通过流写入
                using var ms = new System.IO.MemoryStream(content);
                // The declared object size is the stream length, which equals content.Length.
                await _minioClient!.PutObjectAsync(new PutObjectArgs()
                    .WithBucket(bucketName)
                    .WithObject(key)
                    .WithStreamData(ms)
                    .WithObjectSize(ms.Length)
                    .WithContentType(contentType), ct);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "写入对象失败");
                throw S3OperationException.FromS3Exception(ex, "写入对象");
            }
        }

        /// <summary>
        /// 获取预签名URL
        /// </summary>
        public string GetPresignedUrl(string bucketName, string key, int expiresSeconds = 3600)
        {
            EnsureConnected();

            if (_useVirtualHostedStyle)
            {
                return _virtualHostedClient!.GetPresignedUrl(bucketName, key, expiresSeconds, "GET");
            }

            // The async SDK call is waited on synchronously, blocking the caller until the URL is
            // ready; expiry is in seconds, 3600 by default.
            return _minioClient!.PresignedGetObjectAsync(new PresignedGetObjectArgs()
                .WithBucket(bucketName)
                .WithObject(key)
                .WithExpiry(expiresSeconds)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 在指定目录下创建文件夹
        /// </summary>
        public async Task CreateFolderAsync(string bucketName, string folderKey)
        {
            EnsureConnected();

            // "docs" becomes "docs/", and a key that already ends in "/" is kept as is.
            var key = folderKey.EndsWith("/") ? folderKey : folderKey + "/";

            Log.Information("创建文件夹: {Bucket}/{Key}", bucketName, key);

            try
            {
                if (_useVirtualHostedStyle)
                {
                    await _virtualHostedClient!.CreateFolderAsync(bucketName, key);
                    Log.Information("文件夹创建成功: {Bucket}/{Key}", bucketName, key);
                    return;
                }

                // On path style the folder is a zero-length object with content type
                // application/x-directory.
                var emptyStream = new System.IO.MemoryStream();
                await _minioClient!.PutObjectAsync(new PutObjectArgs()
                    .WithBucket(bucketName)
                    .WithObject(key)
                    .WithStreamData(emptyStream)
                    .WithObjectSize(0)
                    .WithContentType("application/x-directory"));

                emptyStream.Dispose();
                Log.Information("文件夹创建成功: {Bucket}/{Key}", bucketName, key);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "创建文件夹失败");
                throw S3OperationException.FromS3Exception(ex, "创建文件夹");
            }
        }

        /// <summary>
        /// 在指定文件夹下创建占位文件（隐藏文件）
        /// S3 本质是平坦存储，用 {folder}/{placeholderName} 来保持文件夹结构
        /// </summary>
        public async Task PutPlaceholderFileAsync(string bucketName, string folderKey, string placeholderName = "_empty_dir_")
        {
            EnsureConnected();

            // With the default name, "docs" gives "docs/_empty_dir_".
            var prefix = folderKey.EndsWith("/") ? folderKey : folderKey + "/";
            var placeholderKey = prefix + placeholderName;

            // The placeholder holds one zero byte rather than being empty.
            var content = new byte[] { 0 };

            Log.Information("创建占位文件: {Bucket}/{Key}", bucketName, placeholderKey);

            try
            {
                if (_useVirtualHostedStyle)
                {
                    await _virtualHostedClient!.PutBytesAsync(bucketName, placeholderKey, content, "text/plain");
                    Log.Information("占位文件创建成功: {Bucket}/{Key}", bucketName, placeholderKey);
                    return;
                }

                var ms = new System.IO.MemoryStream(content);
                await _minioClient!.PutObjectAsync(new PutObjectArgs()
                    .WithBucket(bucketName)
                    .WithObject(placeholderKey)
                    .WithStreamData(ms)
                    .WithObjectSize(ms.Length)
                    .WithContentType("text/plain"));

                ms.Dispose();
                Log.Information("占位文件创建成功: {Bucket}/{Key}", bucketName, placeholderKey);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "创建占位文件失败");
                throw S3OperationException.FromS3Exception(ex, "创建占位文件");
            }
        }

        private void EnsureConnected()
        {
            // Checks the clients rather than _account, matching IsConnected.
            if (_minioClient == null && _virtualHostedClient == null)
                throw new InvalidOperationException("未连接到S3服务，请先连接账户");
        }

        /// <summary>
        /// 创建配置好SSL和代理的HttpClientHandler
        /// </summary>
        private static HttpClientHandler CreateHttpClientHandler(S3Account account)
        {
            var handler = new HttpClientHandler();

            // With SkipSslVerification the callback returns true for every certificate, so chain
            // and host-name errors no longer fail requests.
            if (account.SkipSslVerification)
            {
                handler.ServerCertificateCustomValidationCallback =
                    (_, _, _, _) => true;
                Log.Warning("已启用跳过SSL证书验证");
            }

            // A configured ProxyUrl is used for every request; otherwise proxying is switched off
            // entirely, so system proxy settings are ignored.
            if (!string.IsNullOrEmpty(account.ProxyUrl))
            {
                handler.Proxy = new WebProxy(account.ProxyUrl);
                Log.Information("已配置HTTP代理: {Proxy}", account.ProxyUrl);
            }
            else
            {
                // 禁用系统代理
                handler.Proxy = null;
                handler.UseProxy = false;
            }

            return handler;
        }

        // ---- IPreviewSource : 预览内核通过本接口统一读取对象(范围读/整读) ----
        /// <summary>获取对象元信息(大小、修改时间), 失败返回零值而非抛异常</summary>
        public async Task<ObjectMetadata> GetMetadataAsync(string bucketName, string key, CancellationToken ct = default)
        {
            EnsureConnected();
            try
            {
                if (_useVirtualHostedStyle)
                {
                    return await _virtualHostedClient!.GetMetadataAsync(bucketName, key, ct);
                }

                // 路径风格: 经Minio SDK StatObject 取出大小与修改时间
                var stat = await _minioClient!.StatObjectAsync(new StatObjectArgs().WithBucket(bucketName).WithObject(key), ct);
                // Size and LastModified are taken from the StatObject response.
                return new ObjectMetadata(stat.Size, stat.LastModified);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                Log.Error(ex, "获取对象元信息失败");
                // Any failure other than cancellation, such as an object that cannot be found,
                // yields size 0 and a null time instead of an exception.
                return new ObjectMetadata(0, null);
            }
        }

        /// <summary>IPreviewSource: 范围读, 转交 ReadObjectBytesAsync</summary>
        public Task<byte[]> ReadBytesAsync(string bucketName, string key, long maxBytes, long? offset = null, long? length = null, CancellationToken ct = default)
        {
            // Passes every argument through unchanged, so callers get the same slicing and the
            // same wrapped errors.
            return ReadObjectBytesAsync(bucketName, key, maxBytes, offset, length, ct);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Repeat calls return at once. If a connect holds the lock, Disconnect skips its
            // teardown, and the instance is still marked disposed.
            if (_disposed) return;
            Disconnect();
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
