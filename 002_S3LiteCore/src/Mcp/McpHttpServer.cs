/*
 * Hosts an MCP server over Streamable HTTP on the loopback address, using ASP.NET Core and the
 * ModelContextProtocol SDK. StartAsync builds a slim web host and registers the SDK server with a
 * tool collection produced from the project's tool registry. It also adds middleware that logs
 * each request and response, and maps the endpoint at /mcp. The tool collection and feature
 * switches are shared state guarded by _toolLock, and ReloadTools refills that same collection in
 * place. StopAsync tears the host down and resets this state, so a later StartAsync begins fresh.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using S3Lite.Core.Models;
using S3Lite.Core.Services;
using Serilog;

namespace S3Lite.Core.Mcp;

/// <summary>
/// MCP Streamable HTTP 服务（基于官方 C# SDK，ASP.NET Core minimal API 搭建）
/// 并把所有请求与响应记入日志
/// </summary>
public class McpHttpServer : IAsyncDisposable
{
    private readonly AccountService _accountService;
    private readonly bool _readOnly;

    /// <summary>
    /// Non-null only between a successful StartAsync and the next StopAsync; IsRunning reads it.
    /// </summary>
    private Microsoft.AspNetCore.Builder.WebApplication? _app;
    /// <summary>
    /// Stored together with _app once startup succeeds; BuildCurrentTools falls back to a fresh
    /// manager while it is null.
    /// </summary>
    private McpSessionManager? _session;
    /// <summary>
    /// The single collection instance handed to the SDK; ReloadTools refills it in place, and
    /// StopAsync drops it so the next start builds a new one.
    /// </summary>
    private McpServerPrimitiveCollection<McpServerTool>? _toolCollection;

    /// <summary>请求/响应体预览截断长度</summary>
    private const int MaxBodyPreview = 2000;

    /// <summary>实际监听的 URL（含路径），如 http://127.0.0.1:8001/mcp</summary>
    public string? ListenUrl { get; private set; }

    /// <summary>服务是否在运行</summary>
    public bool IsRunning => _app != null;

    private readonly object _toolLock = new();
    /// <summary>
    /// Feature switches read by BuildCurrentTools; StartAsync loads them from preferences,
    /// ReloadTools replaces them, and StopAsync resets them to defaults.
    /// </summary>
    private McpFeatureOptions _currentFeatures = new();

    public McpHttpServer(AccountService accountService, bool readOnly = false)
    {
        _accountService = accountService;
        _readOnly = readOnly;
    }

    /// <summary>
    /// 启动 Streamable HTTP 服务
    /// </summary>
    public async Task StartAsync(int port = 0, CancellationToken ct = default)
    {
        // A second start while running throws, but after StopAsync the same instance can start
        // again.
        if (_app != null)
            throw new InvalidOperationException("MCP HTTP 服务已启动");

        // With port 0 the system picks the port, and the bound address is read back from app.Urls
        // after start.
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateSlimBuilder();
        // 仅监听回环地址，不暴露到局域网
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        // 日志已由上层 Serilog 接管，这里清空内置日志提供程序避免重复输出
        builder.Logging.ClearProviders();

        // 会话管理器（当前工作账户 / 桶 / on_need 连接池）
        var session = new McpSessionManager(_accountService, _readOnly);

        // Loaded before the tool collection is built, because BuildCurrentTools reads
        // _currentFeatures when it is reached through GetOrCreateToolCollection in the options
        // callback.
        _currentFeatures = _accountService.GetPreferences().McpFeatures.Clone();
        builder.Services
            .AddMcpServer(options =>
            {
                options.ServerInfo = new Implementation
                {
                    Name = "s3lite-mcp",
                    Version = GetAssemblyVersion()
                };
                options.Capabilities = new ServerCapabilities
                {
                    Tools = new ToolsCapability()
                };
                // The SDK keeps this shared collection, so ReloadTools changes the served tool set
                // without restarting the host.
                options.ToolCollection = GetOrCreateToolCollection();
            })
            .WithHttpTransport();

        var app = builder.Build();

        // 请求/响应日志中间件：记录所有请求及响应
        app.Use(async (http, next) =>
        {
            // Timing covers the whole downstream pipeline, including the SDK's handling of the
            // request.
            var sw = Stopwatch.StartNew();
            var method = http.Request.Method;
            var path = http.Request.Path.Value ?? "/";
            bool isStreaming = HttpMethods.IsGet(method); // GET 打开的是 SSE 长连接

            // 1. 记录请求（POST 读取并缓冲可重读的请求体用于诊断）
            string? rpcMethod = null, rpcId = null, bodyPreview = null;
            // Only POST bodies are read, since they carry the JSON-RPC message whose method and id
            // go into the log line.
            if (HttpMethods.IsPost(method))
            {
                // Buffering makes the body seekable, which ReadBodyAsync needs so it can rewind
                // the body for the SDK.
                http.Request.EnableBuffering();
                var body = await ReadBodyAsync(http.Request, MaxBodyPreview);
                if (!string.IsNullOrWhiteSpace(body))
                {
                    // ReadBodyAsync returns up to 2001 characters, so a length over 2000 means the
                    // body was longer; 2001 characters are cut to 2000 plus the marker.
                    bodyPreview = body.Length > MaxBodyPreview ? body[..MaxBodyPreview] + "...(截断)" : body;
                    TryParseRpc(body, out rpcMethod, out rpcId);
                }
            }
            Log.Information(
                "[MCP HTTP] 收到请求: {Method} {Path} | rpc={RpcMethod}({RpcId}) | Body={Body}",
                method, path, rpcMethod ?? "-", rpcId ?? "-", bodyPreview ?? "(无)");

            // Kept so the recorder can forward to it and so the real stream can be put back
            // afterwards.
            var originalBody = http.Response.Body;
            if (isStreaming)
            {
                // SSE 长连接保持开放，不缓冲响应体
                try
                {
                    await next();
                }
                finally
                {
                    sw.Stop();
                    Log.Information(
                        "[MCP HTTP] 回复响应(SSE长连接): {Status} {Path} | {ContentType} | {Elapsed}ms",
                        http.Response.StatusCode, path, http.Response.ContentType ?? "-", sw.ElapsedMilliseconds);
                }
            }
            else
            {
                // 非 SSE：包装响应体以捕获响应字节
                var recorder = new RecordingStream(originalBody, MaxBodyPreview);
                // Everything downstream, including the SDK, now writes through the recorder.
                http.Response.Body = recorder;
                try
                {
                    await next();
                }
                catch (Exception ex)
                {
                    // The failure is logged with its timing and rethrown unchanged; the finally
                    // block still writes the response log line.
                    sw.Stop();
                    Log.Error(ex, "[MCP HTTP] 处理请求异常: {Method} {Path} | {Elapsed}ms", method, path, sw.ElapsedMilliseconds);
                    throw;
                }
                finally
                {
                    // Flushing forwards to the original stream, and restoring it keeps later code
                    // writing to the real response body.
                    await recorder.FlushAsync();
                    http.Response.Body = originalBody;
                    sw.Stop();
                    // Size reports every byte written, while the body shows at most the first 2000
                    // captured bytes.
                    Log.Information(
                        "[MCP HTTP] 回复响应: {Status} {Path} | {ContentType} | {Size}B | {Elapsed}ms | Body={RespBody}",
                        http.Response.StatusCode, path, http.Response.ContentType ?? "-",
                        recorder.BytesWritten, sw.ElapsedMilliseconds,
                        recorder.BytesWritten > 0 ? recorder.CapturedText : "(无)");
                }
            }
        });

        // 映射 SDK MCP 端点
        app.MapMcp("/mcp");

        try
        {
            await app.StartAsync(ct);
        }
        catch
        {
            // 启动失败（如端口占用）时释放已构建的应用和会话
            await app.DisposeAsync();
            // The session was never stored in a field, so it is disposed here rather than by
            // StopAsync.
            session.Dispose();
            throw;
        }

        _app = app;
        _session = session;
        ListenUrl = (app.Urls.FirstOrDefault() ?? $"http://127.0.0.1:{port}") + "/mcp";
    }

    /// <summary>
    /// 停止 MCP 服务
    /// </summary>
    public async Task StopAsync()
    {
        // Stop and dispose errors are swallowed, so cleanup continues past them.
        if (_app != null)
        {
            try
            {
                await _app.StopAsync();
            }
            catch
            {
                // 停止过程中的异常不影响清理流程
            }

            try
            {
                await _app.DisposeAsync();
            }
            catch
            {
                // ignored
            }

            _app = null;
        }

        // Runs even when the host was not running, so a stopped instance's session and tool state
        // are still cleared.
        _session?.Dispose();
        _session = null;

        // Resetting under the lock makes the next StartAsync build a new collection from current
        // preferences.
        lock (_toolLock)
        {
            _toolCollection = null;
            _currentFeatures = new McpFeatureOptions();
        }
        ListenUrl = null;
    }

    private McpServerPrimitiveCollection<McpServerTool> GetOrCreateToolCollection()
    {
        // The lock makes concurrent callers share one collection, with only the first caller
        // building it.
        lock (_toolLock)
        {
            if (_toolCollection != null)
            {
                return _toolCollection;
            }

            var collection = new McpServerPrimitiveCollection<McpServerTool>();
            foreach (var tool in BuildCurrentTools())
            {
                collection.Add(tool);
            }
            _toolCollection = collection;
            return collection;
        }
    }

    /// <summary>
    /// 按新的功能开关热更新工具集（工具列表缓存会通知客户端 tools/list_changed）
    /// </summary>
    public void ReloadTools(McpFeatureOptions features)
    {
        _currentFeatures = features.Clone();

        lock (_toolLock)
        {
            // Before start or after stop there is no collection to refill, so only the stored
            // features change, and StartAsync later replaces them from preferences.
            if (_toolCollection == null)
            {
                return;
            }

            // Clearing and refilling the same instance keeps the SDK's reference valid instead of
            // swapping in a new collection.
            _toolCollection.Clear();
            foreach (var tool in BuildCurrentTools())
            {
                _toolCollection.Add(tool);
            }

            Log.Information("[MCP HTTP] 已按新配置热更新工具集: {Count} 个工具", _toolCollection.Count);
        }
    }

    private IReadOnlyList<McpServerTool> BuildCurrentTools()
    {
        // The registry receives a session accessor; when no session is stored yet, a separate
        // manager is created for it.
        var session = _session ?? new McpSessionManager(_accountService, _readOnly);
        var registry = McpServerHost.CreateRegistry(_accountService, () => session, _readOnly, _currentFeatures);
        return McpSdkAdapter.BuildSdkTools(registry);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal is the same as stopping, so disposing a running server shuts it down.
        await StopAsync();
        GC.SuppressFinalize(this);
    }

    private static string GetAssemblyVersion()
    {
        var ver = typeof(McpHttpServer).Assembly.GetName().Version;
        return ver?.ToString(3) ?? "1.0.0";
    }

    /// <summary>
    /// Returns at most maxLength + 1 characters from one read, so the caller can tell a longer body,
    /// or an empty string on any failure, so logging cannot fail the request.
    /// </summary>
    private static async Task<string> ReadBodyAsync(HttpRequest request, int maxLength)
    {
        try
        {
            // StreamReader 默认 dispose 会关闭基础流，用 leaveOpen:true 避免关闭请求体
            using var reader = new StreamReader(request.Body, Encoding.UTF8, true, -1, leaveOpen: true);
            var buffer = new char[maxLength + 1];
            var count = await reader.ReadAsync(buffer.AsMemory(0, maxLength + 1));
            // 复位可重读性，SDK 仍能读取完整请求体
            request.Body.Position = 0;
            return new string(buffer, 0, count);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Method is kept only when it is a JSON string, while id is taken as text whatever its type,
    /// so 7 gives "7" and "abc" gives abc.
    /// </summary>
    private static void TryParseRpc(string body, out string? method, out string? id)
    {
        method = null;
        id = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("method", out var m) && m.ValueKind == JsonValueKind.String)
                method = m.GetString();
            if (doc.RootElement.TryGetProperty("id", out var i))
                id = i.ToString();
        }
        catch
        {
            // 非 JSON-RPC 请求（如批量或自定义载荷），静默忽略
        }
    }

    /// <summary>
    /// 包装响应流：转发写入的同时捕获前 N 个字节，用于日志记录
    /// </summary>
    private sealed class RecordingStream(Stream inner, int maxCapture) : Stream
    {
        /// <summary>
        /// Holds at most maxCapture bytes, while _bytesWritten counts every byte forwarded.
        /// </summary>
        private readonly MemoryStream _capture = new();
        private long _bytesWritten;

        public long BytesWritten => _bytesWritten;
        public string CapturedText => Encoding.UTF8.GetString(_capture.ToArray());

        public override bool CanRead => inner.CanRead;
        /// <summary>
        /// Length, position and seeking are unsupported because the wrapper only passes reads and
        /// writes through.
        /// </summary>
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Flush() => inner.Flush();
        public override Task FlushAsync(CancellationToken cancellationToken) => inner.FlushAsync(cancellationToken);

        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// Each write reaches the inner stream first, so a write that throws is not recorded.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            inner.Write(buffer, offset, count);
            Record(buffer, offset, count);
        }

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            await inner.WriteAsync(buffer, cancellationToken);
            Record(buffer.Span);
        }

        public override void WriteByte(byte value)
        {
            inner.WriteByte(value);
            Span<byte> s = stackalloc byte[1] { value };
            Record(s);
        }

        private void Record(ReadOnlySpan<byte> data)
        {
            _bytesWritten += data.Length;
            // With maxCapture 2000, 1990 bytes already held and a 50-byte write, remaining is 10,
            // so 10 bytes are kept and BytesWritten grows by 50.
            if (_capture.Length < maxCapture)
            {
                var remaining = maxCapture - (int)_capture.Length;
                _capture.Write(data[..Math.Min(remaining, data.Length)]);
            }
        }

        private void Record(byte[] buffer, int offset, int count) => Record(buffer.AsSpan(offset, count));
    }
}
