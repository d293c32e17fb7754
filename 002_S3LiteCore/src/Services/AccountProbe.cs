/*
 * Tests whether an account can connect by racing the connect task against a timer and turning
 * every outcome into a ProbeOutcome instead of an exception. Unless a connector is injected, it
 * creates its own S3Service for the attempt and disposes it once that attempt has finished.
 */
using Serilog;
using S3Lite.Core.Exceptions;
using S3Lite.Core.Models;

namespace S3Lite.Core.Services;

/// <summary>
/// 无副作用连通性探测：ConnectAsync → 捕获异常 → 分类返回。
/// 用于 Add/Edit 对话框的“测试连接”按钮，不更改任何持久化状态。
/// </summary>
public static class AccountProbe
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <param name="connector">
    /// 可注入的连接实现，默认用 <see cref="S3Service.ConnectAsync"/>。
    /// 测试时可替换为抛假异常的 lambda。
    /// </param>
    public static async Task<ProbeOutcome> ProbeAsync(
        S3Account account,
        TimeSpan? timeout = null,
        Func<S3Account, Task>? connector = null)
    {
        var limit = timeout ?? DefaultTimeout;
        // Only a service created here is owned and disposed by this method; an injected connector
        // manages its own resources.
        var ownedService = connector == null ? new S3Service() : null;
        Task connect;
        // 注入的连接实现同步抛出时也按失败结果返回，而非把异常抛给调用方
        try
        {
            connect = connector != null
                ? connector(account)
                : ownedService!.ConnectAsync(account);
        }
        catch (Exception ex)
        {
            connect = Task.FromException(ex);
        }

        // 超时竞速：避免 UI 线程无限等待
        var winner = await Task.WhenAny(connect, Task.Delay(limit));
        // On timeout the method returns before the try block, so the finally disposal does not
        // run; the continuation disposes the owned service after the abandoned attempt ends.
        if (!ReferenceEquals(winner, connect))
        {
            // 调用方关闭对话框时仍可观察任务异常，避免产生未观察 Task 异常。
            if (ownedService != null)
            {
                _ = connect.ContinueWith(t =>
                {
                    _ = t.Exception;
                    ownedService.Dispose();
                }, TaskScheduler.Default);
            }
            return ProbeOutcome.Fail($"超时 (>{limit.TotalSeconds:0}s)");
        }
        try
        {
            await connect;
            return ProbeOutcome.Ok();
        }
        catch (S3OperationException ex)
        {
            return ProbeOutcome.Fail(ex.FriendlyMessage);
        }
        catch (Exception ex)
        {
            return ProbeOutcome.Fail(ex.Message);
        }
        finally
        {
            ownedService?.Dispose();
        }
    }
}
