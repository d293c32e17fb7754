/*
 * Turns failures during an S3 operation into one exception that carries an S3 error code, an HTTP
 * status, a request ID, a readable message and a suggested action. FromS3Exception first collects
 * the code, status and request ID from a MinIO response or from an exception that was already
 * wrapped. It then fills defaults for known MinIO exception types, or returns early with fixed
 * texts for connection, null-reference, HTTP and XML failures. All remaining cases go through
 * GetFriendlyError. GetFullReport joins whichever fields are set into multi-line text.
 */
using System.Xml;
using Minio.Exceptions;
using Minio.DataModel.Result;

namespace S3Lite.Core.Exceptions;

public class S3OperationException : Exception
{
    public string? S3ErrorCode { get; }
    public int? HttpStatusCode { get; }
    public string? RequestId { get; }
    public string FriendlyMessage { get; }
    public string? SuggestedAction { get; }

    public S3OperationException(string friendlyMessage, string? s3ErrorCode = null, int? httpStatusCode = null,
        string? requestId = null, string? suggestedAction = null, Exception? innerException = null)
        : base(friendlyMessage, innerException)
    {
        FriendlyMessage = friendlyMessage;
        S3ErrorCode = s3ErrorCode;
        HttpStatusCode = httpStatusCode;
        RequestId = requestId;
        SuggestedAction = suggestedAction;
    }

    /// <summary>
    /// The report always starts with the friendly message, and each optional field adds its own
    /// line only when it is set. An exception with no extra data therefore gives a single line, and
    /// only the inner exception's message is included, not its stack.
    /// </summary>
    public string GetFullReport()
    {
        var report = $"错误: {FriendlyMessage}";
        if (S3ErrorCode != null) report += $"\nS3错误码: {S3ErrorCode}";
        if (HttpStatusCode.HasValue) report += $"\nHTTP状态码: {HttpStatusCode}";
        if (RequestId != null) report += $"\nRequestID: {RequestId}";
        if (SuggestedAction != null) report += $"\n建议操作: {SuggestedAction}";
        if (InnerException != null) report += $"\n原始异常: {InnerException.Message}";
        return report;
    }

    /// <summary>
    /// Every result prefixes the message with the operation in brackets, as in "[Upload] ...", and
    /// keeps the original exception as InnerException.
    /// </summary>
    public static S3OperationException FromS3Exception(Exception ex, string operation)
    {
        string? s3Code = null;
        int? httpCode = null;
        string? requestId = null;

        if (ex is MinioException minio)
        {
            if (minio.Response != null)
            {
                s3Code = minio.Response.Code;
                requestId = minio.Response.RequestId;
            }
            // The property pattern binds only when a status is present. The cast then gives its
            // number, so NotFound becomes 404.
            if (minio.ServerResponse?.StatusCode is { } sc)
                httpCode = (int)sc;
        }
        else if (ex is S3OperationException inner)
        {
            // 虚拟主机风格客户端已从错误体解析出错误码与状态码, 重新包装时沿用
            s3Code = inner.S3ErrorCode;
            httpCode = inner.HttpStatusCode;
            requestId = inner.RequestId;
        }

        // The ??= operator only fills gaps, so a code or status already read from the response
        // wins. An AccessDeniedException with no Response ends up with AccessDenied and 403.
        if (ex is AccessDeniedException)
        {
            s3Code ??= "AccessDenied";
            httpCode ??= 403;
        }
        else if (ex is BucketNotFoundException)
        {
            s3Code ??= "NoSuchBucket";
            httpCode ??= 404;
        }
        else if (ex is InvalidBucketNameException)
        {
            s3Code ??= "InvalidBucketName";
            httpCode ??= 400;
        }
        else if (ex is ConnectionException)
        {
            // Connection, null-reference, HTTP and XML failures return here with no status or
            // request ID, so their codes never reach GetFriendlyError.
            return new S3OperationException(
                $"[{operation}] 无法连接到S3服务",
                "ConnectionError",
                suggestedAction: "请检查: 1) Endpoint地址是否正确 2) 网络是否通畅 3) 是否需要配置HTTP代理 4) 自签名证书是否需要跳过验证",
                innerException: ex);
        }
        else if (ex is NullReferenceException)
        {
            return new S3OperationException(
                $"[{operation}] S3 SDK内部错误 (NullReference)",
                "SdkInternalError",
                suggestedAction: "可能原因: 1) Endpoint地址/端口不正确 2) 服务端不是标准S3协议 3) 凭据格式不正确 4) 网络问题导致响应被截断",
                innerException: ex);
        }
        else if (ex is HttpRequestException httpex)
        {
            return new S3OperationException(
                $"[{operation}] 网络请求失败: {httpex.Message}",
                "NetworkError",
                suggestedAction: "请检查: 1) Endpoint地址是否正确 2) 网络是否通畅 3) DNS解析是否正常 4) 是否需要配置代理",
                innerException: ex);
        }
        else if (ex is XmlException)
        {
            return new S3OperationException(
                $"[{operation}] 服务端返回了无法解析的响应",
                "InvalidResponse",
                suggestedAction: "可能原因: 1) Endpoint地址不正确(非S3服务) 2) 代理服务器拦截了请求 3) 服务端返回了HTML而非XML",
                innerException: ex);
        }

        // If s3Code is NoSuchKey, the object-not-found text is used whatever the status. If the
        // code is null and the status is 503, the service-unavailable text is used.
        var (friendly, action) = GetFriendlyError(s3Code, httpCode, ex.Message);
        return new S3OperationException($"[{operation}] {friendly}", s3Code, httpCode, requestId, action, ex);
    }

    /// <summary>
    /// The error code is matched first. The HTTP status is checked only when the code is null or
    /// not listed, and when neither matches, the raw message is shown with no suggested action.
    /// </summary>
    private static (string friendly, string? action) GetFriendlyError(string? errorCode, int? httpCode, string rawMessage)
    {
        return errorCode switch
        {
            "AccessDenied" => ("访问被拒绝，AccessKey/SecretKey无权限或已失效", "请检查: 1) AccessKey和SecretKey是否正确 2) 该Key是否有对应Bucket的访问权限"),
            "InvalidAccessKeyId" => ("AccessKey ID不存在", "请确认AccessKey ID是否正确，是否已被删除"),
            "SignatureDoesNotMatch" => ("签名验证失败，SecretKey可能错误", "请检查SecretKey是否正确，注意前后空格"),
            "NoSuchBucket" => ("Bucket不存在", "请确认Bucket名称拼写正确，或该Bucket是否已被删除"),
            "NoSuchKey" => ("对象不存在", "请确认文件路径是否正确，或该文件是否已被删除"),
            "BucketAlreadyExists" => ("Bucket名称已被占用", "S3 Bucket名称全局唯一，请换一个名称重试"),
            "InvalidBucketName" => ("Bucket名称不合法", "Bucket名称须: 3-63字符, 只含小写字母/数字/连字符, 以字母或数字开头结尾"),
            "RequestTimeTooSkewed" => ("请求时间与服务器时间偏差过大", "请检查本机系统时间是否准确，同步系统时钟后重试"),
            "ConnectionPoolFull" => ("连接池已满，请求被拒绝", "请减少并发传输数量，或稍后重试"),
            "XMinioServerNotInitialized" => ("MinIO服务尚未初始化完成", "请稍后重试，MinIO服务正在启动中"),
            _ => httpCode switch
            {
                403 => ("认证失败或无权限", "请检查AccessKey/SecretKey是否正确，以及该账户是否具有相应权限"),
                404 => ("请求的资源不存在", "请确认路径和资源名称是否正确"),
                500 => ("S3服务端内部错误", "这通常是服务端问题，请稍后重试；如持续出现请联系服务端管理员"),
                503 => ("S3服务暂时不可用", "服务端负载过高或维护中，请稍后重试"),
                _ => ($"S3操作失败: {rawMessage}", null as string)
            }
        };
    }
}
