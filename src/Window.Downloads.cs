/*
 * Moves download jobs through a set of string states, changing them only while holding a lock on
 * the job object. DownloadJob claims a waiting job and gives it a cancellation source linked to
 * the queue token. It then runs Cloud.TransferObserved with a ticket callback and progress
 * callbacks, and its catch and finally blocks settle the final state and re-ready the job if it
 * ended waiting. Failures go to HandleDownloadError, which auto-retries transient statuses up to
 * three times before reporting a failure. Worker threads only mark jobs dirty, and the UI later
 * redraws the visible virtual-list rows from a bounded cache. A running job is never requeued
 * directly: commands set RetryRequested and cancel job.Cancel, and the job's own cancellation path
 * returns it to "等待中".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
partial class Window {
    /// <summary>
    /// The check for "等待中" and the switch to "下载中" happen inside one lock, so only one caller can
    /// claim a job. cancelBatch is called for errors that should stop the whole batch rather than
    /// this job alone.
    /// </summary>
    void DownloadJob(QueueJob job, string key, CancellationToken queueToken, Action<CloudError> cancelBatch) {
        CancellationTokenSource source; bool retryLater;
        lock (job) {
            if (job.Removed || job.State != "等待中") return;
            // This source is cancelled either by the queue token or through job.Cancel, which
            // PauseJob, RetrySelected and DeleteQueueRecords use.
            source = CancellationTokenSource.CreateLinkedTokenSource(queueToken);
            job.Cancel = source; job.RetryRequested = false; job.Phase = "准备链接"; job.Error = ""; job.Receipt = ""; job.State = "下载中";
        }
        CancellationToken cancel = source.Token; QueueRender(job);
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(job.Path));
            // Each call of this delegate asks for a new space ticket. When Generation is
            // non-empty, it is appended to the identity, so a RestartSelected run gets an identity
            // that differs from earlier runs.
            Func<Dictionary<string,object>> ticket = delegate {
                SetDownloadPhase(job, "准备链接", "", 0);
                Dictionary<string,object> value = Cloud.Body("file_id", job.FileId, "path", job.Directory ?? "", "expected_size", job.Size);
                // The wait callback shows status 429 as "限流等待" and any other status as "服务等待". Its
                // seconds value drives the RetryAt countdown.
                Dictionary<string,object> result = Cloud.SpaceTicket(value, key, cancel, () => SetDownloadPhase(job, "准备链接", "", 0), (error, seconds) => SetDownloadPhase(job, error.Status == 429 ? "限流等待" : "服务等待", error.Message, seconds));
                job.Receipt = Cloud.Text(result, "receipt_id");
                if (job.Generation != "") result["identity"] = Cloud.Text(result, "identity") + ":" + job.Generation;
                SetDownloadPhase(job, "建立连接", "", 0);
                return result;
            };
            // Received is written with Interlocked because UpdateJobRow and ShowDetails read it on
            // the UI thread with Interlocked.Read.
            Dictionary<string,object> transfer = Cloud.TransferObserved(ticket, job.Path, cancel,
                (bytes, total, speed) => { Interlocked.Exchange(ref job.Received, bytes); job.Speed = speed; QueueRender(job); },
                count => { job.Connections = count; QueueRender(job); },
                message => SetDownloadPhase(job, "准备链接", message, 0),
                phase => { if (phase == "downloading") SetDownloadPhase(job, "下载中", "", 0); else if (phase == "verifying") SetDownloadPhase(job, "校验中", "", 0); else if (phase == "writing") SetDownloadPhase(job, "写入文件", "", 0); });
            lock (job) {
                // The receipt and size are added to reportOutbox before the state becomes "已完成".
                // That state, in turn, is what ClearCompleted and the summary count.
                reportOutbox.Add(job.Receipt, job.Size);
                job.Received = job.Size; job.Hash = Cloud.Text(transfer, "sha256"); job.Failures = 0; job.State = "已完成";
            }
            SaveQueue();
        } catch (OperationCanceledException) {
            // A job that already completed keeps its state. Otherwise it goes back to "等待中" only
            // when the user asked for a retry, the queue itself is still running and the job was
            // not removed; in every other case it becomes "已暂停".
            lock (job) if (job.State != "已完成") job.State = !queueToken.IsCancellationRequested && job.RetryRequested && !job.Removed ? "等待中" : "已暂停";
        } catch (CloudError ex) {
            // Since && binds tighter than ||, this reads as 401, or 503 with a message containing
            // "迁移". A 401 pauses the job and a 503 returns it to waiting, and both cancel the
            // batch.
            if (ex.Status == 401 || ex.Status == 503 && ex.Message.Contains("迁移")) {
                lock (job) job.State = ex.Status == 503 ? "等待中" : "已暂停";
                cancelBatch(ex);
            } else HandleDownloadError(job, ex, cancel, queueToken, key);
        } catch (Exception ex) {
            HandleDownloadError(job, ex, cancel, queueToken, key);
        } finally {
            // retryLater is read under the same lock that clears Cancel, and queue.Ready is called
            // only after the lock is released.
            lock (job) { job.Phase = ""; Interlocked.Exchange(ref job.RetryAt, 0); job.Speed = 0; job.Connections = 0; job.Cancel = null; retryLater = job.State == "等待中" && !job.Removed; }
            // The source is disposed after job.Cancel is cleared. A caller that copied the
            // reference earlier is covered by CancelSource ignoring ObjectDisposedException.
            source.Dispose(); if (retryLater) queue.Ready(job); QueueRender(job); SaveQueue();
        }
    }
    /// <summary>
    /// Calls are ignored once the job has left "下载中" or been removed, so late transfer callbacks
    /// cannot overwrite a pause. RetryAt holds a Stopwatch deadline: seconds = 5 gives now + 5 ×
    /// Frequency ticks, and 0 clears it.
    /// </summary>
    void SetDownloadPhase(QueueJob job, string phase, string detail, int seconds) {
        lock (job) {
            if (job.State != "下载中" || job.Removed) return;
            job.Error = detail;
            Interlocked.Exchange(ref job.RetryAt, seconds == 0 ? 0 : Stopwatch.GetTimestamp() + seconds * Stopwatch.Frequency);
            job.Phase = phase;
            if (phase != "下载中") { job.Speed = 0; job.Connections = 0; }
        }
        QueueRender(job);
    }
    /// <summary>
    /// Returns false when the job was removed, the token is cancelled or three failures are already
    /// counted; the caller then marks the job failed. The incremented failure count doubles as the
    /// delay in seconds, so the retries wait 1, 2 and 3 seconds.
    /// </summary>
    bool AutoRetry(QueueJob job, string message, CancellationToken token) {
        int delay;
        lock (job) {
            if (job.Removed || token.IsCancellationRequested || job.Failures >= 3) return false;
            delay = ++job.Failures;
            Interlocked.Exchange(ref job.RetryAt, Stopwatch.GetTimestamp() + delay * Stopwatch.Frequency);
            job.State = "重试等待";
            job.Error = "下载中断，正在自动重试 " + delay + "/3：" + message;
        }
        QueueRender(job);
        // This blocks the download worker for the delay. WaitOne returns true if the token is
        // cancelled during the wait, and that path ends the job "已暂停" while still returning true.
        bool cancelled = token.WaitHandle.WaitOne(delay * 1000);
        lock (job) {
            if (cancelled || token.IsCancellationRequested || job.Removed) { job.State = "已暂停"; return true; }
            job.State = "等待中";
        }
        return true;
    }
    void HandleDownloadError(QueueJob job, Exception error, CancellationToken token, CancellationToken queueToken, string key) {
        CloudError cloudError = error as CloudError;
        // Status 0, 408, 429 and 500 or above count as transient. An exception that is not a
        // CloudError is never retried here.
        bool transient = cloudError != null
            && (cloudError.Status == 0
            || cloudError.Status == 408
            || cloudError.Status == 429
            || cloudError.Status >= 500);
        if (!token.IsCancellationRequested && transient && AutoRetry(job, error.Message, token)) {
            // When the wait was cut short by RetrySelected, AutoRetry left the job "已暂停", and this
            // line raises it to "等待中". DownloadJob's finally then re-readies it.
            lock (job) if (token.IsCancellationRequested && !queueToken.IsCancellationRequested && job.RetryRequested && !job.Removed) job.State = "等待中";
            return;
        }
        // If the cancellation happened outside AutoRetry, this applies the same waiting-or-paused
        // rule used in DownloadJob. Otherwise the job becomes "失败" and keeps the error message.
        lock (job) { job.State = token.IsCancellationRequested ? (!queueToken.IsCancellationRequested && job.RetryRequested && !job.Removed ? "等待中" : "已暂停") : "失败"; job.Error = error.Message; }
        if (job.State == "失败") ReportFailure(job, key, token);
    }
    /// <summary>
    /// Needs a receipt, which only exists once a ticket was obtained. The reported byte count is
    /// clamped to 0..Size, so Received 120 with Size 100 reports 100. Any exception from the report
    /// is discarded and leaves the job state unchanged.
    /// </summary>
    void ReportFailure(QueueJob job, string key, CancellationToken token) {
        if (string.IsNullOrEmpty(job.Receipt) || token.IsCancellationRequested) return;
        try { Cloud.Api("card.report", Cloud.Body("receipt_id", job.Receipt, "state", "failed", "bytes", Math.Min(job.Size, Math.Max(0L, job.Received))), key, token, null); } catch {}
    }
    QueueJob Selected() {
        // ElementAtOrDefault yields null when the selected index lies beyond visibleJobs.
        return jobs.SelectedIndices.Count == 0 ? null : visibleJobs.ElementAtOrDefault(jobs.SelectedIndices[0]);
    }
    /// <summary>
    /// Can be called from any thread. It only records the job and raises jobsDirty, and
    /// RenderDirtyJobs does the drawing later.
    /// </summary>
    void QueueRender(QueueJob job) {
        lock (dirtyJobsGate) dirtyJobs.Add(job);
        Interlocked.Exchange(ref jobsDirty, 1);
    }
    void UpdateJobRow(QueueJob job, ListViewItem item) {
        // Columns 1 to 6 hold label, size, percent, speed, connections and state. Received 512 of
        // Size 2048 shows "25.0%", and Size 0 shows "—" instead of dividing by zero.
        string state = job.DisplayState; int retrySeconds = job.RetrySeconds; item.SubItems[1].Text = DownloadHierarchy.Label(job); item.SubItems[2].Text = Cloud.Size(job.Size);
        item.SubItems[3].Text = job.State == "已完成" ? "100%" : job.Size == 0 ? "—" : (100.0 * Interlocked.Read(ref job.Received) / job.Size).ToString("0.0") + "%";
        item.SubItems[4].Text = state == "下载中" && job.Speed > 0 ? Cloud.Size(job.Speed) + "/s" : "—";
        item.SubItems[5].Text = state == "下载中" && job.Connections > 0 ? job.Connections.ToString() : "—";
        item.SubItems[6].Text = retrySeconds > 0 ? state + " " + retrySeconds + "秒" : state;
        item.ToolTipText = "来源：" + DownloadHierarchy.Label(job) + "/" + job.Name + "\n保存到：" + job.Path + (job.Error == "" ? "" : "\n" + job.Error);
        item.ForeColor = job.State == "失败" ? Color.FromArgb(185, 57, 67) : Theme.Ink;
    }
    /// <summary>
    /// Counts only visibleJobs, the filtered view. "重试等待" counts as processing. A job with a
    /// running countdown is marked dirty again so its seconds keep refreshing.
    /// </summary>
    void UpdateTransferSummary() {
        summaryDelay.Restart();
        int finished = 0, processing = 0, queued = 0, failed = 0, paused = 0; double speed = 0;
        foreach (QueueJob job in visibleJobs) switch (job.State) {
            case "已完成": finished++; break;
            case "重试等待":
            case "下载中": processing++; if (job.DisplayState == "下载中") speed += Math.Max(0, job.Speed); else if (job.RetrySeconds > 0) QueueRender(job); break;
            case "等待中": queued++; break;
            case "失败": failed++; break;
            case "已暂停": paused++; break;
        }
        int total = visibleJobs.Length;
        transferSummary.Text = total == 0
            ? (queueLoading ? "正在读取本地任务…" : planning ? "正在整理下载清单…" : "暂无任务，从我的空间选择文件下载。")
            : "已完成 " + finished + "/" + total + "  ·  处理中 " + processing + "  ·  排队 " + queued + "  ·  暂停 " + paused + "  ·  失败 " + failed;
        // Integer percentage: 3 finished of 8 gives 300 / 8 = 37.
        transferTrack.Value = total == 0 ? 0 : finished * 100 / total;
        int reportCount = reportOutbox.Count;
        string syncText = reportCount > 0
            ? (reporting ? "同步中 " : "待同步 ") + reportCount + " 项"
            : "";
        string speedText = speed > 0 ? Cloud.Size(speed) + "/s" : "";
        syncSummary.Text = syncText == "" ? speedText : speedText == "" ? syncText : speedText + "  ·  " + syncText;
    }
    /// <summary>
    /// While the list is hidden, minimized or inactive (outside demo), this sets jobsDirty again
    /// and leaves dirtyJobs untouched, so the changes wait for a later call. A queue version
    /// mismatch triggers a full RenderJobs instead.
    /// </summary>
    void RenderDirtyJobs() {
        if (closing || IsDisposed) return;
        if (!jobs.Visible || WindowState == FormWindowState.Minimized || (ActiveForm != this && !demo)) {
            Interlocked.Exchange(ref jobsDirty, 1);
            return;
        }
        if (visibleQueueVersion != queue.Version) { RenderJobs(); return; }
        QueueJob[] changed;
        lock (dirtyJobsGate) { changed = dirtyJobs.ToArray(); dirtyJobs.Clear(); }
        if (changed.Length == 0) return;
        int top = jobs.TopItem == null ? 0 : jobs.TopItem.Index;
        int rowHeight = jobs.Font.Height + 6;
        // Estimates the visible rows from the font height plus 6 pixels, with 2 spare rows. For
        // example, top 10 with a 200-pixel client and a 14-pixel font gives 20-pixel rows, 10
        // rows, and bottom = min(last, 22).
        int bottom = Math.Min(visibleJobs.Length - 1, top + Math.Max(1, jobs.ClientSize.Height / Math.Max(1, rowHeight)) + 2);
        QueueJob selected = Selected();
        bool selectedChanged = false;
        foreach (QueueJob changedJob in changed) {
            // Every changed job loses its cached row, even off screen, so scrolling back to it
            // rebuilds the row from current data.
            rowCache.Remove(changedJob);
            int index;
            if (rowIndices.TryGetValue(changedJob, out index) && index >= top && index <= bottom && jobs.IsHandleCreated) jobs.RedrawItems(index, index, true);
            if (changedJob == selected) selectedChanged = true;
        }
        if (selectedChanged) UpdateJobActions();
    }
    /// <summary>
    /// Builds rows for the virtual list on demand. The cache is bounded at 384 entries and evicted
    /// in insertion order.
    /// </summary>
    ListViewItem MakeJobRow(QueueJob job) {
        ListViewItem item;
        if (rowCache.TryGetValue(job, out item)) return item;
        item = new ListViewItem(job.Name ?? "") { Tag = job };
        // Six empty subitems make indices 1 to 6 valid for UpdateJobRow.
        for (int i = 0; i < 6; i++) item.SubItems.Add("");
        UpdateJobRow(job, item);
        rowCache[job] = item;
        cacheOrder.Enqueue(job);
        while (cacheOrder.Count > 384) { QueueJob remove = cacheOrder.Dequeue(); rowCache.Remove(remove); }
        return item;
    }
    /// <summary>
    /// Row indices shift with every new snapshot, so the index map and the row cache are both
    /// rebuilt here.
    /// </summary>
    void ApplyJobView(QueueJob[] snapshot, int version) {
        renderingJobs = true;
        try {
            visibleJobs = snapshot; visibleQueueVersion = version;
            rowIndices.Clear();
            for (int i = 0; i < snapshot.Length; i++) rowIndices[snapshot[i]] = i;
            jobs.VirtualListSize = snapshot.Length; rowCache.Clear(); cacheOrder.Clear();
        } finally { renderingJobs = false; }
        jobs.Invalidate(); UpdateJobActions();
        if (pages[1].Visible) UpdateTransferSummary();
    }
    void SelectTaskDirectory() {
        if (queueLoading || queueLoadFailed) return;
        var directories = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (QueueJob job in queue.Snapshot()) {
            string directory = DownloadHierarchy.SourceDirectory(job);
            // Maps each source directory to its last segment: "a/b/c" becomes "c". A directory
            // without '/' gets LastIndexOf -1 and keeps the whole string.
            if (directory != "") directories[directory] = directory.Substring(directory.LastIndexOf('/') + 1);
        }
        using (CloudFolderPicker picker = new CloudFolderPicker(directories, sourceDirectory, true))
            if (picker.ShowDialog(this) == DialogResult.OK) ShowSourceDirectory(picker.SelectedDirectory);
    }
    void SourceFilterSameDirectory() {
        QueueJob selected = Selected();
        if (selected != null) ShowSourceDirectory(DownloadHierarchy.SourceDirectory(selected));
    }
    void ShowSourceDirectory(string directory) {
        sourceDirectory = directory;
        filterGeneration++;
        // Setting the version to -1 forces a mismatch, so a pending RenderDirtyJobs also performs
        // a full render.
        visibleQueueVersion = -1;
        RenderJobs();
    }
    QueueJob[] CurrentDirectoryTasks() {
        // Returns an empty array while loading, while the filter is loading, after a failed load,
        // or while locked, so the directory commands below do nothing in those states.
        return sourceDirectory == null || filterLoading || queueLoading || queueLoadFailed || locked ? new QueueJob[0] : DownloadHierarchy.Filter(queue.Snapshot(), sourceDirectory);
    }

    void PauseDirectory() {
        QueueJob[] changed = CurrentDirectoryTasks().Where(CanPause).ToArray();
        foreach (QueueJob job in changed) PauseJob(job);
        SaveQueue(); UpdateTransferSummary(); if (changed.Length > 0) SetStatus("已暂停此目录中的 " + changed.Length + " 个任务。", false);
    }
    void ResumeDirectory() {
        QueueJob[] tasks = CurrentDirectoryTasks().Where(CanResume).ToArray(); if (tasks.Length == 0) return;
        if (!QueueReady()) return;
        int changed = 0;
        foreach (QueueJob job in tasks) if (RequeueJob(job)) changed++;
        SaveQueue(); UpdateTransferSummary(); StartQueue(); if (changed > 0) SetStatus("已将 " + changed + " 个任务加入队列。", false);
    }
    void DeleteDirectoryRecords() {
        // The tasks are gathered before the modal dialog. After it closes, they are removed only
        // if the same directory is still shown and the window is not locked.
        string directory = sourceDirectory;
        QueueJob[] tasks = CurrentDirectoryTasks();
        if (tasks.Length == 0 || MessageBox.Show(this, "移除此目录及子目录的 " + tasks.Length + " 条任务记录？已下载文件与断点均会保留。", "移除目录任务", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        if (directory == sourceDirectory && !locked) DeleteQueueRecords(tasks);
    }
    void DeleteJobs() { DeleteQueueRecords(jobs.SelectedIndices.Cast<int>().Where(i => i < visibleJobs.Length).Select(i => visibleJobs[i]).ToArray()); }
    void DeleteQueueRecords(QueueJob[] tasks) {
        if (tasks.Length == 0) return;
        foreach (QueueJob job in tasks) {
            CancellationTokenSource cancel;
            // Removed is set and the job paused before the cancel call, so a running DownloadJob
            // ends in "已暂停" and its finally does not requeue it.
            lock (job) { job.Removed = true; job.RetryRequested = false; cancel = job.Cancel; job.State = "已暂停"; }
            CancelSource(cancel);
        }
        queue.Remove(tasks); SaveQueue(); RenderJobs(); SetStatus("已移除任务记录，本地已下载文件与断点仍保留。", false);
    }
    static void CancelSource(CancellationTokenSource source) { if (source != null) try { source.Cancel(); } catch (ObjectDisposedException) {} }
    void ClearCompleted() {
        // A completed job that still has Cancel set is still inside DownloadJob's finally and is
        // left in place.
        QueueJob[] removed = queue.Where(j => j.State == "已完成" && j.Cancel == null).ToArray();
        queue.Remove(removed); SaveQueue(); RenderJobs(); SetStatus("已清空 " + removed.Length + " 条已完成记录，本地文件保留。", false);
    }
    static bool CanPause(QueueJob job) { return job.State == "下载中" || job.State == "重试等待" || job.State == "等待中"; }
    static bool CanResume(QueueJob job) { return job.State == "已暂停" || job.State == "失败"; }
    void PauseJob(QueueJob job) {
        CancellationTokenSource cancel;
        lock (job) {
            if (!CanPause(job)) return;
            job.RetryRequested = false; job.State = "已暂停"; cancel = job.Cancel;
        }
        CancelSource(cancel);
        QueueRender(job);
    }
    void PauseSelected() {
        QueueJob job = Selected();
        if (job == null) return;
        PauseJob(job);
        SaveQueue();
    }
    /// <summary>
    /// Returns false for a removed job or one that is neither resumable nor waiting. A job still
    /// holding Cancel is only flagged RetryRequested, and only if already paused, so its own
    /// cancellation path returns it to the queue.
    /// </summary>
    bool RequeueJob(QueueJob job) {
        lock (job) {
            if (job.Removed || (!CanResume(job) && job.State != "等待中")) return false;
            if (job.Cancel != null) {
                if (job.State != "已暂停") return false;
                job.RetryRequested = true; return true;
            }
            job.State = "等待中"; job.Error = ""; job.Failures = 0;
        }
        queue.Ready(job); QueueRender(job);
        return true;
    }
    void ContinueSelected() {
        QueueJob job = Selected();
        if (job == null) return;
        if (!QueueReady()) return;
        if (!RequeueJob(job)) return;
        SaveQueue();
        StartQueue();
    }
    void RetrySelected() {
        QueueJob job = Selected();
        if (job == null) return;
        if (!QueueReady()) return;
        CancellationTokenSource cancel;
        // For a running job, cancelling with RetryRequested set makes DownloadJob end "等待中" and be
        // re-readied by its finally on fresh connections. An idle job is handled like Continue.
        lock (job) { cancel = job.Cancel; if (cancel != null) job.RetryRequested = true; }
        if (cancel != null) {
            CancelSource(cancel);
            SetStatus("正在刷新选中文件的连接，其他下载继续…", false);
            return;
        }
        ContinueSelected();
    }
    void RestartSelected() {
        QueueJob job = Selected();
        if (job == null) return;
        if (!QueueReady()) return;
        // Refuses running jobs. The new 32-hex-digit Generation changes the transfer identity, and
        // Received restarts at 0.
        if (job.Cancel != null) return;
        if (MessageBox.Show(this, "将重新下载选中文件，已有完整文件在成功校验后替换。", "从头下载",
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        lock (job) { job.Generation = Guid.NewGuid().ToString("N"); job.Received = 0; job.Failures = 0; job.State = "等待中"; }
        queue.Ready(job); SaveQueue(); QueueRender(job); StartQueue();
    }
    void ShowDetails() {
        QueueJob job = Selected();
        if (job == null) return;
        MessageBox.Show(this, "文件：" + job.Name + "\n状态：" + job.DisplayState + "\n来源：" + DownloadHierarchy.Label(job) + "\n保存位置：" + job.Path + "\n已下载：" + Cloud.Size(Interlocked.Read(ref job.Received)) + "\n" + job.Error + "\nSHA256：" + job.Hash, "任务详情");
    }
    string DefaultFolder() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); }
    string LocalPath(string file) { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalneNex", file); }
    void LoadPreferences() { int revision = preferencesRevision; preferencesTask = ApplyDesktopPreferences(revision); }
    void SavePreferences() {
        // Saves are skipped while preferences are being applied and in demo mode. The revision is
        // bumped before each save, and LoadPreferences passes the revision that is current at
        // load.
        if (applyingPreferences || demo) return;
        preferencesRevision++;
        var snapshot = new DesktopPreferencesSnapshot { SaveFolder = saveFolder, ParallelFiles = maxParallelFiles };
        preferenceSaveTask = SaveDesktopPreferences(snapshot);
    }

}
