/*
 * Exposes S3 account management and per-session connection handling as named MCP tools, each
 * registered with a description, a parameter list and a handler that returns a JSON string.
 * Account tools call AccountService directly, while connection tools reach the current
 * McpSessionManager through getSession, which is invoked when a handler runs rather than captured
 * at registration. Handlers read arguments through McpToolArgs and check required ones before
 * calling any service or connection. Those that wrap their work in try blocks turn exceptions into
 * McpToolArgs.Error results; account.list, account.get, connection.disconnect and connection.list
 * have no such catch.
 */
using System;
using System.Linq;
using S3Lite.Core.Models;
using S3Lite.Core.Services;

namespace S3Lite.Core.Mcp.Tools
{
    public static class AccountConnectionTools
    {
        /// <summary>
        /// getSession is a factory, not a session: each handler calls it when run, so the tools act
        /// on whatever session it returns at that moment.
        /// </summary>
        public static void Register(McpToolRegistry registry, AccountService accountService, Func<McpSessionManager> getSession)
        {
            // ---- account ----
            registry.Register("account.list", "列出已保存的 S3 账户（不含密钥）", args =>
            {
                // Only Id, Name, Endpoint, Region and ForcePathStyle are projected, so AccessKey,
                // SecretKey and SkipSslVerification never reach the tool output.
                return McpJson.Serialize(new
                {
                    accounts = accountService.GetAccounts().Select(a => new
                    {
                        a.Id,
                        a.Name,
                        a.Endpoint,
                        a.Region,
                        a.ForcePathStyle
                    })
                });
            });

            registry.Register("account.get", "获取指定账户信息（不含密钥）", new[]
            {
                McpToolParameter.Str("account_id", "账户 ID", required: true)
            }, args =>
            {
                var id = McpToolArgs.GetString(args, "account_id");
                // An empty string is rejected just like a missing key, because GetString returns
                // null for absent or null values and IsNullOrEmpty covers both.
                if (string.IsNullOrEmpty(id)) return McpToolArgs.Error("缺少参数 account_id");
                var acc = accountService.GetAccount(id);
                if (acc == null) return McpToolArgs.Error($"账户不存在: {id}");
                return McpJson.Serialize(new { acc.Id, acc.Name, acc.Endpoint, acc.Region, acc.ForcePathStyle });
            });

            registry.Register("account.create", "新建 S3 账号（name/endpoint/access_key/secret_key 必填）", new[]
            {
                McpToolParameter.Str("name", "账户显示名", required: true),
                McpToolParameter.Str("endpoint", "服务端点, 如 https://oss-cn-chengdu.aliyuncs.com", required: true),
                McpToolParameter.Str("access_key", "AccessKey", required: true),
                McpToolParameter.Str("secret_key", "SecretKey", required: true),
                McpToolParameter.Str("region", "区域, 默认 us-east-1", required: false),
                McpToolParameter.Bool("force_path_style", "是否强制路径风格, 默认 false", required: false),
                McpToolParameter.Bool("skip_ssl_verification", "是否跳过 SSL 校验, 默认 false", required: false)
            }, args =>
            {
                var name = McpToolArgs.GetString(args, "name");
                var endpoint = McpToolArgs.GetString(args, "endpoint");
                var accessKey = McpToolArgs.GetString(args, "access_key");
                var secretKey = McpToolArgs.GetString(args, "secret_key");
                // The checks run in a fixed order: name, endpoint, access_key, secret_key. When
                // several fields are missing, only the first one in that order is reported.
                if (string.IsNullOrEmpty(name)) return McpToolArgs.Error("缺少参数 name");
                if (string.IsNullOrEmpty(endpoint)) return McpToolArgs.Error("缺少参数 endpoint");
                if (string.IsNullOrEmpty(accessKey)) return McpToolArgs.Error("缺少参数 access_key");
                if (string.IsNullOrEmpty(secretKey)) return McpToolArgs.Error("缺少参数 secret_key");
                try
                {
                    // Id is not set here; the response reads it from the account AddAccount
                    // returns. The ?? default applies only when region is absent or null, so an
                    // explicit empty string is stored as empty rather than us-east-1. Both
                    // booleans fall back to false when missing or unreadable.
                    var acc = new S3Account
                    {
                        Name = name,
                        Endpoint = endpoint,
                        AccessKey = accessKey,
                        SecretKey = secretKey,
                        Region = McpToolArgs.GetString(args, "region") ?? "us-east-1",
                        ForcePathStyle = McpToolArgs.GetBool(args, "force_path_style"),
                        SkipSslVerification = McpToolArgs.GetBool(args, "skip_ssl_verification"),
                    };
                    var saved = accountService.AddAccount(acc);
                    return McpJson.Serialize(new { ok = true, account_id = saved.Id, saved.Name, saved.Endpoint, saved.Region, saved.ForcePathStyle });
                }
                catch (Exception ex)
                {
                    return McpToolArgs.Error("创建账号失败: " + ex.Message);
                }
            });

            registry.Register("account.delete", "删除 S3 账号（需 confirm=true，危险操作）", new[]
            {
                McpToolParameter.Str("account_id", "账户 ID", required: true),
                McpToolParameter.Bool("confirm", "危险操作确认; 必须传 true 才会执行", required: false)
            }, args =>
            {
                var id = McpToolArgs.GetString(args, "account_id");
                if (string.IsNullOrEmpty(id)) return McpToolArgs.Error("缺少参数 account_id");
                // GetBool yields false for a missing flag, for a string other than true/false, and
                // for any JSON value that is not a literal boolean. Only an explicit true lets the
                // deletion proceed.
                if (!McpToolArgs.GetBool(args, "confirm"))
                    return McpToolArgs.Error("删除账号是危险操作, 请传 confirm=true 确认", "CODE_CONFIRM_REQUIRED");
                try
                {
                    // The account's live connection is dropped before the stored account is
                    // removed, and this runs even when the account turns out not to exist.
                    getSession().Connections.Disconnect(id);
                    // A false return is reported as an error whose hint notes that a repeated
                    // delete has already reached its goal.
                    if (!accountService.DeleteAccount(id))
                        return McpToolArgs.Error($"账号不存在或已被删除: {id}", hint: "删除前请用 account.list 确认账号仍在；若为重复删除，目标已达成可忽略此提示");
                    return McpJson.Serialize(new { ok = true, deleted = id });
                }
                catch (Exception ex)
                {
                    return McpToolArgs.Error("删除账号失败: " + ex.Message);
                }
            });

            // ---- connection ----
            registry.RegisterAsync("connection.connect", "建立到指定账户的 S3 连接", new[]
            {
                McpToolParameter.Str("account_id", "账户 ID", required: true)
            }, async args =>
            {
                var accountId = McpToolArgs.GetString(args, "account_id");
                if (string.IsNullOrEmpty(accountId)) return McpToolArgs.Error("缺少参数 account_id");
                try
                {
                    // Touch and UpdateState run only after ConnectAsync succeeds. If it throws,
                    // the session is left untouched and the catch returns the message with a hint
                    // about configuration and network.
                    var conn = await getSession().Connections.ConnectAsync(accountId);
                    getSession().Touch();
                    getSession().UpdateState();
                    return McpJson.Serialize(new { ok = true, account_id = conn.AccountId, account_name = conn.AccountName });
                }
                catch (Exception ex)
                {
                    return McpToolArgs.Error("连接失败: " + ex.Message, hint: "请检查账户配置或网络可达性");
                }
            });

            registry.Register("connection.disconnect", "断开指定账户的 S3 连接", new[]
            {
                McpToolParameter.Str("account_id", "账户 ID", required: true)
            }, args =>
            {
                var accountId = McpToolArgs.GetString(args, "account_id");
                if (string.IsNullOrEmpty(accountId)) return McpToolArgs.Error("缺少参数 account_id");
                // There is no catch here, and the result does not depend on whether a connection
                // was actually open for this account.
                getSession().Connections.Disconnect(accountId);
                getSession().UpdateState();
                return McpJson.Serialize(new { ok = true });
            });

            registry.Register("connection.list", "列出当前活动连接", args =>
            {
                // list is a deferred LINQ query, so Count() and serialization each enumerate the
                // result of ListConnections separately.
                var list = getSession().Connections.ListConnections()
                    .Select(c => new { c.AccountId, c.AccountName, ConnectedAt = c.ConnectedAt.ToString("yyyy-MM-dd HH:mm:ss") });
                return McpJson.Serialize(new { connections = list, count = list.Count() });
            });

            registry.RegisterAsync("connection.test", "测试账户连接连通性（轻量探活）", new[]
            {
                McpToolParameter.Str("account_id", "账户 ID", required: true)
            }, async args =>
            {
                var accountId = McpToolArgs.GetString(args, "account_id");
                if (string.IsNullOrEmpty(accountId)) return McpToolArgs.Error("缺少参数 account_id");
                try
                {
                    // The probe opens, or reuses, a real connection and leaves it open, so the
                    // session state is updated as connection.connect does.
                    var conn = await getSession().Connections.ConnectAsync(accountId);
                    getSession().UpdateState();
                    // Listing buckets is the actual reachability check. Touch runs only if it
                    // returns, and the response carries just the bucket count.
                    var buckets = await conn.S3.ListBucketsAsync();
                    getSession().Touch();
                    return McpJson.Serialize(new { ok = true, buckets_count = buckets.Count });
                }
                catch (Exception ex)
                {
                    return McpToolArgs.Error("连接测试失败: " + ex.Message);
                }
            });
        }
    }
}
