/*
 * Runs caller-supplied jobs on one to four concurrent workers and keeps jobs that share a
 * destination from running at the same time. Pump pulls jobs on demand from a take callback under
 * a single lock. It records in-flight jobs and their destinations so take can skip them. Run works
 * over a fixed list and holds a lock object per destination. Both flatten worker failures and
 * rethrow a 401 CloudError ahead of any other error, and Verify exercises both and returns how
 * many checks passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal static class ParallelQueue
{
    /// <summary>按并发位逐个补位，避免长文件拖住整批启动。</summary>
    public static void Pump<T>(int count, CancellationToken token,
        Func<ISet<T>, ISet<string>, T> take,
        Func<T, string> destination, Action<T> action) where T : class
    {
        // Any worker count outside 1 to 4 throws before any job starts.
        if (count < 1 || count > 4) throw new ArgumentOutOfRangeException("count");
        // active and paths are shared with take and are only read or changed while gate is held;
        // destinations compare ignoring case.
        var gate = new object();
        var active = new HashSet<T>();
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var workers = Enumerable.Range(0, count).Select(n => Task.Run(() =>
        {
            while (true)
            {
                T job;
                lock (gate)
                {
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        // take sees the in-flight jobs and destinations so it can skip them; a
                        // null result means nothing can start right now.
                        job = take(active, paths);
                        if (job != null) { active.Add(job); paths.Add(destination(job)); break; }
                        // With nothing startable and nothing in flight this worker ends, and the
                        // pump finishes once every worker has ended.
                        if (active.Count == 0) return;
                        // Waits for a finishing job's PulseAll or at most 250 ms, then asks take
                        // again; the timeout picks up jobs made ready elsewhere without a pulse,
                        // as in the resume check below.
                        Monitor.Wait(gate, 250);
                    }
                }
                // The finally releases the job and its destination even when action throws, and
                // wakes waiting workers so they retry take.
                try { action(job); }
                finally { lock (gate) { active.Remove(job); paths.Remove(destination(job)); Monitor.PulseAll(gate); } }
            }
        })).ToArray();
        try { Task.WaitAll(workers); }
        catch (AggregateException ex)
        {
            var e = ex.Flatten().InnerExceptions;
            // A 401 CloudError is rethrown in preference to whichever error comes first, so an
            // authorization failure is not hidden by other worker errors.
            throw e.OfType<CloudError>().FirstOrDefault(x => x.Status == 401) ??
                e.First();
        }
    }

    public static void Run<T>(IList<T> jobs, int count, CancellationToken token,
        Func<T, string> destination, Action<T> action)
    {
        if (count < 1 || count > 4) throw new ArgumentOutOfRangeException("count");
        // Creates one lock object per distinct destination before the loop starts, so the
        // dictionary is only read while jobs run in parallel.
        var locks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var job in jobs)
        {
            var path = destination(job);
            if (!locks.ContainsKey(path)) locks[path] = new object();
        }
        try
        {
            // With an already cancelled token, Parallel.ForEach throws OperationCanceledException
            // directly; that exception passes this catch unchanged, and the cancellation check
            // below relies on it.
            Parallel.ForEach(jobs, new ParallelOptions
            {
                MaxDegreeOfParallelism = count,
                CancellationToken = token
            }, job =>
            {
                // Jobs with the same destination, ignoring case, run one after another, while
                // different destinations proceed up to count at a time.
                lock (locks[destination(job)])
                {
                    token.ThrowIfCancellationRequested();
                    action(job);
                }
            });
        }
        catch (AggregateException ex)
        {
            var errors = ex.Flatten().InnerExceptions;
            throw errors.OfType<CloudError>().FirstOrDefault(x => x.Status == 401) ??
                errors.First();
        }
    }

    public static int Verify()
    {
        // Every check throws on failure, so a normal return is 9: four worker counts, then five
        // single checks.
        int passed = 0;
        foreach (var count in new[] { 1, 2, 3, 4 })
        {
            int active = 0, peak = 0;
            var gate = new object();
            // Each of the count jobs blocks until all count have signalled, so the barrier opens
            // only if Run starts them together; with count 3, peak reaches 3.
            using (var barrier = new CountdownEvent(count))
            {
                Run(Enumerable.Range(0, count).ToList(), count,
                    CancellationToken.None, n => n.ToString(), n =>
                    {
                        lock (gate) { active++; peak = Math.Max(peak, active); }
                        barrier.Signal();
                        if (!barrier.Wait(10000)) throw new Exception("文件未并行启动");
                        lock (gate) active--;
                    });
            }
            if (peak != count) throw new Exception("文件并发上限异常");
            passed++;
        }
        int writing = 0, maximum = 0;
        // All four jobs share one destination, so the per-destination lock must keep writing at 1.
        Run(new[] { 0, 1, 2, 3 }, 4, CancellationToken.None, n => "same-file", n =>
        {
            int value = Interlocked.Increment(ref writing);
            maximum = Math.Max(maximum, value);
            Thread.Sleep(10);
            Interlocked.Decrement(ref writing);
        });
        if (maximum != 1) throw new Exception("同名目标被并发写入");
        passed++;
        using (var source = new CancellationTokenSource())
        {
            source.Cancel();
            try
            {
                // The token is cancelled before Run is called, so the action must never start.
                Run(new[] { 1 }, 2, source.Token, n => "file", n => { throw new Exception("已取消队列仍启动"); });
                throw new Exception("取消未生效");
            }
            catch (OperationCanceledException) { passed++; }
        }
        // Eight ready fixtures run on two workers: files 0 and 1 must run side by side, and
        // clearing Ready keeps take from returning any file twice.
        var files = Enumerable.Range(0, 8).Select(i => new Fixture { Number = i }).ToList();
        int fileActive = 0, filePeak = 0;
        var sync = new object();
        using (var firstTwo = new CountdownEvent(2))
        {
            Pump(2, CancellationToken.None,
                (ISet<Fixture> taken, ISet<string> paths) =>
                    files.FirstOrDefault(f => f.Ready && !taken.Contains(f)), f => f.Number.ToString(), f =>
                    {
                        int id = Interlocked.Increment(ref fileActive);
                        lock (sync) filePeak = Math.Max(filePeak, id);
                        if (f.Number < 2)
                        {
                            firstTwo.Signal();
                            if (!firstTwo.Wait(10000)) throw new Exception("动态队列没有并行启动");
                        }
                        f.Runs++;
                        f.Ready = false;
                        Interlocked.Decrement(ref fileActive);
                    });
        }
        if (filePeak != 2 || files.Any(f => f.Runs != 1)) throw new Exception("动态文件队列并发或去重失败");
        passed++;
        files = Enumerable.Range(0, 4).Select(i => new Fixture { Number = i }).ToList();
        fileActive = 0;
        filePeak = 0;
        Pump(4, CancellationToken.None,
            (ISet<Fixture> taken, ISet<string> paths) =>
                paths.Contains("same") ? null : files.FirstOrDefault(f => f.Ready && !taken.Contains(f)), f => "same", f =>
                {
                    filePeak = Math.Max(filePeak, Interlocked.Increment(ref fileActive));
                    Thread.Sleep(10);
                    f.Ready = false;
                    Interlocked.Decrement(ref fileActive);
                });
        if (filePeak != 1) throw new Exception("动态队列并发写入同一目标");
        passed++;
        files = Enumerable.Range(0, 2).Select(i => new Fixture { Number = i }).ToList();
        // File 0 runs, signals paused and finishes; file 1 then marks file 0 ready and waits, so
        // the other worker must pick up file 0 again through its 250 ms poll while file 1 is still
        // active.
        using (var paused = new ManualResetEventSlim())
        using (var resumed = new ManualResetEventSlim())
        {
            Pump(2, CancellationToken.None,
                (ISet<Fixture> taken, ISet<string> paths) =>
                    files.FirstOrDefault(f => f.Ready && !taken.Contains(f)), f => f.Number.ToString(), f =>
                    {
                        f.Runs++;
                        f.Ready = false;
                        if (f.Number == 0)
                        {
                            if (f.Runs == 1) paused.Set(); else resumed.Set();
                            return;
                        }
                        if (!paused.Wait(10000)) throw new Exception("等待暂停超时");
                        files[0].Ready = true;
                        if (!resumed.Wait(10000)) throw new Exception("另一任务下载时不能继续暂停文件");
                    });
        }
        if (files[0].Runs != 2 || files[1].Runs != 1) throw new Exception("独立继续下载失败");
        passed++;
        return passed;
    }
    /// <summary>
    /// Ready is volatile because job threads set or clear it while take reads it on other workers.
    /// </summary>
    private sealed class Fixture { public int Number; public int Runs; public volatile bool Ready = true; }
}
