/*
 * Tracks one MCP session and the S3 connections it holds, one per account id. The session's state
 * is derived: UpdateState marks it Active while any connection is open and Idle otherwise, and
 * Terminate ends it by closing all connections. ConnectAsync returns an existing connection when
 * one is already open. Otherwise it creates and connects an S3Service under a single-entry lock,
 * capped at five connections. Each connection owns its S3Service and disposes it. Disposing the
 * session terminates it and then disposes the connection manager, which also disposes the lock.
 */
using System.Collections.Concurrent;
using S3Lite.Core.Models;
using S3Lite.Core.Services;
using Serilog;

namespace S3Lite.Core.Mcp;

public enum McpSessionState
{
    Created, Active, Idle, Terminated
}

public class McpSessionManager : IDisposable
{
    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    public string SessionId { get; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedAt { get; } = DateTime.Now;
    public DateTime LastActivityAt { get; private set; } = DateTime.Now;
    /// <summary>
    /// Starts as Created; only UpdateState moves it to Active or Idle, and only Terminate moves it
    /// to Terminated, which nothing leaves.
    /// </summary>
    public McpSessionState State { get; private set; } = McpSessionState.Created;
    public McpConnectionManager Connections { get; }
    public bool ReadOnly { get; }

    public McpSessionManager(AccountService accountService, bool readOnly = false)
    {
        ReadOnly = readOnly;
        Connections = new McpConnectionManager(accountService);
    }

    public void Touch() => LastActivityAt = DateTime.Now;

    /// <summary>
    /// With one open connection the state becomes Active; after the last disconnect it becomes
    /// Idle. A log line is written only when the state actually changes.
    /// </summary>
    public void UpdateState()
    {
        if (State == McpSessionState.Terminated) return;
        var newState = Connections.HasActiveConnections
            ? McpSessionState.Active
            : McpSessionState.Idle;
        if (newState != State)
        {
            Log.Information("[MCP 会话 {SessionId}] 状态变化: {Old} → {New}", SessionId, State, newState);
            State = newState;
        }
    }

    /// <summary>
    /// The early return makes repeated calls harmless; connections are closed before the state is
    /// set.
    /// </summary>
    public void Terminate()
    {
        if (State == McpSessionState.Terminated) return;
        Log.Information("[MCP 会话 {SessionId}] 终止会话, 断开所有连接", SessionId);
        Connections.DisconnectAll();
        State = McpSessionState.Terminated;
    }

    public void Dispose()
    {
        Terminate();
        // After Terminate the connections are empty, so this second DisconnectAll does nothing;
        // what remains is disposing the lock.
        Connections.Dispose();
    }
}

public class McpConnectionManager : IDisposable
{
    private readonly AccountService _accountService;
    /// <summary>
    /// Keyed by account id, so an account has at most one open connection.
    /// </summary>
    private readonly ConcurrentDictionary<string, McpConnection> _connections = new();
    /// <summary>
    /// A one-slot semaphore serializes connection creation across awaits, which a plain lock
    /// statement cannot span.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private const int MaxConnections = 5;

    public McpConnectionManager(AccountService accountService) => _accountService = accountService;

    public bool HasActiveConnections => !_connections.IsEmpty;

    public async Task<McpConnection> ConnectAsync(string accountId)
    {
        // Lock-free fast path for an account that is already connected.
        if (_connections.TryGetValue(accountId, out var existing))
        {
            existing.Touch();
            return existing;
        }

        await _connectLock.WaitAsync();
        try
        {
            // Re-checked under the lock because another caller may have connected this account
            // while this one waited; without it the second S3Service would overwrite the first
            // without disposing it.
            if (_connections.TryGetValue(accountId, out existing))
            {
                existing.Touch();
                return existing;
            }

            // With five accounts open, a sixth distinct account throws here, while reconnecting
            // one of the five still succeeds through the earlier lookup.
            if (_connections.Count >= MaxConnections)
            {
                Log.Warning("[MCP 连接] 拒绝连接: 已达上限 {Max} 个 (账户 {AccountId})", MaxConnections, accountId);
                throw new InvalidOperationException($"连接数已达上限 ({MaxConnections})");
            }

            // An unknown account fails before any S3Service is created.
            var account = _accountService.GetAccount(accountId)
                ?? throw new InvalidOperationException($"账户不存在: {accountId}");

            var s3 = new S3Service();
            try
            {
                await s3.ConnectAsync(account);
            }
            catch
            {
                // A failed connect disposes the client and rethrows, and nothing is stored.
                s3.Dispose();
                Log.Warning("[MCP 连接] 连接失败 (账户 {AccountId})", accountId);
                throw;
            }

            var conn = new McpConnection(accountId, account.Name, s3);
            // Stored only after a successful connect, so listed connections have all connected.
            _connections[accountId] = conn;
            Log.Information("[MCP 连接] 已建立: {AccountName} ({AccountId})", account.Name, accountId);
            return conn;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public void Disconnect(string accountId)
    {
        // TryRemove lets only one caller obtain and dispose the connection; an unknown id does
        // nothing.
        if (_connections.TryRemove(accountId, out var conn))
        {
            conn.Dispose();
            Log.Information("[MCP 连接] 已断开: {AccountName} ({AccountId})", conn.AccountName, accountId);
        }
    }

    public void DisconnectAll()
    {
        // Keys are copied first because Disconnect removes entries during the loop.
        var ids = _connections.Keys.ToList();
        foreach (var id in ids) Disconnect(id);
    }

    /// <summary>
    /// Returns a copy, so later connects or disconnects do not change it.
    /// </summary>
    public IReadOnlyList<McpConnection> ListConnections() => _connections.Values.ToList();

    public McpConnection? Get(string accountId) =>
        _connections.TryGetValue(accountId, out var c) ? c : null;

    public void Dispose()
    {
        DisconnectAll();
        // After this, a ConnectAsync call that reaches the lock throws ObjectDisposedException.
        _connectLock.Dispose();
    }
}

public class McpConnection : IDisposable
{
    public string AccountId { get; }
    public string AccountName { get; }
    public S3Service S3 { get; }
    public DateTime ConnectedAt { get; } = DateTime.Now;
    public DateTime LastActivityAt { get; private set; } = DateTime.Now;

    public McpConnection(string accountId, string accountName, S3Service s3)
    {
        AccountId = accountId;
        AccountName = accountName;
        S3 = s3;
    }

    public void Touch() => LastActivityAt = DateTime.Now;

    /// <summary>
    /// The connection owns its S3Service; disposing it closes that client.
    /// </summary>
    public void Dispose() => S3.Dispose();
}
