/*
 * Runs self-checks on the desktop download queue, the report outbox, queue persistence and the
 * on-disk store, and throws an exception with a message at the first failed expectation. Verify
 * runs the in-memory queue and outbox cases, passes the same queue to VerifyDynamicAdditions
 * (which clears it), and adds the count from VerifyStorage. A group's counter goes up only after
 * all its assertions pass. Temporary files go in uniquely named folders under the system temp path
 * and are deleted afterwards.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

internal static class DesktopQueueChecks {
    /// <summary>
    /// Returns 18 when every group passes: seven groups here, three from VerifyDynamicAdditions and
    /// eight from VerifyStorage. Any failure throws instead, so a smaller count is never returned.
    /// </summary>
    public static int Verify() {
        int checks = 0;
        var queue = new DesktopJobQueue();
        var one = new QueueJob { Name = "one", Path = Path.Combine(Path.GetTempPath(), "one") };
        queue.AddRange(new[] { one });
        // The snapshot taken before the second AddRange must still hold its single row afterwards,
        // so the check expects ToArray to give a separate array rather than a live view of the
        // queue.
        var snapshot = queue.ToArray();
        queue.AddRange(new[] { new QueueJob { Name = "two", Path = Path.Combine(Path.GetTempPath(), "two") } });
        if (snapshot.Length != 1 || queue.Count != 2) throw new Exception("动态添加改变旧快照");
        checks++;
        var active = new HashSet<QueueJob>();
        var paths = new HashSet<string>();
        // With empty active and busy-path sets, Take is expected to hand out jobs in insertion
        // order, so the first call must yield one.
        if (queue.Take(active, paths) != one) throw new Exception("队列顺序不正确");
        // Marking the job paused and passing it back through Ready must not make it eligible
        // again; the next Take may return the other job or null, but never one.
        one.State = "已暂停";
        queue.Ready(one);
        if (queue.Take(active, paths) == one) throw new Exception("暂停任务被自动启动");
        checks++;
        // Removal must both drop the job from the queue and set its Removed flag.
        queue.Remove(new[] { one });
        if (queue.Contains(one) || !one.Removed) throw new Exception("任务删除失败");
        checks++;
        var outbox = new DownloadReportOutbox();
        // Adding the same key and byte count twice must batch as one row, and Acknowledge must
        // then clear exactly what Batch returned.
        outbox.Add("fixture", 4);
        outbox.Add("fixture", 4);
        var batch = outbox.Batch(50);
        if (batch.Length != 1) throw new Exception("上报重复");
        outbox.Acknowledge(batch);
        if (outbox.Batch(50).Length != 0) throw new Exception("上报确认未移除");
        checks++;
        // 52 distinct rows are drained, and the sender fails on its second call. The check expects
        // the first batch to be acknowledged and checkpointed once, while the two rows of the
        // failed batch stay queued. This fits batches of 50, since 52 - 50 = 2.
        for (int index = 0; index < 52; index++) outbox.Add(index.ToString(), 10);
        int batches = 0;
        int checkpoints = 0;
        try {
            // The sender's IOException must come out of DrainAsync. Returning normally reaches the
            // InvalidOperationException, which the IOException catch does not swallow.
            outbox.DrainAsync(
                rows => { if (++batches == 2) throw new IOException("离线"); return Task.FromResult(0); },
                () => true,
                () => checkpoints++,
                CancellationToken.None).GetAwaiter().GetResult();
            throw new InvalidOperationException("发送错误未传回");
        } catch (IOException) {}
        if (outbox.Count != 2 || checkpoints != 1) throw new Exception("退出时未保留未确认回执");
        // A second drain with a sender that succeeds must clear the two leftover rows and
        // checkpoint once more, which brings checkpoints to 2.
        outbox.DrainAsync(rows => Task.FromResult(0), () => true, () => checkpoints++, CancellationToken.None).GetAwaiter().GetResult();
        if (outbox.Count != 0 || checkpoints != 2) throw new Exception("恢复后未重试未确认回执");
        checks++;
        var large = Enumerable.Range(1, 20000).Select(n => new QueueJob {
            Name = n.ToString(),
            Path = Path.Combine(Path.GetTempPath(), "audit-" + n)
        });
        // All 20000 jobs have distinct paths, and repeated Take must hand out every one of them
        // before it returns null.
        queue.Clear();
        queue.AddRange(large);
        int scanned = 0;
        while (queue.Take(active, paths) != null) scanned++;
        if (scanned != 20000) throw new Exception("大型队列文件丢失");
        checks++;
        var directory = Path.Combine(Path.GetTempPath(), "yl-queue-audit-" + Guid.NewGuid().ToString("N"));
        var target = Path.Combine(directory, "queue.json");
        int revision = 1;
        // The snapshot callback reads revision when the capture runs. Two Requests with a change
        // in between, followed by FlushAsync, must therefore leave the newest value, 2, in the
        // file.
        using (var persistence = new QueuePersistence(target, () => Cloud.Body("revision", revision))) {
            persistence.Request();
            // Volatile.Write makes the new revision visible to a capture that may run on another
            // thread.
            Volatile.Write(ref revision, 2);
            persistence.Request();
            persistence.FlushAsync().GetAwaiter().GetResult();
            if (!File.ReadAllText(target).Contains("2")) throw new Exception("合并保存丢失最新版本");
        }
        File.Delete(target);
        Directory.Delete(directory);
        checks++;
        VerifyDynamicAdditions(queue, ref checks);
        return checks + VerifyStorage();
    }
    /// <summary>
    /// Three concurrency checks: jobs appended while Pump is running still get run, Snapshot's
    /// reported count matches its rows during concurrent appends, and persistence still saves while
    /// requests keep arriving.
    /// </summary>
    private static void VerifyDynamicAdditions(DesktopJobQueue queue, ref int checks) {
        queue.Clear();
        queue.AddRange(new[] { new QueueJob { Name = "seed", Path = Path.Combine(Path.GetTempPath(), "yl-dynamic-seed") } });
        int finished = 0;
        int runs = 0;
        // The seed job holds its worker until the producer has appended 1000 more jobs, so Pump
        // must pick up work added after it started. runs must end at 1001, the seed plus 1000.
        using (var started = new ManualResetEventSlim())
        using (var added = new ManualResetEventSlim()) {
            var producer = Task.Run(() => {
                if (!started.Wait(2000)) throw new Exception("动态任务未启动");
                queue.AddRange(Enumerable.Range(1, 1000).Select(n => new QueueJob {
                    Name = "dynamic-" + n,
                    Path = Path.Combine(Path.GetTempPath(), "yl-dynamic-" + n)
                }));
                added.Set();
                Interlocked.Exchange(ref finished, 1);
            });
            ParallelQueue.Pump<QueueJob>(2, CancellationToken.None,
                (active, busyPaths) => queue.Take(active, busyPaths),
                job => job.Path,
                job => {
                    if (job.Name == "seed") {
                        started.Set();
                        // If the append never arrives the worker throws after 2 s; this timeout
                        // and the producer's 2000 ms wait limit how long a stuck pump can hang the
                        // check.
                        if (!added.Wait(2000)) throw new Exception("下载期间追加任务失败");
                    }
                    job.State = "已完成";
                    Interlocked.Increment(ref runs);
                });
            producer.GetAwaiter().GetResult();
            if (finished != 1 || runs != 1001) throw new Exception("动态队列追加后漏下载");
        }
        checks++;
        var changing = new DesktopJobQueue();
        using (var begin = new ManualResetEventSlim()) {
            var producer = Task.Run(() => {
                begin.Wait();
                for (int n = 0; n < 1000; n++) changing.AddRange(new[] { new QueueJob { Name = n.ToString() } });
            });
            begin.Set();
            // Reads race the producer's 1000 single-item appends. Each Snapshot must return
            // exactly as many rows as the count it reports, and once the producer finishes both
            // must be 1000.
            do {
                int listCount;
                var rows = changing.Snapshot(out listCount).ToArray();
                if (rows.Length != listCount) throw new Exception("下载列表成员与版本不一致");
            } while (!producer.IsCompleted);
            producer.GetAwaiter().GetResult();
            int finalCount;
            var finalRows = changing.Snapshot(out finalCount).ToArray();
            if (finalCount != 1000 || finalRows.Length != 1000) throw new Exception("最后追加的下载页未显示");
        }
        checks++;
        var periodic = Path.Combine(Path.GetTempPath(), "yl-queue-periodic-" + Guid.NewGuid().ToString("N"), "queue.json");
        using (var captured = new ManualResetEventSlim())
        using (var persistence = new QueuePersistence(periodic, () => {
            captured.Set();
            return Cloud.Body("periodic", true);
        })) {
            var probe = Stopwatch.StartNew();
            while (!captured.IsSet && probe.ElapsedMilliseconds < 5000) {
                persistence.Request();
                Thread.Sleep(25);
            }
            if (!captured.IsSet) throw new Exception("持续下载导致队列一直无法保存");
            persistence.FlushAsync().GetAwaiter().GetResult();
        }
        File.Delete(periodic);
        Directory.Delete(Path.GetDirectoryName(periodic));
        checks++;
    }

    /// <summary>
    /// Eight storage checks run in a fresh temp folder. The finally block removes the queue and
    /// preference files and the folder even when a check throws.
    /// </summary>
    private static int VerifyStorage() {
        int checks = 0;
        var directory = Path.Combine(Path.GetTempPath(), "yl-storage-audit-" + Guid.NewGuid().ToString("N"));
        var queuePath = Path.Combine(directory, "queue.json");
        var preferencesPath = Path.Combine(directory, "preferences.json");
        try {
            // A missing record is a normal first-run state, not a corrupt file.
            var empty = DesktopQueueStore.Load(queuePath);
            if (empty.Exists || empty.Jobs.Length != 0 || File.Exists(queuePath)) throw new Exception("缺失记录不应创建空文件");
            checks++;
            // A bare JSON array is the older layout. Load must report Format 1, keep the size
            // beyond int range (5000000000) along with the other fields, and turn the in-progress
            // state into the paused one so nothing starts on its own.
            var oldJob = Cloud.Body(
                "name", "章节.txt",
                "path", Path.Combine(directory, "downloads", "课程", "章节.txt"),
                "file_id", "123",
                "directory", "/课程/章节.txt",
                "size", 5000000000,
                "received", 4096,
                "state", "下载中",
                "hash", "fixture-hash",
                "generation", "revision-1");
            DesktopQueueStore.AtomicWrite(queuePath, Cloud.Json.Serialize(new[] { oldJob }));
            var restored = DesktopQueueStore.Load(queuePath);
            if (!restored.Exists || restored.Format != 1 || restored.Jobs.Length != 1
                || restored.Jobs[0].State != "已暂停" || restored.Jobs[0].Size != 5000000000
                || restored.Jobs[0].Received != 4096 || restored.Jobs[0].Directory != "/课程/章节.txt"
                || restored.Jobs[0].Hash != "fixture-hash"
                || restored.Jobs[0].Generation != "revision-1")
                throw new Exception("旧格式记录恢复丢失字段或自动启动任务");
            checks++;
            // Format 2 wraps jobs and pending reports in one object. Odd n are waiting and must
            // come back paused (index 0 is n = 1), while even n are complete and keep that state
            // (index 19999 is n = 20000). Every path ends in the same file name under a different
            // folder.
            var bulk = Enumerable.Range(1, 20000).Select(n => Cloud.Body(
                "name", "文件" + n + ".txt",
                "path", Path.Combine(directory, "downloads", "目录" + n, "同名.txt"),
                "file_id", n.ToString(),
                "directory", "/目录" + n + "/同名.txt",
                "size", 1024,
                "received", n % 2 == 0 ? 1024 : 128,
                "state", n % 2 == 0 ? "已完成" : "等待中",
                "hash", "md5-" + n,
                "generation", "generation-" + n)).ToArray();
            var pending = new[] { Cloud.Body("receipt_id", new string('a', 32), "bytes", 1024) };
            DesktopQueueStore.AtomicWrite(queuePath, Cloud.Json.Serialize(Cloud.Body("format", 2, "jobs", bulk, "reports", pending)));
            restored = DesktopQueueStore.Load(queuePath);
            if (restored.Format != 2 || restored.Jobs.Length != 20000 || restored.Jobs[19999].FileId != "20000"
                || restored.Jobs[19999].State != "已完成" || restored.Jobs[0].State != "已暂停"
                || restored.Jobs[19999].Directory != "/目录20000/同名.txt"
                || restored.Reports.Length != 1 || Convert.ToInt64(restored.Reports[0]["bytes"]) != 1024)
                throw new Exception("两万条下载及待上报记录恢复不完整");
            checks++;
            // Corrupt content must make Load throw an IOException whose message says the original
            // was kept, and the bytes on disk must be unchanged afterwards.
            DesktopQueueStore.AtomicWrite(queuePath, "{ broken fixture");
            var broken = File.ReadAllBytes(queuePath);
            bool reported = false;
            try { DesktopQueueStore.Load(queuePath); }
            catch (IOException failure) { reported = failure.Message.Contains("原文件已保留"); }
            if (!reported || !broken.SequenceEqual(File.ReadAllBytes(queuePath)))
                throw new Exception("损坏记录被覆盖或未报告错误");
            checks++;
            if (DesktopQueueStore.LoadPreferences(preferencesPath).Exists) throw new Exception("缺失偏好设置被误判");
            // A UNC folder on an unreachable .invalid host means saving and reloading preferences
            // must keep the path text and parallel count without the location being reachable.
            var preferences = new DesktopPreferencesSnapshot {
                SaveFolder = @"\\offline-storage-fixture.invalid\unreachable\downloads",
                ParallelFiles = 3
            };
            DesktopQueueStore.SavePreferences(preferencesPath, preferences);
            var restoredPreferences = DesktopQueueStore.LoadPreferences(preferencesPath);
            if (!restoredPreferences.Exists || restoredPreferences.SaveFolder != preferences.SaveFolder
                || restoredPreferences.ParallelFiles != 3)
                throw new Exception("偏好设置未保留UNC位置或并发数量");
            checks++;
            var revision = 1;
            var captures = 0;
            var active = 0;
            using (var entered = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim()) {
                // The capture callback counts overlapping entries and fails if two run at once.
                // The first capture blocks on release while 1000 more Requests arrive.
                using (var persistence = new QueuePersistence(queuePath, () => {
                    if (Interlocked.Increment(ref active) != 1) throw new Exception("慢写入堆积并行快照");
                    try {
                        var observed = Volatile.Read(ref revision);
                        if (Interlocked.Increment(ref captures) == 1) {
                            entered.Set();
                            if (!release.Wait(5000)) throw new Exception("慢快照fixture超时");
                        }
                        return Cloud.Body("revision", observed);
                    } finally {
                        Interlocked.Decrement(ref active);
                    }
                })) {
                    persistence.Request();
                    var firstWrite = persistence.FlushAsync();
                    if (!entered.Wait(5000)) throw new Exception("后台快照未开始");
                    for (int change = 0; change < 1000; change++) {
                        Interlocked.Increment(ref revision);
                        persistence.Request();
                    }
                    // One pending reference coalesces every later request; it
                    // is not a queue of thousands of captures.
                    if (captures != 1) throw new Exception("请求产生未受限的快照队列");
                    release.Set();
                    firstWrite.GetAwaiter().GetResult();
                    // After release, the first write finishes with revision 1. One more flush must
                    // run exactly one further capture that sees all 1000 increments: 1 + 1000 =
                    // 1001.
                    persistence.FlushAsync().GetAwaiter().GetResult();
                    var file = Cloud.Json.DeserializeObject(File.ReadAllText(queuePath)) as Dictionary<string, object>;
                    if (captures != 2 || file == null || Convert.ToInt32(file["revision"]) != 1001)
                        throw new Exception("慢快照之后没有合并保存最新版本");
                }
            }
            checks++;
            // A snapshot failure remains observable and leaves the previous file unchanged.
            DesktopQueueStore.AtomicWrite(queuePath, "original fixture");
            using (var failing = new QueuePersistence(queuePath, () => { throw new IOException("offline storage failure fixture"); })) {
                failing.Request();
                bool storageFailure = false;
                // FlushAsync must rethrow the capture's IOException, and LastError must be
                // recorded.
                try { failing.FlushAsync().GetAwaiter().GetResult(); }
                catch (IOException) { storageFailure = true; }
                if (!storageFailure || failing.LastError == null || File.ReadAllText(queuePath) != "original fixture")
                    throw new Exception("写入失败被吞掉或旧文件被修改");
            }
            checks++;
            // The old file remains readable and no complete data is deleted.
            using (var locked = new FileStream(queuePath, FileMode.Open, FileAccess.Read, FileShare.None)) {
                bool failed = false;
                // FileShare.None blocks the replace, so AtomicWrite must throw an IOException.
                // Afterwards no '*.next-*' temporary file may remain beside the original.
                try { DesktopQueueStore.AtomicWrite(queuePath, "must not replace locked source"); }
                catch (IOException) { failed = true; }
                if (!failed) throw new Exception("被占用记录应明确报告写入失败");
            }
            if (File.ReadAllText(queuePath) != "original fixture" || Directory.GetFiles(directory, "*.next-*").Length != 0)
                throw new Exception("原子写失败后损坏原件或遗留临时快照");
            checks++;
        } finally {
            if (File.Exists(queuePath)) File.Delete(queuePath);
            if (File.Exists(preferencesPath)) File.Delete(preferencesPath);
            if (Directory.Exists(directory)) Directory.Delete(directory);
        }
        return checks;
    }
}
