/*
 * Runs the form's long operations: a generic background job, paged download planning, the download
 * pump, deferred re-login and shutdown. Each operation links a cancellation source to lifetime and
 * captures token and authEpoch before leaving the UI thread. Results are dropped when the epoch
 * has changed or the form is closing, so work from an old login never touches the new session.
 * Finally blocks clear the operation's flag, save the queue and call Actions and TryPromptLogin,
 * so a pending login prompt runs once the last operation ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

internal sealed partial class Window : Form {
    private async void TryPromptLogin() {
        // The prompt waits while any operation or demo mode is active; promptPending stays set so
        // a later finally block retries it.
        if (closing || IsDisposed || demo || !promptPending || busy || planning || queueRunning || queueLoading) return;
        promptPending = false;
        SaveQueue();
        if (persistence != null) {
            // If the flush fails, the pending flag is restored and the window stays visible, so
            // login never replaces unsaved state.
            try { await persistence.FlushAsync(); }
            catch (Exception ex) { promptPending = true; SetStatus(ex.Message, true); return; }
        }
        if (closing || IsDisposed) return;
        Hide();
        using (LoginWindow login = new LoginWindow()) {
            // Cancelling the login dialog closes the whole form.
            if (login.ShowDialog() != DialogResult.OK) { Close(); return; }
            if (closing) return;
            // The folder name cache is reset to only the root entry before the new authorization
            // is applied.
            folders.Clear(); folders[""] = "你的空间"; ApplyAuth(login.Authorization);
        }
        Show(); RenderTree(); LoadSpace("", 1);
    }
    private async void AppClosing(object sender, FormClosingEventArgs e) {
        if (closing) return;
        string key = token;
        // Bumping authEpoch makes every continuation that compares its captured epoch discard its
        // result.
        int targetEpoch = ++authEpoch;
        closing = true; locked = true;
        status.Text = "正在保存下载记录并同步已完成任务…";
        foreach (Panel item in pages) item.Enabled = false;
        networkTest.Enabled = false; jobFrames.Stop(); treeFrames.Stop(); deadlineTimer.Stop(); migrationTimer.Stop();
        if (saveDialog != null) saveDialog.Close();
        CancelOperations(); lifetime.Cancel(); SaveQueue();
        Task[] background = new[] { queueTask, planTask, workTask, queueLoadTask, preferenceSaveTask };
        // ContinueWith absorbs each task's fault or cancellation, so WhenAll only signals
        // completion; WhenAny then caps the wait at 2.5 seconds.
        Task drained = Task.WhenAll(background.Select(t => t.ContinueWith(_ => { })));
        await Task.WhenAny(drained, Task.Delay(2500));
        await ReflushReportOutboxAsync(key, targetEpoch);
        if (persistence != null) {
            persistence.Request(); Task flushed = persistence.FlushAsync();
            // The flush gets at most 1.5 seconds; flushed is awaited only when it won, which
            // rethrows its error, and an IOException there is ignored so closing still completes.
            try { Task done = await Task.WhenAny(flushed, Task.Delay(1500)); if (done == flushed) await flushed; }
            catch (IOException) { }
        }
        Worker.StopAll();
        allowClose = true;
        // This Close re-enters the handler, which returns at once because closing is set.
        if (!IsDisposed) Close();
    }
    /// <summary>
    /// Runs fn on the thread pool with a token that also cancels with the form. done runs on the UI
    /// context only when the call was not cancelled and the login has not changed; a 401 CloudError
    /// expires the session.
    /// </summary>
    private async void Work(Func<CancellationToken, Dictionary<string, object>> fn, Action<Dictionary<string, object>> done) {
        if (busy || locked || closing) return;
        busy = true;
        var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); cancel = cts;
        CancellationToken ct = cts.Token; int epoch = authEpoch; Actions();
        try { Task<Dictionary<string, object>> task = Task.Run(() => fn(ct)); workTask = task; Dictionary<string, object> result = await task; ct.ThrowIfCancellationRequested(); if (!closing && epoch == authEpoch) done(result); }
        catch (OperationCanceledException) {}
        catch (CloudError ex) { if (!closing && epoch == authEpoch) { if (ex.Status == 401) Expire(ex.Message); else SetStatus(ex.Message, true); } }
        catch (Exception ex) { if (!closing && epoch == authEpoch) SetStatus(ex.Message, true); }
        finally { busy = false; if (cancel == cts) cancel = null; cts.Dispose(); SaveQueue(); if (!closing) { Actions(); TryPromptLogin(); } }
    }
    /* Adds the selected files to the downloader one listing page at a time and then returns control to the UI.
       The plan token must stay the same across pages, so a listing that changes meanwhile is rejected. */
    private void AddDownloads() {
        if (!QueueReady() || planning || closing) return;
        List<Dictionary<string, object>> selection = SelectedFiles(); if (selection.Count == 0) return;
        // Only one plain file gets a save-file dialog, and destination is then a file path;
        // anything else, including a single folder, asks for a target folder.
        bool single = selection.Count == 1 && !(bool)selection[0]["is_dir"]; string destination;
        if (single) using (SaveFileDialog save = new SaveFileDialog { FileName = Cloud.FileName(Cloud.Text(selection[0], "name")), InitialDirectory = saveFolder, OverwritePrompt = true }) { if (save.ShowDialog(this) != DialogResult.OK) return; destination = save.FileName; }
        else using (FolderBrowserDialog folder = new FolderBrowserDialog { SelectedPath = saveFolder }) { if (folder.ShowDialog(this) != DialogResult.OK) return; destination = folder.SelectedPath; }
        // Token, epoch and ids are captured on the UI thread because collect runs on the pool.
        string key = token; int epoch = authEpoch; string[] ids = selection.Select(f => Cloud.Text(f, "id")).ToArray();
        CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); planCancel = cts;
        CancellationToken ct = cts.Token;
        BeginPlanFeedback();
        Switch(1); Actions();
        void collect() {
            // next is the server cursor, total is the count declared by the first page, and plan
            // is the token echoed back on each request.
            int next = 0, total = -1; string plan = "";
            HashSet<string> seen = new HashSet<string>();
            while (true) {
                ct.ThrowIfCancellationRequested();
                Dictionary<string, object> page = Cloud.Api("card.space.plan", Cloud.Body("file_ids", ids, "cursor", next, "plan_token", plan), key, ct, value => Post(() => SetStatus(value, false)));
                int declared = Convert.ToInt32(page["total_files"]); string nextPlan = Cloud.Text(page, "plan_token");
                // Every page must repeat the same declared total, between 0 and 20000, and the
                // same plan token.
                if (declared < 0 || declared > 20000 || (total >= 0 && total != declared) || (plan != "" && plan != nextPlan)) throw new Exception("下载清单已变化，请重新选择；已加入的文件会保留");
                total = declared; plan = nextPlan;
                var files = ((IEnumerable)page["files"]).Cast<object>().Select(Cloud.Map).ToArray();
                // seen spans all pages, so an id repeated on a later page is rejected too.
                foreach (var file in files) if (!seen.Add(Cloud.Text(file, "id"))) throw new Exception("下载清单出现重复文件");
                List<QueueJob> additions = DesktopDownloadPlan.Build(files, destination, single, queue.Select(j => j.Path));
                ct.ThrowIfCancellationRequested();
                if (epoch != authEpoch || closing) throw new OperationCanceledException();
                // Each page is appended and saved before the next request, so jobs from earlier
                // pages stay queued when a later page fails.
                queue.AddRange(additions);
                SaveQueue();
                // The queue starts downloading while later pages are still being fetched.
                Post(() => { if (epoch != authEpoch || closing) return; RenderJobs(); SetStatus("已加入下载清单：" + seen.Count + " / " + total + "，可继续浏览目录", false); StartQueue(); });
                if (!(bool)page["has_more"]) { if (seen.Count != total) throw new Exception("下载清单尚未完整"); break; }
                // The cursor must move forward and equal the number of distinct files seen. For
                // example, if the first page declares 120 files and returns 50, next_cursor must
                // be exactly 50.
                int nextCursor = Convert.ToInt32(page["next_cursor"]); if (nextCursor <= next || nextCursor != seen.Count) throw new Exception("下载清单分页未推进"); next = nextCursor;
            }
        }
        async void run() {
            try {
                planTask = Task.Run(collect); await planTask;
            }
            catch (OperationCanceledException) { if (!closing && epoch == authEpoch) SetStatus("已取消整理，已加入的下载任务继续执行。", false); }
            catch (CloudError ex) { if (!closing && epoch == authEpoch) { if (ex.Status == 401) Expire(ex.Message); else SetStatus(ex.Message, true); } }
            catch (Exception ex) { if (!closing && epoch == authEpoch) SetStatus(ex.Message, true); }
            finally { planning = false; if (planCancel == cts) planCancel = null; cts.Dispose(); SaveQueue(); if (!closing) { Actions(); TryPromptLogin(); StartQueue(); } }
        }
        // run is async void, so AddDownloads returns as soon as planning starts.
        run();
    }
    private async void StartQueue() {
        if (closing || queueLoading || queueLoadFailed || !Ready() || queueRunning || migrationWaiting) return;
        // With nothing waiting, the idle moment is used to flush the report outbox.
        if (!queue.Any(j => j.State == "等待中" && !j.Removed)) { FlushReportOutboxIfIdleAsync(); return; }
        string key = token; int epoch = authEpoch;
        // Parallelism is read once per batch.
        int simultaneous = maxParallelFiles;
        queueRunning = true;
        var source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); queueCancel = source;
        Actions();
        bool drained = false;
        try {
            Task worker = Task.Run(() => PumpDownloads(simultaneous, key, source));
            queueTask = worker;
            await worker;
            drained = true;
            if (!closing && epoch == authEpoch) SetStatus("本批下载任务已结束。", false);
        }
        catch (OperationCanceledException) {}
        catch (CloudError ex) {
            // A 503 whose message mentions migration sets migrationWaiting and starts
            // migrationTimer instead of reporting a failure; StartQueue returns early while that
            // flag is set.
            if (!closing && epoch == authEpoch) {
                if (ex.Status == 401) Expire(ex.Message);
                else if (ex.Status == 503 && ex.Message.Contains("迁移")) { migrationWaiting = true; migrationTimer.Start(); SetStatus("空间正在迁移恢复，30 秒后自动重试。", true); }
                else SetStatus(ex.Message, true);
            }
        }
        catch (Exception ex) { if (!closing && epoch == authEpoch) SetStatus(ex.Message, true); }
        finally {
            queueRunning = false;
            if (queueCancel == source) queueCancel = null;
            source.Dispose();
            SaveQueue();
            if (!closing) {
                RenderDirtyJobs(); Actions(); TryPromptLogin();
                // Jobs added while the pump ran start a new batch, posted so it begins after this
                // finally completes.
                if (!locked && !migrationWaiting && queue.Any(j => j.State == "等待中" && !j.Removed)) Post(StartQueue);
            }
        }
        // The outbox is reflushed only after a batch finishes without error.
        if (drained && !closing && !locked && epoch == authEpoch) await ReflushReportOutboxAsync(key, epoch);
    }
}
