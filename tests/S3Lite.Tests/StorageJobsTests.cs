/*
 * Runs each S3Service job, and the preview service built on it, against a live S3 server, once in
 * each addressing style. Each test gets its own connected service and fresh bucket from
 * S3TestServer, fills the bucket through the service, and then checks what the service reads back.
 * The error cases check that a failed connect throws S3OperationException and leaves the service
 * disconnected, and that the server's error code reaches the caller.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using S3Lite.Core.Exceptions;
using S3Lite.Core.Preview;
using S3Lite.Core.Services;

namespace S3Lite.Tests;

/// <summary>Storage jobs through S3Service against the S3 stand-in, in both addressing styles.</summary>
[Collection(S3TestServer.Collection)]
public class StorageJobsTests
{
    /// <summary>
    /// Stores the text as UTF-8. The default "x" is one byte, which is why the listing test expects
    /// Size 1.
    /// </summary>
    private static async Task PutTextAsync(S3Service s3, string bucket, string key, string text = "x")
        => await s3.WriteObjectBytesAsync(bucket, key, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Each case runs once with path-style addressing (true) and once with virtual-hosted
    /// addressing (false).
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ConnectListsBucketsAndUnreachableEndpointFailsWithOwnError(bool pathStyle)
    {
        var account = S3TestServer.Account(pathStyle);
        Assert.True((await AccountProbe.ProbeAsync(account)).Reachable);

        // The using block disposes this connected service before the failing cases, which use a
        // service of their own.
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        using (s3)
        {
            Assert.True(s3.IsConnected);
            Assert.Contains(await s3.ListBucketsAsync(), b => b.Name == bucket);
        }

        // A port nobody listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var deadPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The clone is changed so that the working account can still be used below.
        var dead = account.Clone();
        dead.Endpoint = $"http://127.0.0.1:{deadPort}";
        // Without a proxy, the probe and the connect go straight to the dead port.
        dead.ProxyUrl = null;

        // The probe reports an unreachable endpoint through its result, with an error message, and
        // does not throw.
        var outcome = await AccountProbe.ProbeAsync(dead);
        Assert.False(outcome.Reachable);
        Assert.False(string.IsNullOrEmpty(outcome.Error));
        using var failing = new S3Service();
        await Assert.ThrowsAsync<S3OperationException>(() => failing.ConnectAsync(dead));
        Assert.False(failing.IsConnected);

        // A failed reconnect leaves neither the new client nor the earlier account (virtual-hosted: the endpoint
        // names a bucket that does not exist, so the server answers the connect with an S3 error).
        await failing.ConnectAsync(account);
        var refused = account.Clone();
        refused.Endpoint = pathStyle ? dead.Endpoint : refused.Endpoint.Replace("localhost", "no-such-bucket.localhost");
        await Assert.ThrowsAsync<S3OperationException>(() => failing.ConnectAsync(refused));
        Assert.False(failing.IsConnected);
        // After the failure, neither the new account nor the one used before it is kept as
        // connected.
        Assert.Null(failing.ConnectedAccount);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CreateAndDeleteBucketRefusingNonEmpty(bool pathStyle)
    {
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        using var _ = s3;
        await PutTextAsync(s3, bucket, "a.txt");

        // The server refuses the delete while a.txt exists, and its error code is passed on in the
        // exception.
        var refused = await Assert.ThrowsAsync<S3OperationException>(() => s3.DeleteBucketAsync(bucket));
        Assert.Equal("BucketNotEmpty", refused.S3ErrorCode);

        await s3.DeleteObjectAsync(bucket, "a.txt");
        // Once the bucket is empty the same delete succeeds, and the bucket no longer appears in
        // the listing.
        await s3.DeleteBucketAsync(bucket);
        Assert.DoesNotContain(await s3.ListBucketsAsync(), b => b.Name == bucket);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ListsOneLevelWithPrefixAndAllKeysRecursively(bool pathStyle)
    {
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        using var _ = s3;
        // The keys include a space, a plus sign and non-ASCII characters, so the keys must be
        // encoded correctly on the way in and out.
        foreach (var key in new[] { "top.txt", "docs/a b+c.txt", "docs/文档.txt", "docs/img/p.png", "other/o.txt" })
            await PutTextAsync(s3, bucket, key);

        var root = await s3.ListObjectsAsync(bucket);
        // A one-level listing turns everything below a slash into a folder entry: "docs/" and
        // "other/" stand for five keys.
        Assert.Equal(new[] { "docs/", "other/", "top.txt" }, root.Select(i => i.Key));
        Assert.Equal(new[] { true, true, false }, root.Select(i => i.IsFolder));

        var docs = await s3.ListObjectsAsync(bucket, "docs/");
        // Folder entries come before files here even though "docs/a…" sorts before "docs/img/".
        // Name is the key with the prefix removed.
        Assert.Equal(new[] { "docs/img/", "docs/a b+c.txt", "docs/文档.txt" }, docs.Select(i => i.Key));
        Assert.Equal("a b+c.txt", docs[1].Name);
        Assert.Equal(1, docs[1].Size);

        // The recursive listing returns full keys at every depth. Its order is not fixed, so it is
        // sorted ordinally before the compare.
        var all = await s3.ListAllObjectKeysAsync(bucket, "docs/");
        Assert.Equal(new[] { "docs/a b+c.txt", "docs/img/p.png", "docs/文档.txt" }, all.Order(StringComparer.Ordinal));
        Assert.True(await s3.ObjectExistsAsync(bucket, "docs/文档.txt"));
        Assert.False(await s3.ObjectExistsAsync(bucket, "docs/none.txt"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CreatesFolderWithAndWithoutPlaceholder(bool pathStyle)
    {
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        using var _ = s3;
        // A name without a trailing slash still becomes the folder "plain/".
        await s3.CreateFolderAsync(bucket, "plain");
        await s3.CreateFolderAsync(bucket, "kept/");
        await s3.PutPlaceholderFileAsync(bucket, "kept/", "_empty_dir_");

        var root = await s3.ListObjectsAsync(bucket);
        Assert.Equal(new[] { "kept/", "plain/" }, root.Select(i => i.Key));
        Assert.All(root, i => Assert.True(i.IsFolder));

        // Listing a folder does not return its own marker key, so a folder with no placeholder
        // lists empty.
        Assert.Empty(await s3.ListObjectsAsync(bucket, "plain/"));
        var kept = await s3.ListObjectsAsync(bucket, "kept/");
        Assert.Equal("kept/_empty_dir_", Assert.Single(kept).Key);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DeletesSeveralObjectsAndAFolderWithItsContents(bool pathStyle)
    {
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        using var _ = s3;
        foreach (var key in new[] { "a.txt", "b c.txt", "keep.txt", "dir/x.txt", "dir/sub/y.txt" })
            await PutTextAsync(s3, bucket, key);
        // The explicit "dir/" marker is added as well, so the batch delete below must also remove
        // a key that names the folder itself.
        await s3.CreateFolderAsync(bucket, "dir/");

        await s3.DeleteObjectsAsync(bucket, new[] { "a.txt", "b c.txt" });
        // The app deletes a folder by listing all keys under it, then deleting them in one batch.
        await s3.DeleteObjectsAsync(bucket, await s3.ListAllObjectKeysAsync(bucket, "dir/"));

        // Only keep.txt is left: the two named files, both nested files and the folder marker are
        // all gone.
        Assert.Equal(new[] { "keep.txt" }, (await s3.ListAllObjectKeysAsync(bucket, "")).ToArray());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CopiesObjectAndPresignedUrlFetchesIt(bool pathStyle)
    {
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        using var _ = s3;
        await PutTextAsync(s3, bucket, "src/a b.txt", "hello copy");

        // The source key contains a space, and the copy reads it back byte for byte at a new key.
        await s3.CopyObjectAsync(bucket, "src/a b.txt", bucket, "dst/copy.txt");
        Assert.Equal("hello copy", Encoding.UTF8.GetString(await s3.ReadObjectBytesAsync(bucket, "dst/copy.txt")));

        var url = s3.GetPresignedUrl(bucket, "src/a b.txt", 600);
        // The client has no S3 credentials, so only the signature in the URL lets the GET through.
        using var http = S3TestServer.HttpClientFor(S3TestServer.Account(pathStyle));
        Assert.Equal("hello copy", await http.GetStringAsync(url));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task PreviewsTextImageHeaderAndBinary(bool pathStyle)
    {
        var (s3, bucket) = await S3TestServer.ConnectWithBucketAsync(pathStyle);
        using var _ = s3;
        // Each line is 15 bytes in UTF-8: 9 for the three CJK characters and 6 for " line\n". The
        // file is 3000 bytes, so a first read of 1000 is truncated.
        var text = string.Concat(Enumerable.Repeat("第一行 line\n", 200));
        await PutTextAsync(s3, bucket, "notes.txt", text);
        // PNG signature and IHDR chunk: 3 x 2 pixels.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52,
            0, 0, 0, 3, 0, 0, 0, 2, 8, 2, 0, 0, 0, 0, 0, 0, 0 };
        await s3.WriteObjectBytesAsync(bucket, "pic.png", png, "image/png");
        await s3.WriteObjectBytesAsync(bucket, "blob", new byte[] { 0x7F, 0x45, 0x4C, 0x46, 0, 0, 0, 1, 2, 3, 0, 0, 0xFF, 0xFE });

        var preview = new PreviewService();
        var first = await preview.PreviewAsync(s3, new PreviewRequest(bucket, "notes.txt", 0, 1000, "txt"));
        Assert.Equal("text", first.Type);
        Assert.True(first.Truncated);
        Assert.Equal(Encoding.UTF8.GetByteCount(text), first.TotalSize);
        Assert.StartsWith("第一行 line\n", first.Text);
        // The second read starts at the offset where the first stopped. The two parts joined
        // together must be the file exactly, with no byte lost or repeated.
        var rest = await preview.PreviewAsync(s3, new PreviewRequest(bucket, "notes.txt", first.NextOffset!.Value, first.TotalSize, "txt"));
        Assert.Equal(text, first.Text + rest.Text);
        Assert.False(rest.Truncated);

        var image = await preview.PreviewAsync(s3, new PreviewRequest(bucket, "pic.png", 0, 1024, "png"));
        // The width and height come from the image header itself, not from decoding pixel data.
        Assert.Equal(("image", 3, 2), (image.Type, image.Width, image.Height));
        Assert.Equal(png, image.ImageBytes);

        // No extension is given and the bytes are not text, so the result is "binary" with the
        // full 14-byte size.
        var binary = await preview.PreviewAsync(s3, new PreviewRequest(bucket, "blob"));
        Assert.Equal(("binary", 14L), (binary.Type, binary.TotalSize));
    }
}
