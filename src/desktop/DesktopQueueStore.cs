/*
 * Keeps the desktop download queue and download preferences in local JSON files. Loading reads
 * through Read, which caps the size and requires valid UTF-8, then validates every record and
 * turns any fault into an IOException. A missing file instead yields an empty snapshot, so callers
 * can tell "no record" apart from "unreadable record". Saving goes through AtomicWrite, which
 * writes a temporary sibling file and swaps it in under a per-path lock. QueuePersistence batches
 * change requests on a timer, captures the queue on a worker task and writes it with AtomicWrite,
 * waiting longer after each failed write. Callers flush it before disposing it, since FlushAsync
 * throws once it is disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

static class DesktopQueueStore {
    const int MaximumRecords = 20000;
    const int MaximumBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Keys are full paths compared without case, so differently written forms of one path share a
    /// lock. The lock only orders writers inside this process.
    /// </summary>
    static readonly ConcurrentDictionary<string, object> fileGates = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// exists turns true as soon as the file opens, so a missing file or folder returns null with
    /// exists false, and every other failure surfaces as an IOException. The decoder throws on
    /// invalid UTF-8, and that error is wrapped by the last catch.
    /// </summary>
    static string Read(string path, out bool exists) {
        exists = false;
        try {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete)) {
                exists = true;
                if (stream.Length > MaximumBytes) throw new IOException("下载记录文件过大，请联系管理员处理；原文件已保留。");
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
            }
        } catch (FileNotFoundException) { return null; } catch (DirectoryNotFoundException) { return null; }
        catch (UnauthorizedAccessException error) { throw new IOException("无法访问本地记录，原文件已保留。请检查目录权限后重试。", error); }
        catch (IOException) { throw; } catch (Exception error) { throw new IOException("无法读取本地记录，原文件已保留。请检查文件后重试。", error); }
    }

    /// <summary>
    /// A missing or null field reads as empty text, and any other non-string value is a format
    /// error.
    /// </summary>
    static string Field(Dictionary<string, object> value, string key) {
        object field;
        if (!value.TryGetValue(key, out field) || field == null) return "";
        if (!(field is string)) throw new FormatException("记录字段不是文本：" + key);
        return (string)field;
    }

    static long Number(Dictionary<string, object> value, string key) {
        object field;
        // Only int or long values pass, so a missing, fractional or text value is rejected.
        // Negatives are rejected on the next line.
        if (!value.TryGetValue(key, out field) || !(field is int || field is long)) throw new FormatException("记录字段不是整数：" + key);
        long number = Convert.ToInt64(field); if (number < 0) throw new FormatException("记录字节数不能为负数"); return number;
    }

    static IList Rows(object value) {
        var rows = value as IList;
        if (rows == null || rows.Count > MaximumRecords) throw new FormatException("下载记录数量或格式不正确");
        return rows;
    }

    public static QueueRestoreSnapshot Load(string path) {
        bool exists;
        string text = Read(path, out exists);
        // Read runs outside the try below, so its IOExceptions reach the caller unchanged.
        if (!exists) return new QueueRestoreSnapshot();
        try {
        object parsed = Cloud.Json.DeserializeObject(text);
        var root = parsed as Dictionary<string, object>;
        var rows = new List<Dictionary<string, object>>();
        int format = 1;
        // An object root is format 2, with a required "jobs" list and an optional "reports" list.
        // Any other root must itself be the job array, which is format 1 and carries no reports.
        if (root != null) {
            object jobRows, version, reportRows; if (!root.TryGetValue("jobs", out jobRows)) throw new FormatException("缺少下载任务列表");
            IList jobs = Rows(jobRows); format = 2;
            // An absent "format" key is accepted as version 2, and a non-numeric one throws in the
            // conversion.
            if (root.TryGetValue("format", out version) && Convert.ToInt32(version) != 2) throw new FormatException("暂不支持此下载记录版本");
            if (root.TryGetValue("reports", out reportRows)) foreach (object item in Rows(reportRows)) {
                var report = item as Dictionary<string,object>; if (report == null) throw new FormatException("下载上报记录无效");
                // A receipt id must be exactly 32 lowercase hex characters, so uppercase ids are
                // refused.
                string id = Field(report, "receipt_id"); if (!Regex.IsMatch(id, @"^[a-f0-9]{32}$")) throw new FormatException("下载上报编号无效");
                rows.Add(Cloud.Body("receipt_id", id, "bytes", Number(report, "bytes")));
            }
            parsed = jobs;
        } else parsed = Rows(parsed);
        var result = new List<QueueJob>(((IList)parsed).Count);
        foreach (object item in (IList)parsed) {
            var row = item as Dictionary<string, object>; if (row == null) throw new FormatException("下载任务记录无效");
            string rawPath = Field(row, "path");
            if (string.IsNullOrEmpty(rawPath) || !Path.IsPathRooted(rawPath)) throw new FormatException("下载保存位置无效");
            // Called only so an ill-formed path throws here; the job keeps the raw text.
            Path.GetFullPath(rawPath);
            long size = Number(row, "size"), received = Number(row, "received");
            // For example, size 100 with received 150 fails the whole load, not just this job.
            if (received > size) throw new FormatException("下载进度超过文件大小");
            // Any state other than the completed marker comes back as paused, so jobs that were
            // running are restored stopped.
            result.Add(new QueueJob { Name = Field(row, "name"), Path = rawPath, FileId = Field(row, "file_id"), Directory = Field(row, "directory"), Size = size, Received = received, State = Field(row, "state") == "已完成" ? "已完成" : "已暂停", Hash = Field(row, "hash"), Generation = Field(row, "generation") });
        }
        return new QueueRestoreSnapshot { Jobs = result.ToArray(), Reports = rows.ToArray(), Exists = true, Format = format };
        } catch (Exception error) { throw new IOException("下载记录暂时无法读取，原文件已保留。请重试或联系管理员，不会用空列表覆盖原记录。", error); }
    }

    public static DesktopPreferencesSnapshot LoadPreferences(string path) {
        bool exists; string text = Read(path, out exists); if (!exists) return new DesktopPreferencesSnapshot();
        try {
            var root = Cloud.Json.DeserializeObject(text) as Dictionary<string, object>; if (root == null) throw new FormatException();
            // A missing parallel_files defaults to 2, and the allowed range is 1 to 4. An empty
            // folder is accepted.
            string folder = Field(root, "save_folder"); object rawSlots; int slots = root.TryGetValue("parallel_files", out rawSlots) ? Convert.ToInt32(rawSlots) : 2;
            if (slots < 1 || slots > 4 || (folder != "" && !Rooted(folder))) throw new FormatException();
            return new DesktopPreferencesSnapshot { SaveFolder = folder, ParallelFiles = slots, Exists = true };
        } catch (Exception error) { throw new IOException("下载设置无法读取，原文件已保留。", error); }
    }

    public static void SavePreferences(string path, DesktopPreferencesSnapshot settings) {
        // Applies the same checks as LoadPreferences, so a file written here passes them when
        // loaded.
        if (settings == null || settings.ParallelFiles < 1 || settings.ParallelFiles > 4 || (!string.IsNullOrEmpty(settings.SaveFolder) && !Rooted(settings.SaveFolder))) throw new IOException("下载设置无效，未写入文件。");
        AtomicWrite(path, Cloud.Json.Serialize(Cloud.Body("save_folder", settings.SaveFolder, "parallel_files", settings.ParallelFiles)));
    }

    // A UNC share is a rooted folder here too, also where Path knows only '/'.
    static bool Rooted(string folder) { return Path.IsPathRooted(folder) || folder.StartsWith(@"\\"); }

    public static void AtomicWrite(string path, string text) {
        path = Path.GetFullPath(path);
        object gate = fileGates.GetOrAdd(path, _ => new object());
        lock (gate) {
        // A fresh name per write, opened with CreateNew, means two writers never share a temporary
        // file.
        string next = path + ".next-" + Guid.NewGuid().ToString("N");
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            using (var stream = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // Flush(true) pushes the bytes to disk before the swap, so the record holds either
                // the old or the new full content.
                stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
            }
            // A record held open without sharing is not replaced, as on Windows, where Mono's rename would.
            if (File.Exists(path)) { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } File.Replace(next, path, null); } else File.Move(next, path);
        } finally {
            // Removes the temporary file when the swap failed or never ran. Cleanup errors are
            // ignored so the original exception propagates.
            try { if (File.Exists(next)) File.Delete(next); } catch {}
        }
        }
    }
}

sealed class QueuePersistence : IDisposable
{
    readonly string path;
    readonly Func<object> snapshot;
    readonly Timer timer;
    readonly object gate = new object();
    Task writer = Task.FromResult(0);
    /// <summary>
    /// requested counts change requests, and saved holds the value of requested captured by the
    /// last successful write. Nothing is pending when the two are equal.
    /// </summary>
    long requested;
    long saved;
    bool disposed;
    int failures;
    string lastError;

    public string LastError { get { lock (gate) return lastError; } }

    public QueuePersistence(string destination, Func<object> capture)
    {
        path = destination; snapshot = capture; timer = new Timer(_ => Start(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Request()
    {
        lock (gate) {
            if (disposed) return;
            bool quiet = requested == saved; requested++;
            // The timer is armed only on the step from quiet to pending, so a burst of requests
            // gives one write about 2 seconds after its first request instead of pushing it back
            // each time.
            if (quiet) timer.Change(2000, Timeout.Infinite);
        }
    }

    void Start()
    {
        lock (gate) {
            // Only one write runs at a time. A call during a write returns, and the writer's
            // finally re-arms the timer.
            if (disposed || requested == saved || !writer.IsCompleted) return;
            // version is read before the snapshot is taken, so changes requested during the write
            // stay pending and cause another save.
            long version = requested;
            writer = Task.Run(() => {
                try {
                    lock(gate) { if(disposed) return; }
                    string text = Cloud.Json.Serialize(snapshot.Invoke());
                    DesktopQueueStore.AtomicWrite(path, text);
                    lock (gate) {
                        saved = version; lastError = null; failures = 0;
                    }
                } catch (Exception error) {
                    lock (gate) { lastError = error.Message; failures++; }
                } finally {
                    // The delay is 2000 ms doubled per consecutive failure and capped at 60000.
                    // One failure waits 4000 and four wait 32000, while five or more would give
                    // 64000 and are cut to 60000. After a success failures is 0, so the delay
                    // returns to 2000.
                    lock (gate) { if (!disposed && requested != saved) timer.Change(Math.Min(60000, 2000 * (1 << Math.Min(5,failures))), Timeout.Infinite); }
                }
            });
        }
    }

    /// <summary>
    /// Starts writes directly instead of waiting for the timer. The worker catches its own
    /// exceptions, so awaiting it never throws and success is read from saved. A write already
    /// running may cover only an older version, hence up to three rounds.
    /// </summary>
    public async Task FlushAsync()
    {
        long expected; lock(gate) expected = requested;
        for (int attempt = 0; attempt < 3; attempt++) {
            Start(); Task active; lock(gate) {
                if (saved >= expected) return;
                if (disposed) throw new IOException("下载记录尚未保存，写入器已关闭。"); active = writer;
            }
            await active.ConfigureAwait(false);
            lock(gate) if (saved >= expected) return;
        }
        throw new IOException("下载记录尚未完整保存，原文件已保留。请检查磁盘后重试。" + (LastError == null ? "" : " " + LastError));
    }

    /// <summary>
    /// A write already running is not awaited. It skips its work if it has not yet passed its
    /// disposed check, and its finally does not re-arm the timer.
    /// </summary>
    public void Dispose() { lock(gate) { disposed = true; timer.Dispose(); } }
}
