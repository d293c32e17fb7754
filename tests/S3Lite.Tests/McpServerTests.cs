/*
 * Drives the MCP HTTP server end to end through the SDK's MCP client. Each test starts an
 * McpHttpServer on the shared AccountService, applies a tool set with ReloadTools, connects to the
 * listen URL and calls tools, reading every answer as one JSON text block. A tool's own failure is
 * checked as an error object inside that JSON, while a call to a tool missing from the current set
 * surfaces as an McpException. The S3-backed tests need S3LITE_TEST_S3 to point at a running S3
 * server, and they give accounts and buckets random names so repeated runs do not collide.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using S3Lite.Core.Mcp;
using S3Lite.Core.Models;
using S3Lite.Core.Services;

namespace S3Lite.Tests;

/// <summary>
/// Runs alone, after the parallel tests: each AccountService instance rewrites accounts.json from its own cache, so
/// account.create here would otherwise drop accounts that other tests' instances saved meanwhile.
/// </summary>
[CollectionDefinition(nameof(McpServerTests), DisableParallelization = true)]
public class McpServerCollection;

/// <summary>The MCP HTTP server driven by the SDK's own MCP client (real JSON-RPC over Streamable HTTP).</summary>
[Collection(nameof(McpServerTests))]
public class McpServerTests
{
    /// <summary>
    /// The exact set listed under a default McpFeatureOptions on a server that is not read-only,
    /// with no delete tools among them; the assertions sort it first, so the order written here
    /// does not matter.
    /// </summary>
    private static readonly string[] DefaultTools =
    [
        "account.list", "account.get", "account.create",
        "connection.connect", "connection.disconnect", "connection.list", "connection.test",
        "bucket.list", "bucket.exists", "bucket.create",
        "object.list", "object.stat", "object.exists", "object.copy", "object.move", "object.read", "object.read_range",
        "object.preview", "object.write", "object.upload", "object.get_presigned_url",
    ];

    /// <summary>One store for the class (see <see cref="McpServerCollection"/>).</summary>
    private static readonly AccountService Accounts = new();

    /// <summary>
    /// Read on each access, and throws instead of skipping, so the S3-backed tests here fail
    /// outright when the variable is missing, unlike S3TestServer.RequireUrl, which skips.
    /// </summary>
    private static string S3Url => Environment.GetEnvironmentVariable("S3LITE_TEST_S3")
        ?? throw new InvalidOperationException("S3LITE_TEST_S3 is not set (start stubs/s3-server.sh)");

    /// <summary>
    /// The client is ready to use once this returns: callers read ServerInfo and list tools
    /// straight away.
    /// </summary>
    private static async Task<McpClient> ConnectAsync(string url) =>
        await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = new Uri(url) }),
            cancellationToken: TestContext.Current.CancellationToken);

    /// <summary>
    /// Sorted so it compares with a sorted expected list through Assert.Equal; the server is asked
    /// again on every call, so the result follows the last ReloadTools.
    /// </summary>
    private static async Task<string[]> ToolNamesAsync(McpClient client) =>
        (await client.ListToolsAsync(cancellationToken: TestContext.Current.CancellationToken)).Select(t => t.Name).Order().ToArray();

    private static async Task<JsonElement> CallAsync(McpClient client, string tool, Dictionary<string, object?>? args = null)
    {
        // A null args becomes an empty dictionary, so tools without parameters, such as
        // account.list, are called with an empty argument object.
        var result = await client.CallToolAsync(tool, args ?? new(), cancellationToken: TestContext.Current.CancellationToken);
        // Every tool must answer with exactly one text block of JSON, or Assert.Single and IsType
        // fail the test; returning the parsed root lets callers read success fields and the error
        // object the same way.
        return JsonDocument.Parse(Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text).RootElement;
    }

    /// <summary>Starts a server, connects a client and creates a path-style account on the S3 stand-in through account.create.</summary>
    private static async Task<(McpHttpServer Server, McpClient Client, string AccountId)> StartWithAccountAsync(McpFeatureOptions features)
    {
        var server = new McpHttpServer(Accounts);
        // Port 0 lets the system choose a free port; ListenUrl then carries the real one.
        await server.StartAsync(0, TestContext.Current.CancellationToken);
        server.ReloadTools(features);
        var client = await ConnectAsync(server.ListenUrl!);
        // Eight hex characters of a GUID keep account names distinct across runs in the shared
        // store; force_path_style keeps the bucket in the URL path, so the plain server address
        // works as the endpoint.
        var created = await CallAsync(client, "account.create", new()
        {
            ["name"] = "mcp-" + Guid.NewGuid().ToString("N")[..8], ["endpoint"] = S3Url,
            ["access_key"] = "AK", ["secret_key"] = "SK", ["force_path_style"] = true,
        });
        // The caller owns the returned server and client and disposes both.
        return (server, client, created.GetProperty("account_id").GetString()!);
    }

    [Fact]
    public async Task HttpServerListsDefaultToolsManagesAccountsAndFreesItsPortOnStop()
    {
        var server = new McpHttpServer(Accounts);
        await server.StartAsync(0, TestContext.Current.CancellationToken);
        server.ReloadTools(new McpFeatureOptions());
        // The port is read back from the URL rather than taken from the 0 passed in, so the
        // assertion shows that a real port was bound.
        var port = new Uri(server.ListenUrl!).Port;
        Assert.NotEqual(0, port);

        // The client connects to the URL the config snippet hands out.
        var snippet = JsonNode.Parse(McpConfigGenerator.GenerateHttpConfig("s3lite", server.ListenUrl!))!;
        // Follows mcpServers, then the server name, then url, the shape the generated config
        // snippet is expected to have.
        var url = snippet["mcpServers"]!["s3lite"]!["url"]!.GetValue<string>();
        Assert.Equal($"http://127.0.0.1:{port}/mcp", url);
        await using (var client = await ConnectAsync(url))
        {
            Assert.Equal("s3lite-mcp", client.ServerInfo.Name);
            Assert.Equal(DefaultTools.Order(), await ToolNamesAsync(client));

            // The secret gets a distinctive value so the listing check below can search the raw
            // JSON for it.
            var created = await CallAsync(client, "account.create", new()
            {
                ["name"] = "mcp-account", ["endpoint"] = "http://127.0.0.1:9", ["access_key"] = "AK", ["secret_key"] = "top-secret",
            });
            var id = created.GetProperty("account_id").GetString()!;
            // Confirms the tool wrote into the same AccountService instance the test holds.
            Assert.Equal("mcp-account", Accounts.GetAccount(id)!.Name);

            var got = await CallAsync(client, "account.get", new() { ["account_id"] = id });
            Assert.Equal("mcp-account", got.GetProperty("name").GetString());
            var listed = await CallAsync(client, "account.list");
            Assert.Contains(listed.GetProperty("accounts").EnumerateArray(), a => a.GetProperty("id").GetString() == id);
            // The list output must never carry the secret key, anywhere in its raw text.
            Assert.DoesNotContain("top-secret", listed.GetRawText());

            // A tool's own error comes back as its error JSON, not as a protocol failure.
            var missing = await CallAsync(client, "account.get", new() { ["account_id"] = "no-such-id" });
            // The unknown id is echoed in the error message, and the call itself does not throw.
            Assert.Contains("no-such-id", missing.GetProperty("error").GetProperty("message").GetString());
        }

        // The first client is already disposed at the end of its using block, so only the server
        // is stopped here.
        await server.StopAsync();
        Assert.False(server.IsRunning);
        // Stopping must release the listener, or the fixed-port restart below could not bind.
        Assert.False(McpPortManager.IsPortInUse(port));

        // The freed port can be taken again by a fixed-port start.
        await server.StartAsync(port, TestContext.Current.CancellationToken);
        server.ReloadTools(new McpFeatureOptions());
        // With an explicit port, the URL carries that same port.
        Assert.Equal($"http://127.0.0.1:{port}/mcp", server.ListenUrl);
        await using (var again = await ConnectAsync(server.ListenUrl!))
            Assert.Equal(DefaultTools.Order(), await ToolNamesAsync(again));
        // DisposeAsync ends the second run; the server is never stopped explicitly a second time.
        await server.DisposeAsync();
    }

    [Fact]
    public async Task ConnectionAndBucketToolsWorkAgainstS3AndFailAsToolErrorsWithoutAConnection()
    {
        var (server, client, accountId) = await StartWithAccountAsync(new McpFeatureOptions());
        // await using disposes server and client even when an assertion fails partway.
        await using var serverScope = server;
        await using var clientScope = client;
        var bucket = "mcp-" + Guid.NewGuid().ToString("N");

        // With no open connection and no account_id, a bucket tool answers with an error that
        // names connection.connect as the step to take.
        var noConnection = await CallAsync(client, "bucket.list");
        Assert.Contains("connection.connect", noConnection.GetProperty("error").GetProperty("message").GetString());

        Assert.True((await CallAsync(client, "connection.connect", new() { ["account_id"] = accountId })).GetProperty("ok").GetBoolean());
        var connections = await CallAsync(client, "connection.list");
        // The connection list uses the camelCase field accountId, while tool arguments use
        // snake_case account_id.
        Assert.Equal(accountId, Assert.Single(connections.GetProperty("connections").EnumerateArray()).GetProperty("accountId").GetString());
        Assert.True((await CallAsync(client, "connection.test", new() { ["account_id"] = accountId })).GetProperty("ok").GetBoolean());

        Assert.False((await CallAsync(client, "bucket.exists", new() { ["name"] = bucket })).GetProperty("exists").GetBoolean());
        Assert.True((await CallAsync(client, "bucket.create", new() { ["name"] = bucket })).GetProperty("ok").GetBoolean());
        Assert.True((await CallAsync(client, "bucket.exists", new() { ["name"] = bucket })).GetProperty("exists").GetBoolean());
        var buckets = await CallAsync(client, "bucket.list");
        Assert.Contains(buckets.GetProperty("buckets").EnumerateArray(), b => b.GetProperty("name").GetString() == bucket);
        // Upper-case letters and consecutive dots both break the S3 bucket naming rules, so
        // creation must come back as an error object.
        var badName = await CallAsync(client, "bucket.create", new() { ["name"] = "Bad..Name" });
        Assert.True(badName.TryGetProperty("error", out _));

        Assert.True((await CallAsync(client, "connection.disconnect", new() { ["account_id"] = accountId })).GetProperty("ok").GetBoolean());
        // After the disconnect no connection remains, so count is 0.
        Assert.Equal(0, (await CallAsync(client, "connection.list")).GetProperty("count").GetInt32());
        // With account_id a bucket tool opens the connection itself.
        var byId = await CallAsync(client, "bucket.list", new() { ["account_id"] = accountId });
        // At least one bucket, the one created above; other buckets on the server may add to the
        // count.
        Assert.True(byId.GetProperty("count").GetInt32() >= 1);
    }

    [Fact]
    public async Task ObjectToolsWorkAgainstS3AndDeleteToolsAppearAfterReload()
    {
        var (server, client, accountId) = await StartWithAccountAsync(new McpFeatureOptions());
        await using var serverScope = server;
        await using var clientScope = client;
        var bucket = "mcp-" + Guid.NewGuid().ToString("N");
        await CallAsync(client, "connection.connect", new() { ["account_id"] = accountId });
        await CallAsync(client, "bucket.create", new() { ["name"] = bucket });
        // Builds the common bucket-and-key argument set for the object tools below.
        Dictionary<string, object?> Obj(string key) => new() { ["bucket"] = bucket, ["key"] = key };

        // Mixes ASCII with multi-byte characters so that byte sizes differ from character counts.
        var text = "hello world 你好";
        var written = await CallAsync(client, "object.write", new() { ["bucket"] = bucket, ["key"] = "dir/a.txt", ["content"] = text });
        Assert.True(written.GetProperty("written").GetBoolean());

        var listed = await CallAsync(client, "object.list", new() { ["bucket"] = bucket, ["prefix"] = "dir/" });
        Assert.Equal("dir/a.txt", Assert.Single(listed.GetProperty("items").EnumerateArray()).GetProperty("key").GetString());
        // UTF-8 size: "hello world " is 12 bytes and each of the two CJK characters is 3, giving
        // 18 bytes for 14 characters.
        var size = System.Text.Encoding.UTF8.GetByteCount(text);
        Assert.Equal(size, (await CallAsync(client, "object.stat", Obj("dir/a.txt"))).GetProperty("size").GetInt64());
        Assert.Equal(text, (await CallAsync(client, "object.read", Obj("dir/a.txt"))).GetProperty("content").GetString());
        // Offset and length count bytes: bytes 6 to 10 of the text spell "world".
        var range = await CallAsync(client, "object.read_range", new() { ["bucket"] = bucket, ["key"] = "dir/a.txt", ["offset"] = 6, ["length"] = 5 });
        Assert.Equal("world", range.GetProperty("content").GetString());
        var preview = await CallAsync(client, "object.preview", Obj("dir/a.txt"));
        Assert.Equal(text, preview.GetProperty("content").GetProperty("text").GetString());
        Assert.True((await CallAsync(client, "object.exists", Obj("dir/a.txt"))).GetProperty("exists").GetBoolean());

        // Without a destination bucket, the copy lands in the source bucket; the move below finds
        // b.txt there.
        await CallAsync(client, "object.copy", new() { ["source_bucket"] = bucket, ["source_key"] = "dir/a.txt", ["dest_key"] = "b.txt" });
        await CallAsync(client, "object.move", new() { ["bucket"] = bucket, ["source_key"] = "b.txt", ["dest_key"] = "c.txt" });
        Assert.False((await CallAsync(client, "object.exists", Obj("b.txt"))).GetProperty("exists").GetBoolean());
        Assert.Equal(text, (await CallAsync(client, "object.read", Obj("c.txt"))).GetProperty("content").GetString());
        // A move onto its own key is refused before the copy and leaves the object in place.
        var self = await CallAsync(client, "object.move", new() { ["bucket"] = bucket, ["source_key"] = "c.txt", ["dest_key"] = "c.txt" });
        Assert.Contains("相同", self.GetProperty("error").GetProperty("message").GetString());
        Assert.True((await CallAsync(client, "object.exists", Obj("c.txt"))).GetProperty("exists").GetBoolean());

        // Written under the test config home so the upload tool has a real local file to read.
        var local = Path.Combine(TestEnvironment.ConfigHome, Guid.NewGuid().ToString("N") + ".bin");
        await File.WriteAllBytesAsync(local, [1, 2, 3, 4], TestContext.Current.CancellationToken);
        var upload = new Dictionary<string, object?> { ["bucket"] = bucket, ["key"] = "up.bin", ["local_path"] = local };
        Assert.Equal(4, (await CallAsync(client, "object.upload", upload)).GetProperty("size").GetInt64());
        // A second upload to the same key is refused without confirmation and answers with the
        // CODE_CONFIRM_REQUIRED hint.
        Assert.Equal("CODE_CONFIRM_REQUIRED", (await CallAsync(client, "object.upload", upload)).GetProperty("error").GetProperty("hint").GetString());

        var presigned = (await CallAsync(client, "object.get_presigned_url", Obj("c.txt"))).GetProperty("url").GetString()!;
        // The presigned URL works from a plain HttpClient with no credentials and returns the
        // object's text.
        using (var http = new HttpClient())
            Assert.Equal(text, await http.GetStringAsync(presigned, TestContext.Current.CancellationToken));

        // Delete tools are off by default and come in on reload, without a restart.
        Assert.DoesNotContain("object.delete", await ToolNamesAsync(client));
        // The same connected client sees the new tools on its next listing, with no restart and no
        // reconnect.
        server.ReloadTools(new McpFeatureOptions { ObjectDelete = true });
        Assert.Contains("object.delete_many", await ToolNamesAsync(client));

        // Deleting without confirm answers with the confirmation hint and leaves the object in
        // place.
        var unconfirmed = await CallAsync(client, "object.delete", Obj("c.txt"));
        Assert.Equal("CODE_CONFIRM_REQUIRED", unconfirmed.GetProperty("error").GetProperty("hint").GetString());
        await CallAsync(client, "object.delete", new() { ["bucket"] = bucket, ["key"] = "c.txt", ["confirm"] = true });
        Assert.False((await CallAsync(client, "object.exists", Obj("c.txt"))).GetProperty("exists").GetBoolean());
        // The bucket holds dir/a.txt, up.bin and c.txt; with c.txt gone, deleting these two
        // removes 2 and leaves it empty.
        var many = await CallAsync(client, "object.delete_many", new() { ["bucket"] = bucket, ["keys"] = new[] { "dir/a.txt", "up.bin" }, ["confirm"] = true });
        Assert.Equal(2, many.GetProperty("count").GetInt32());
        Assert.Equal(0, (await CallAsync(client, "object.list", new() { ["bucket"] = bucket })).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task FeatureSwitchesAndReadOnlyModeDecideTheListedTools()
    {
        // Read-only is set in the constructor, so no feature switch can bring the write tools
        // back.
        await using var server = new McpHttpServer(Accounts, readOnly: true);
        await server.StartAsync(0, TestContext.Current.CancellationToken);
        // Every delete switch is on, so any delete tool that appears would show that read-only
        // mode was ignored.
        var allOn = new McpFeatureOptions { AccountDelete = true, BucketDelete = true, ObjectDelete = true };
        server.ReloadTools(allOn);
        await using var client = await ConnectAsync(server.ListenUrl!);

        // Read-only drops every write tool, account create/delete and connect/disconnect included, even with their switches on.
        string[] readOnlyTools =
        [
            "account.list", "account.get", "connection.list", "connection.test",
            "bucket.list", "bucket.exists", "object.list", "object.stat", "object.exists", "object.read", "object.read_range",
            "object.preview", "object.get_presigned_url",
        ];
        Assert.Equal(readOnlyTools.Order(), await ToolNamesAsync(client));
        // A tool that is not in the set fails as a protocol error (McpException), unlike the error
        // JSON a listed tool returns.
        await Assert.ThrowsAnyAsync<ModelContextProtocol.McpException>(async () =>
            await client.CallToolAsync("object.write", new Dictionary<string, object?>(), cancellationToken: TestContext.Current.CancellationToken));

        // Each switch turns its own group off.
        server.ReloadTools(new McpFeatureOptions
        {
            AccountDelete = true, Connection = false, Bucket = false, ObjectRead = false,
        });
        // Only the two read-only account tools remain, in sorted order.
        Assert.Equal(["account.get", "account.list"], await ToolNamesAsync(client));
    }
}
