/*
 * A modal form that takes pasted share text and an extraction code, lists the shared files page by
 * page, lets the user check files or folders, and saves the checked ids to a chosen cloud
 * directory. Every server call goes through Execute, which runs one call at a time on a worker
 * thread and disables the controls while it runs. Before a save starts, a request record is
 * written to a per-card JSON file. When the dialog is next shown, Recover can resume that
 * operation, and the file is forgotten once a terminal state comes back. Closing the window
 * cancels the wait but never blocks the close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class SaveResourceDialog : Form
{
    /// <summary>
    /// running is true while Execute has a call in flight. rendering mutes the ItemChecked handler
    /// while Render fills the list. closed is set on FormClosing so that results arriving later are
    /// dropped.
    /// </summary>
    bool running, rendering, closed;
    /// <summary>
    /// Detached is set as soon as a save or recovery reaches the server, and cleared only when
    /// FinishSave sees a terminal state, so it stays true if the window closes mid-operation.
    /// </summary>
    public bool Saved, Unauthorized, Detached;
    /// <summary>
    /// Unauthorized is set before cancelling, so Execute's checks discard any result that comes
    /// back afterwards.
    /// </summary>
    public void InvalidateAuthorization() { Unauthorized = true; StopWaiting(); if (!IsDisposed) Close(); }
    CancellationTokenSource requestCancel;
    readonly string token, owner;
    /// <summary>
    /// Written on worker threads by Remember and Recover and read by Forget, hence volatile.
    /// </summary>
    volatile string pendingText;
    readonly Func<bool> allowed;
    readonly TextBox source, code;
    readonly ActionButton target, read, confirm, up, next;
    readonly Dictionary<string, string> cloudFolders;
    string targetPath;
    readonly ListView list;
    readonly Label message = Theme.Label("请粘贴完整分享文字（包含链接），读取后选择文件。", 9F, Theme.Muted, false);
    /// <summary>
    /// The last listing response; its id, directory, page and has_more drive Browse, paging and
    /// button state.
    /// </summary>
    Dictionary<string, object> task;
    /// <summary>
    /// Keyed by item id and kept across pages and folders, so checks survive navigation; Render
    /// re-checks rows found here.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, object>> selected = new Dictionary<string, Dictionary<string, object>>();
    readonly List<string> destinations = new List<string>();

    /// <summary>
    /// Self-check that simulates a user close during a running request: the close must not be
    /// cancelled, closed must be set, and the token must be cancelled. The empty owner makes
    /// PendingPath null, so no file is touched.
    /// </summary>
    public static int VerifyLifecycle()
    {
        using (SaveResourceDialog dialog = new SaveResourceDialog("fixture", "", new Dictionary<string, string>(), delegate { return true; }, ""))
        {
            dialog.running = true;
            dialog.requestCancel = new CancellationTokenSource();
            CancellationTokenSource source = dialog.requestCancel;
            FormClosingEventArgs args = new FormClosingEventArgs(CloseReason.UserClosing, false);
            dialog.OnFormClosing(args);
            if (args.Cancel || !dialog.closed) throw new Exception("导入关闭仍被阻止");
            // StopWaiting cancels on a pool thread, so the test polls for up to two seconds
            // instead of checking at once.
            if (!SpinWait.SpinUntil(delegate { return source.IsCancellationRequested; }, 2000)) throw new Exception("导入关闭未停止等待");
            dialog.running = false;
            source.Dispose();
            dialog.requestCancel = null;
        }
        return 2;
    }

    public SaveResourceDialog(string key, string directory, Dictionary<string, string> folders, Func<bool> authorization = null, string cardId = "")
    {
        token = key; owner = cardId; cloudFolders = new Dictionary<string, string>(folders); targetPath = directory; allowed = authorization ?? delegate { return true; }; Text = "导入百度网盘"; Icon = Brand.WindowIcon(); ClientSize = new Size(740, 585); MinimumSize = new Size(760, 620); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; BackColor = Theme.Background; Font = new Font("Microsoft YaHei UI", 10F);
        Put(Theme.Label("分享链接", 10F, Theme.Ink, true), 22, 22, 100, 25);
        Put(source = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle }, 22, 49, 565, 62); source.MaxLength = 2048;
        Put(read = new ActionButton { Text = "读取分享", Primary = true }, 600, 60, 118, 38);
        Put(Theme.Label("提取码", 9F, Theme.Muted, false), 22, 128, 70, 25);
        Put(code = new TextBox(), 92, 123, 110, 35); code.MaxLength = 4;
        Put(Theme.Label("保存到", 9F, Theme.Muted, false), 222, 128, 65, 25);
        // The picker's choice is applied only when it returns OK.
        Put(target = new ActionButton(), 289, 126, 429, 31); target.Text = "我的空间" + directory + "  ›"; target.Click += (sender, e) => { using (CloudFolderPicker picker = new CloudFolderPicker(cloudFolders, targetPath)) if (picker.ShowDialog(this) == DialogResult.OK) { targetPath = picker.SelectedDirectory; target.Text = "我的空间" + targetPath + "  ›"; } };
        Put(up = new ActionButton { Text = "分享根目录" }, 22, 171, 124, 34); Put(next = new ActionButton { Text = "下一页" }, 600, 171, 118, 34);
        list = new ListView(); list.View = View.Details; list.CheckBoxes = true; list.FullRowSelect = true; list.BorderStyle = BorderStyle.None; list.SmallImageList = Brand.Files(); list.Columns.Add("文件名", 470); list.Columns.Add("大小", 145); Put(list, 22, 214, 696, 240);
        Put(message, 22, 471, 696, 30);
        Put(Theme.Label("文件较多时扫描需要一些时间，请耐心等待扫描完成。", 9F, Theme.Muted, false), 22, 504, 696, 20);
        Put(confirm = new ActionButton { Text = "导入到我的空间", Primary = true }, 504, 534, 214, 35);
        ActionButton close = new ActionButton { Text = "关闭" }; Put(close, 374, 534, 114, 35); close.Click += (s, e) => Close();
        read.Click += async (s, e) => await ReadShare();
        confirm.Click += async (s, e) => await Save();
        up.Click += async (s, e) => await Browse("", 1);
        // The next page stays in the same directory with page + 1.
        next.Click += async (s, e) => { if (task != null) await Browse(Cloud.Text(task, "directory"), Convert.ToInt32(task["page"]) + 1); };
        // When an item is checked, it is ignored if an already selected folder contains it (prefix
        // path + "/"). When a folder is checked, selected entries under it are dropped first.
        // Example: with folder /a selected, checking /a/b.txt records nothing; with /a/b.txt
        // selected, checking /a removes it and adds /a. Unchecking removes the item by id.
        list.ItemChecked += delegate(object s, ItemCheckedEventArgs e) { if (rendering) return; Dictionary<string, object> item = e.Item.Tag as Dictionary<string, object>; if (item == null) return; if (e.Item.Checked) { string path = Cloud.Text(item, "path"); bool insideChecked = false; foreach (Dictionary<string, object> parent in selected.Values) if ((bool)parent["is_dir"] && path.StartsWith(Cloud.Text(parent, "path") + "/", StringComparison.Ordinal)) { insideChecked = true; break; } if (!insideChecked) { if ((bool)item["is_dir"]) foreach (string id in new List<string>(selected.Keys)) if (Cloud.Text(selected[id], "path").StartsWith(path + "/", StringComparison.Ordinal)) selected.Remove(id); selected[Cloud.Text(item, "id")] = item; } } else selected.Remove(Cloud.Text(item, "id")); message.Text = "已选择 " + selected.Count + " 项"; ControlsState(); };
        // Navigation happens only when exactly one row is selected and that row is a folder.
        list.DoubleClick += async (s, e) => { ListViewItem[] items = new ListViewItem[list.SelectedItems.Count]; list.SelectedItems.CopyTo(items, 0); if (items.Length == 1) { Dictionary<string, object> item = Cloud.Map(items[0].Tag); if ((bool)item["is_dir"]) await Browse(Cloud.Text(item, "path"), 1); } };
        // The close is never cancelled; the dialog only marks itself closed and stops waiting.
        FormClosing += (s, e) => { closed = true; StopWaiting(); };
        // Recovery runs only when the owner id yields a pending-file path.
        Shown += async (s, e) => { if (PendingPath() != null) await Recover(); };
        ControlsState();
    }
    void Put(Control c, int x, int y, int w, int h) { c.SetBounds(x, y, w, h); Controls.Add(c); }
    /// <summary>
    /// Paging needs has_more, and importing needs at least one selected item.
    /// </summary>
    void ControlsState() { read.Enabled = !running; confirm.Enabled = !running && task != null && selected.Count > 0; up.Enabled = !running && task != null; next.Enabled = !running && task != null && (bool)task["has_more"]; target.Enabled = source.Enabled = code.Enabled = list.Enabled = !running; }
    async Task Execute(Func<CancellationToken, Dictionary<string, object>> fn, Action<Dictionary<string, object>> done, bool forgetTerminal = false)
    {
        // A click while a call is already running is ignored rather than queued.
        if (running || Unauthorized || closed || IsDisposed) return;
        if (!allowed()) { message.Text = "授权待确认，请先重新验证。"; return; }
        running = true; CancellationTokenSource source = new CancellationTokenSource(); requestCancel = source; ControlsState(); message.ForeColor = Theme.Muted; message.Text = "正在处理，可关闭窗口停止等待。";
        // fn runs on the thread pool. The cancellation check after it discards a result that
        // arrives after a close. With forgetTerminal, the pending file is forgotten on the worker
        // thread once a terminal state is returned, before done runs on the UI thread.
        try { Dictionary<string, object> r = await Task.Run(delegate { Dictionary<string, object> value = fn(source.Token); source.Token.ThrowIfCancellationRequested(); string terminal = Cloud.Text(value, "state"); if (forgetTerminal && (terminal == "completed" || terminal == "failed" || terminal == "reviewed" || terminal == "uncertain")) Forget(); return value; }); if (!source.IsCancellationRequested && !closed && !IsDisposed && !Unauthorized) done(r); }
        catch (OperationCanceledException) { }
        catch (CloudError error) { if (IsDisposed || Unauthorized || closed) return; message.Text = error.Message; message.ForeColor = Color.FromArgb(185, 57, 67); if (error.Status == 401) InvalidateAuthorization(); }
        catch (Exception error) { if (!closed && !IsDisposed && !Unauthorized) { message.Text = error.Message; message.ForeColor = Color.FromArgb(185, 57, 67); } }
        finally
        {
            running = false;
            // requestCancel is cleared only if it still holds this call's source.
            if (ReferenceEquals(requestCancel, source)) requestCancel = null;
            source.Dispose();
            if (!closed && !IsDisposed) ControlsState();
        }
    }

    void StopWaiting()
    {
        CancellationTokenSource source = requestCancel;
        // Cancel runs on a pool thread so token callbacks cannot stall the UI. If Execute's
        // finally has already disposed the source, the ObjectDisposedException is swallowed.
        if (source != null) Task.Run(delegate { try { source.Cancel(); } catch (ObjectDisposedException) { } });
    }
    string PendingPath()
    {
        // Returns null unless the owner is exactly 32 lowercase hex characters, which turns off
        // Remember, Forget and Recover. The check also limits what goes into the file name.
        if (!Regex.IsMatch(owner ?? "", "^[a-f0-9]{32}$")) return null;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalneNex", "import-" + owner + ".json");
    }
    void Remember(Dictionary<string, object> record)
    {
        string path = PendingPath(); if (path == null) return;
        // The written text is kept so that Forget can pass it back to ImportMemory.
        pendingText = ImportMemory.Write(path, record);
    }
    void Forget()
    {
        string path = PendingPath();
        if (path != null) ImportMemory.Forget(path, pendingText);
    }
    async Task Recover()
    {
        await Execute(delegate(CancellationToken ct) {
            pendingText = ImportMemory.Read(PendingPath());
            // With no pending record, the state "none" is returned, and FinishSave leaves
            // everything as it is.
            if (pendingText == null) return Cloud.Body("state", "none", "message", "请粘贴完整分享文字（包含链接），读取后选择文件。");
            Dictionary<string, object> request = Cloud.Json.Deserialize<Dictionary<string, object>>(pendingText);
            Dictionary<string, object> result = Cloud.Api("card.space.operation", request, token, ct);
            // An operation key present but null means the server has no such request, so the
            // record is dropped and the result reported as reviewed.
            if (result.ContainsKey("operation") && result["operation"] == null) { Forget(); return Cloud.Body("state", "reviewed", "message", "上次请求没有提交到后台，可以重新导入。"); }
            if (result.ContainsKey("operation")) result = Cloud.Map(result["operation"]);
            Detached = true;
            return Cloud.FinishSpaceOperation(result, token, ct, Progress);
        }, FinishSave, true);
    }
    async Task ReadShare()
    {
        string raw = source.Text, extraction = code.Text.Trim();
        // A new share brings new ids, so the old selection and checks are cleared first.
        selected.Clear(); foreach (ListViewItem item in list.Items) item.Checked = false;
        await Execute(delegate(CancellationToken ct) { return Cloud.Api("card.submit", Cloud.Body("source", raw, "code", extraction, "request_key", Guid.NewGuid().ToString("N")), token, ct); }, Render);
    }
    async Task Browse(string directory, int page)
    {
        if (task == null) return;
        string id = Cloud.Text(task, "id");
        await Execute(delegate(CancellationToken ct) { return Cloud.Api("card.list", Cloud.Body("id", id, "directory", directory, "page", page), token, ct); }, Render);
    }
    void Render(Dictionary<string, object> r)
    {
        // Render replaces task. rendering stops the ItemChecked handler from editing selected
        // while Checked is restored from it.
        task = r; rendering = true; list.BeginUpdate(); try { list.Items.Clear(); foreach (object value in (IEnumerable)r["manifest"]) { Dictionary<string, object> row = Cloud.Map(value); ListViewItem item = new ListViewItem(Cloud.Text(row, "name"), Brand.FileIcon(row)); item.Tag = row; item.Checked = selected.ContainsKey(Cloud.Text(row, "id")); item.SubItems.Add((bool)row["is_dir"] ? "文件夹" : Cloud.Size(Convert.ToDouble(row["size"]))); list.Items.Add(item); } } finally { list.EndUpdate(); rendering = false; } message.Text = "双击进入文件夹 · 已选择 " + selected.Count + " 项";
    }
    void Progress(string value)
    {
        if (IsDisposed || Unauthorized) return;
        // Progress is called from the worker thread, so the update is marshalled with BeginInvoke.
        // InvalidOperationException is swallowed if the window handle is already gone.
        try { BeginInvoke((Action)delegate { if (!IsDisposed && !Unauthorized) message.Text = value; }); }
        catch (InvalidOperationException) { }
    }
    async Task Save()
    {
        if (task == null || selected.Count == 0) return;
        // Values are copied on the UI thread before the worker starts.
        string id = Cloud.Text(task, "id"), destination = targetPath, request = Guid.NewGuid().ToString("N");
        string[] ids = new string[selected.Count]; selected.Keys.CopyTo(ids, 0);
        // The request key is remembered before the save call, so an interrupted call still leaves
        // a record for Recover. Once the server returns an operation id, the record is rewritten
        // with both values.
        await Execute(delegate(CancellationToken ct) { Remember(Cloud.Body("request_key", request)); Detached = true; ct.ThrowIfCancellationRequested(); Dictionary<string, object> result = Cloud.Api("card.space.save", Cloud.Body("id", id, "file_ids", ids, "directory", destination, "request_key", request), token, ct); string operationId = Cloud.Text(result, "id"); if (operationId != "") Remember(Cloud.Body("id", operationId, "request_key", request)); return Cloud.FinishSpaceOperation(result, token, ct, Progress); }, FinishSave, true);
    }
    void FinishSave(Dictionary<string, object> result)
    {
        message.Text = Cloud.Text(result, "message"); string state = Cloud.Text(result, "state");
        // On completed, the dialog closes with OK. On uncertain, task is cleared, so ControlsState
        // in Execute's finally disables paging and import until the share is read again.
        if (state == "completed") { Detached = false; Saved = true; running = false; DialogResult = DialogResult.OK; Close(); }
        else if (state == "failed" || state == "reviewed") Detached = false;
        else if (state == "uncertain") { task = null; Detached = false; }
    }
}
