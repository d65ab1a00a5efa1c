/*
 * Retries a call that throws CloudError for as long as Seconds gives a non-zero delay. Status 429
 * and a busy 503 are retried, and every other error is rethrown. Retries stop after 5 minutes from
 * the first call, or after 60 minutes when a busy message mentions a directory or an index. Verify
 * runs four self-checks of these rules.
 */
using System;
using System.Threading;
using System.Diagnostics;

internal static class ServiceWait
{
    public static int Seconds(CloudError error, int attempt)
    {
        // With 429, RetryAfter is used, or 60 seconds when none was sent.
        if (error.Status == 429) return error.RetryAfter <= 0 ? 60 : error.RetryAfter;
        // The busy backoff is 5 << min(attempt, 3), capped at 30: attempts 0, 1, 2 and 3 give 5,
        // 10, 20 and 30. A larger RetryAfter overrides it.
        if (error.Status == 503 && (error.Reason == "space_busy" || error.Message.Contains("空间正在处理")))
            return Math.Max(error.RetryAfter, Math.Min(30, 5 << Math.Min(attempt, 3)));
        return 0;
    }

    public static T Run<T>(Func<T> invoke, CancellationToken cancel, Action<string> notice = null,
        Action<int, CancellationToken, Action<string>> wait = null,
        Action<CloudError, int> waiting = null)
    {
        var clock = Stopwatch.StartNew();
        int attempt = 0;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            try { return invoke(); }
            catch (CloudError error)
            {
                // The increment is postfix, so the first retry uses attempt 0.
                int seconds = Seconds(error, attempt++);
                bool backup = error.Reason == "space_busy" && (error.Message.Contains("目录") || error.Message.Contains("索引"));
                // The time limit is checked only after a failure, so a wait that has already
                // started can run past it.
                if (seconds == 0 || clock.Elapsed.TotalMinutes >= (backup ? 60 : 5)) throw;
                var tell = notice == null ? null : new Action<string>(value =>
                    notice((error.Status == 429 ? "平台请求限流，" : "空间暂时忙碌，") + value));
                if (waiting != null) waiting(error, seconds);
                // A supplied wait replaces the countdown completely. The countdown ticks once per
                // second and throws as soon as cancellation is signalled.
                if (wait != null) wait(seconds, cancel, tell);
                else for (int i = seconds; i > 0; i--)
                {
                    if (tell != null) tell("等待 " + i + " 秒后自动继续");
                    if (cancel.WaitHandle.WaitOne(1000)) cancel.ThrowIfCancellationRequested();
                }
            }
        }
    }

    /// <summary>
    /// Returns 4 when all four checks pass. A 429 with RetryAfter 7 must reach the wait as 7 and
    /// then succeed on the second call. A 401 must be rethrown without waiting. Cancelling inside
    /// the wait must stop after one call. A 503 without a busy reason and a 422 must both give zero
    /// seconds.
    /// </summary>
    public static int Verify()
    {
        int checks = 0;
        int calls = 0;
        var value = Run(() => { if (++calls == 1) throw new CloudError("limited", 429, "rate_limited", 7); return 42; },
            CancellationToken.None, null,
            (s, c, n) => { if (s != 7) throw new Exception("重试时间丢失"); });
        if (value != 42 || calls != 2) throw new Exception("限流未自动继续");
        checks++;

        try
        {
            Run<int>(() => { throw new CloudError("expired", 401); }, CancellationToken.None, null,
                (s, c, n) => { throw new Exception("授权错误被重试"); }, null);
            throw new Exception("授权错误未拒绝");
        }
        catch (CloudError error) { if (error.Status != 401) throw; checks++; }

        using (var stop = new CancellationTokenSource())
        {
            calls = 0;
            try
            {
                Run<int>(() => { calls++; throw new CloudError("busy", 503, "space_busy", 5); },
                    stop.Token, null, (s, c, n) => { stop.Cancel(); c.ThrowIfCancellationRequested(); }, null);
                throw new Exception("等待不能取消");
            }
            catch (OperationCanceledException) { if (calls != 1) throw new Exception("取消后仍请求"); checks++; }
        }

        if (Seconds(new CloudError("migration", 503, "", 0), 0) != 0 ||
            Seconds(new CloudError("file missing", 422, "", 0), 0) != 0)
            throw new Exception("永久错误被重试");
        checks++;
        return checks;
    }
}
