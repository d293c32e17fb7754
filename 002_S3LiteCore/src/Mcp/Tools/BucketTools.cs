/*
 * Provides MCP tools to list, check, create and delete S3 buckets, each resolving its S3Service
 * through RequireConnectionAsync. That helper either uses the account named by account_id,
 * connecting it on demand, or falls back to the first connection the session already holds.
 * Argument and confirmation checks run before any connection is resolved, so rejected calls never
 * reach S3. Exceptions from connecting or from S3 are returned through McpToolArgs.Error with only
 * their message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace S3Lite.Core.Mcp.Tools
{
    public static class BucketTools
    {
        /// <summary>
        /// The first and last characters must be a lowercase letter or digit, with 1–61 characters
        /// of [a-z0-9.-] between them, which alone bounds the length to 3–63. The lookahead rejects
        /// any run of two dots. For example, my.bucket-1 matches, while ab (too short), a..b and
        /// bucket- do not.
        /// </summary>
        public static readonly Regex BucketNameRegex = new(@"^(?!.*\.\.)[a-z0-9][a-z0-9.-]{1,61}[a-z0-9]$", RegexOptions.Compiled);

        public static void Register(McpToolRegistry registry, Func<McpSessionManager> getSession)
        {
            registry.RegisterAsync("bucket.list", "列出当前连接的所有桶", new[]
            {
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            }, async args =>
            {
                try
                {
                    var s3 = await RequireConnectionAsync(getSession, args);
                    var buckets = await s3.ListBucketsAsync();
                    return McpJson.Serialize(new
                    {
                        buckets = buckets.Select(b => new { b.Name, b.FormattedCreationDate }),
                        count = buckets.Count
                    });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

            registry.RegisterAsync("bucket.exists", "检查桶是否存在", new[]
            {
                McpToolParameter.Str("name", "桶名", required: true),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            }, async args =>
            {
                var name = McpToolArgs.GetString(args, "name");
                if (string.IsNullOrEmpty(name)) return McpToolArgs.Error("缺少参数 name");
                try
                {
                    var s3 = await RequireConnectionAsync(getSession, args);
                    var buckets = await s3.ListBucketsAsync();
                    // Existence means the exact, case-sensitive name appears among the buckets
                    // that this account's ListBucketsAsync returns.
                    var exists = buckets.Any(b => b.Name == name);
                    return McpJson.Serialize(new { name, exists });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

            registry.RegisterAsync("bucket.create", "创建桶（含命名规则校验）", new[]
            {
                McpToolParameter.Str("name", "桶名 (3-63 字符, 小写字母/数字/连字符/点)", required: true),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            }, async args =>
            {
                var name = McpToolArgs.GetString(args, "name");
                if (string.IsNullOrEmpty(name)) return McpToolArgs.Error("缺少参数 name");
                // Validation happens before RequireConnectionAsync, so an invalid name never opens
                // a connection.
                if (name.Length < 3 || name.Length > 63 || !BucketNameRegex.IsMatch(name))
                    return McpToolArgs.Error($"桶名无效: {name} (3-63字符, 仅小写字母/数字/连字符/点, 不能以点/连字符结尾, 不能连续点)");
                try
                {
                    var s3 = await RequireConnectionAsync(getSession, args);
                    await s3.CreateBucketAsync(name);
                    return McpJson.Serialize(new { ok = true, bucket = name });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });

            registry.RegisterAsync("bucket.delete", "删除桶（需 confirm=true，危险操作）", new[]
            {
                McpToolParameter.Str("name", "桶名", required: true),
                McpToolParameter.Bool("confirm", "危险操作确认; 必须传 true 才会执行", required: false),
                McpToolParameter.Str("account_id", "账户 ID; 省略则用当前活动连接", required: false)
            }, async args =>
            {
                var name = McpToolArgs.GetString(args, "name");
                if (string.IsNullOrEmpty(name)) return McpToolArgs.Error("缺少参数 name");
                // Without confirm=true the call returns here, before a connection is resolved or
                // anything is deleted.
                if (!McpToolArgs.GetBool(args, "confirm"))
                    return McpToolArgs.Error("删除桶是危险操作, 请传 confirm=true 确认", "CODE_CONFIRM_REQUIRED");
                try
                {
                    var s3 = await RequireConnectionAsync(getSession, args);
                    await s3.DeleteBucketAsync(name);
                    return McpJson.Serialize(new { ok = true, bucket = name });
                }
                catch (Exception ex) { return McpToolArgs.Error(ex); }
            });
        }

        /// <summary>解析/建立连接; 返回可用 S3Service。任一账户可用。</summary>
        public static async Task<Services.S3Service> RequireConnectionAsync(Func<McpSessionManager> getSession, IDictionary<string, object?> args)
        {
            // Any exception from ConnectAsync, or the InvalidOperationException below, propagates
            // to the tool handlers above, whose catch turns it into an error result.
            var session = getSession();
            var accountId = McpToolArgs.GetString(args, "account_id");
            McpConnection? conn;
            if (!string.IsNullOrEmpty(accountId))
            {
                // An existing connection for that account is reused, and ConnectAsync runs only
                // when Get returns null. UpdateState runs in both cases.
                conn = session.Connections.Get(accountId);
                if (conn == null) conn = await session.Connections.ConnectAsync(accountId);
                session.UpdateState();
            }
            else
            {
                // Without account_id, whichever connection ListConnections yields first is used,
                // and no new connection is opened.
                conn = session.Connections.ListConnections().FirstOrDefault();
            }
            // Reaching here with null means no account_id was given and the session holds no
            // connections. The message points the caller to connection.connect.
            if (conn == null)
                throw new InvalidOperationException("无活动连接, 请先调用 connection.connect 建立连接");
            conn.Touch();
            return conn.S3;
        }
    }
}
