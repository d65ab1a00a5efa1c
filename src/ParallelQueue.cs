internal static class ParallelQueue
{
    /// <summary>按并发位逐个补位，避免长文件拖住整批启动。</summary>
    public static void Pump<T>(int count, System.Threading.CancellationToken token,
        System.Func<System.Collections.Generic.ISet<T>, System.Collections.Generic.ISet<string>, T> take,
        System.Func<T, string> destination, System.Action<T> action) where T : class
    {
        if (count < 1 || count > 4) throw new System.ArgumentOutOfRangeException("count");
        var gate = new object();
        var active = new System.Collections.Generic.HashSet<T>();
        var paths = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var workers = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, count), n => System.Threading.Tasks.Task.Run(() =>
        {
            while (true)
            {
                T job;
                lock (gate)
                {
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        job = take(active, paths);
                        if (job != null) { active.Add(job); paths.Add(destination(job)); break; }
                        if (active.Count == 0) return;
                        System.Threading.Monitor.Wait(gate, 250);
                    }
                }
                try { action(job); }
                finally { lock (gate) { active.Remove(job); paths.Remove(destination(job)); System.Threading.Monitor.PulseAll(gate); } }
            }
        })));
        try { System.Threading.Tasks.Task.WaitAll(workers); }
        catch (System.AggregateException ex)
        {
            var e = ex.Flatten().InnerExceptions;
            throw System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<CloudError>(e), x => x.Status == 401) ??
                System.Linq.Enumerable.First(e);
        }
    }

    public static void Run<T>(System.Collections.Generic.IList<T> jobs, int count, System.Threading.CancellationToken token,
        System.Func<T, string> destination, System.Action<T> action)
    {
        if (count < 1 || count > 4) throw new System.ArgumentOutOfRangeException("count");
        var locks = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var job in jobs)
        {
            var path = destination(job);
            if (!locks.ContainsKey(path)) locks[path] = new object();
        }
        try
        {
            System.Threading.Tasks.Parallel.ForEach(jobs, new System.Threading.Tasks.ParallelOptions
            {
                MaxDegreeOfParallelism = count,
                CancellationToken = token
            }, job =>
            {
                lock (locks[destination(job)])
                {
                    token.ThrowIfCancellationRequested();
                    action(job);
                }
            });
        }
        catch (System.AggregateException ex)
        {
            var errors = ex.Flatten().InnerExceptions;
            throw System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<CloudError>(errors), x => x.Status == 401) ??
                System.Linq.Enumerable.First(errors);
        }
    }

    public static int Verify()
    {
        int passed = 0;
        foreach (var count in new[] { 1, 2, 3, 4 })
        {
            int active = 0, peak = 0;
            var gate = new object();
            using (var barrier = new System.Threading.CountdownEvent(count))
            {
                Run(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Range(0, count)), count,
                    System.Threading.CancellationToken.None, n => n.ToString(), n =>
                    {
                        lock (gate) { active++; peak = System.Math.Max(peak, active); }
                        barrier.Signal();
                        if (!barrier.Wait(10000)) throw new System.Exception("文件未并行启动");
                        lock (gate) active--;
                    });
            }
            if (peak != count) throw new System.Exception("文件并发上限异常");
            passed++;
        }
        int writing = 0, maximum = 0;
        Run(new[] { 0, 1, 2, 3 }, 4, System.Threading.CancellationToken.None, n => "same-file", n =>
        {
            int value = System.Threading.Interlocked.Increment(ref writing);
            maximum = System.Math.Max(maximum, value);
            System.Threading.Thread.Sleep(10);
            System.Threading.Interlocked.Decrement(ref writing);
        });
        if (maximum != 1) throw new System.Exception("同名目标被并发写入");
        passed++;
        using (var source = new System.Threading.CancellationTokenSource())
        {
            source.Cancel();
            try
            {
                Run(new[] { 1 }, 2, source.Token, n => "file", n => { throw new System.Exception("已取消队列仍启动"); });
                throw new System.Exception("取消未生效");
            }
            catch (System.OperationCanceledException) { passed++; }
        }
        var files = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 8), i => new Fixture { Number = i }));
        int fileActive = 0, filePeak = 0;
        var sync = new object();
        using (var firstTwo = new System.Threading.CountdownEvent(2))
        {
            Pump(2, System.Threading.CancellationToken.None,
                (System.Collections.Generic.ISet<Fixture> taken, System.Collections.Generic.ISet<string> paths) =>
                    System.Linq.Enumerable.FirstOrDefault(files, f => f.Ready && !taken.Contains(f)), f => f.Number.ToString(), f =>
                    {
                        int id = System.Threading.Interlocked.Increment(ref fileActive);
                        lock (sync) filePeak = System.Math.Max(filePeak, id);
                        if (f.Number < 2)
                        {
                            firstTwo.Signal();
                            if (!firstTwo.Wait(10000)) throw new System.Exception("动态队列没有并行启动");
                        }
                        f.Runs++;
                        f.Ready = false;
                        System.Threading.Interlocked.Decrement(ref fileActive);
                    });
        }
        if (filePeak != 2 || System.Linq.Enumerable.Any(files, f => f.Runs != 1)) throw new System.Exception("动态文件队列并发或去重失败");
        passed++;
        files = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 4), i => new Fixture { Number = i }));
        fileActive = 0;
        filePeak = 0;
        Pump(4, System.Threading.CancellationToken.None,
            (System.Collections.Generic.ISet<Fixture> taken, System.Collections.Generic.ISet<string> paths) =>
                paths.Contains("same") ? null : System.Linq.Enumerable.FirstOrDefault(files, f => f.Ready && !taken.Contains(f)), f => "same", f =>
                {
                    filePeak = System.Math.Max(filePeak, System.Threading.Interlocked.Increment(ref fileActive));
                    System.Threading.Thread.Sleep(10);
                    f.Ready = false;
                    System.Threading.Interlocked.Decrement(ref fileActive);
                });
        if (filePeak != 1) throw new System.Exception("动态队列并发写入同一目标");
        passed++;
        files = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 2), i => new Fixture { Number = i }));
        using (var paused = new System.Threading.ManualResetEventSlim())
        using (var resumed = new System.Threading.ManualResetEventSlim())
        {
            Pump(2, System.Threading.CancellationToken.None,
                (System.Collections.Generic.ISet<Fixture> taken, System.Collections.Generic.ISet<string> paths) =>
                    System.Linq.Enumerable.FirstOrDefault(files, f => f.Ready && !taken.Contains(f)), f => f.Number.ToString(), f =>
                    {
                        f.Runs++;
                        f.Ready = false;
                        if (f.Number == 0)
                        {
                            if (f.Runs == 1) paused.Set(); else resumed.Set();
                            return;
                        }
                        if (!paused.Wait(10000)) throw new System.Exception("等待暂停超时");
                        files[0].Ready = true;
                        if (!resumed.Wait(10000)) throw new System.Exception("另一任务下载时不能继续暂停文件");
                    });
        }
        if (files[0].Runs != 2 || files[1].Runs != 1) throw new System.Exception("独立继续下载失败");
        passed++;
        return passed;
    }
    private sealed class Fixture { public int Number; public int Runs; public volatile bool Ready = true; }
}
