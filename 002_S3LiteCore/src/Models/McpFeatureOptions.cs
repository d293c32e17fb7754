namespace S3Lite.Core.Models;

/// <summary>
/// MCP 功能开关，控制每个 MCP 工具的启用/禁用状态。
/// 默认启用除删除操作外的选项，删除类操作默认关闭。
/// </summary>
public class McpFeatureOptions
{
    // ========== 账户 ==========
    /// <summary>account.manage — 账户管理，默认开启（支持 add/update）</summary>
    public bool AccountManage { get; set; } = true;

    /// <summary>account.connect — 连接/验证账户，默认开启</summary>
    public bool Connection { get; set; } = true;

    /// <summary>account.delete — 删除账户</summary>
    public bool AccountDelete { get; set; } = false;

    // ========== Bucket 列表 ==========
    /// <summary>bucket.list — 查看 bucket 列表，默认开启</summary>
    public bool Bucket { get; set; } = true;

    /// <summary>bucket.delete — 删除 bucket（高风险，默认关闭）</summary>
    public bool BucketDelete { get; set; } = false;

    // ========== 对象操作 ==========
    /// <summary>object.read — 目录操作（list/mkdir/rename），默认开启</summary>
    public bool ObjectRead { get; set; } = true;

    /// <summary>object.write — 文件写入（copy/move/head/previewText/copyUrl），默认开启</summary>
    public bool ObjectWrite { get; set; } = true;

    /// <summary>object.delete — 文件删除（风险较高，默认关闭）</summary>
    public bool ObjectDelete { get; set; } = false;

    // ========== 克隆 ==========
    public McpFeatureOptions Clone() => new()
    {
        AccountManage = AccountManage,
        AccountDelete = AccountDelete,
        Connection = Connection,
        Bucket = Bucket,
        BucketDelete = BucketDelete,
        ObjectRead = ObjectRead,
        ObjectWrite = ObjectWrite,
        ObjectDelete = ObjectDelete
    };
}
