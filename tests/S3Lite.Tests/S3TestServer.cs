using S3Lite.Core.Models;
using S3Lite.Core.Services;

namespace S3Lite.Tests;

/// <summary>
/// Tests against the S3 stand-in run one after another, apart from the other tests, so their timing checks
/// (speed limits, cancel part way) and everyone else's are not skewed by each other's load.
/// </summary>
[CollectionDefinition(S3TestServer.Collection, DisableParallelization = true)]
public class S3ServerCollection;

/// <summary>
/// The S3 stand-in the storage tests talk to (stubs/s3-server.sh, address in S3LITE_TEST_S3, set by .ci/run).
/// Makes accounts in both addressing styles and connected services with a fresh bucket each.
/// </summary>
public static class S3TestServer
{
    public const string Collection = "S3 server";

    public static string? Url => Environment.GetEnvironmentVariable("S3LITE_TEST_S3")?.TrimEnd('/');

    /// <summary>Skips the calling test when no server address is set.</summary>
    public static string RequireUrl()
    {
        Assert.SkipWhen(string.IsNullOrEmpty(Url), "S3LITE_TEST_S3 is not set (start stubs/s3-server.sh)");
        return Url!;
    }

    /// <summary>
    /// Path style goes through the Minio SDK at the server address. Virtual-hosted style puts the bucket in the
    /// host name (bucket.localhost), which reaches the server through the account's proxy.
    /// </summary>
    public static S3Account Account(bool pathStyle)
    {
        var url = new Uri(RequireUrl());
        return new S3Account
        {
            Name = pathStyle ? "moto-path" : "moto-vhost",
            Endpoint = pathStyle ? url.ToString().TrimEnd('/') : $"http://localhost:{url.Port}",
            AccessKey = "test",
            SecretKey = "test",
            ForcePathStyle = pathStyle,
            ProxyUrl = pathStyle ? null : url.ToString().TrimEnd('/'),
        };
    }

    public static string NewBucketName() => "t-" + Guid.NewGuid().ToString("N")[..20];

    public static async Task<S3Service> ConnectAsync(bool pathStyle)
    {
        var s3 = new S3Service();
        await s3.ConnectAsync(Account(pathStyle));
        return s3;
    }

    /// <summary>Connects and creates a bucket of its own for the caller.</summary>
    public static async Task<(S3Service S3, string Bucket)> ConnectWithBucketAsync(bool pathStyle)
    {
        var s3 = await ConnectAsync(pathStyle);
        var bucket = NewBucketName();
        await s3.CreateBucketAsync(bucket);
        return (s3, bucket);
    }

    /// <summary>An HttpClient that reaches the server the way the given account does (through its proxy).</summary>
    public static HttpClient HttpClientFor(S3Account account) => new(new HttpClientHandler
    {
        Proxy = account.ProxyUrl is null ? null : new System.Net.WebProxy(account.ProxyUrl),
        UseProxy = account.ProxyUrl is not null,
    });
}
