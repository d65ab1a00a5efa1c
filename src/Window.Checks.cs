/*
 * Self-checks and demo setup for the main form, plus its timer, lifecycle and queue-persistence
 * handlers. CheckLayout is the aggregate entry point: it adds up the counts returned by other
 * types' Verify methods and by the Verify methods here, then resizes the form and checks that
 * controls on each page stay inside their parents. Each Verify method switches to demo mode and
 * fills shared fields such as queue, folders, current and the cancellation sources with fixtures.
 * On the first failed check it throws an Exception with a message, and it puts the saved values
 * back before returning. The form handlers gate their work on shared flags such as demo, token,
 * locked and busy.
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

internal sealed partial class Window : Form
{
/// <summary>
/// Static delegate rather than a direct File.Exists call, so VerifyInteractiveJobs can swap in a
/// recording wrapper and detect any synchronous existence check made by Actions.
/// </summary>
static Func<string, bool> fileExists = File.Exists;
public void PreviewCenter()
{
    Preview();
    Switch(0);
}
public void PreviewSettings()
{
    Preview();
    settingsFolderEntry.Text = "C:\\Users\\User\\Downloads";
    settingsLicense.Text = "尾号 8M2K · 到期 2026-12-04 20:30";
    railCapacityText.Text = "9.13 / 200 GB";
    railCapacityTrack.Value = 5;
    // VerifySettingsDesign expects checking option index i to set maxParallelFiles to i + 1, so
    // this selects four parallel files.
    parallelOptions[3].Checked = true;
    Switch(2);
    nav[2].Select();
}
/// <summary>
/// Returns a fixed 9 toward the assertion total once every check passes. The path repeats one long
/// segment 35 times under D:\ and checks that the read-only entry still selects the full text, so
/// the whole folder path can be copied.
/// </summary>
public int VerifySettingsDesign()
{
    int originalParallelCount = maxParallelFiles;
    string originalPath = settingsFolderEntry.Text;
    string longPath = "D:\\" + string.Join("\\", Enumerable.Repeat("课程目录有很长的名称", 35).ToArray());
    Switch(2);
    try
    {
        settingsFolderEntry.Text = longPath;
        settingsFolderEntry.Input.SelectAll();
        if (!settingsFolderEntry.Input.ReadOnly || settingsFolderEntry.Input.SelectedText != longPath)
            throw new Exception("设置目录无法完整复制");
        // Checking each option in turn must give maxParallelFiles = index + 1 (option 0 gives 1,
        // option 3 gives 4). Exactly one option stays checked, and each option stays focusable
        // with the radio-button accessibility role.
        for (var index = 0; index < parallelOptions.Length; index++)
        {
            parallelOptions[index].Checked = true;
            if (maxParallelFiles != index + 1 || parallelOptions.Count(option => option.Checked) != 1 || !parallelOptions[index].CanSelect || parallelOptions[index].AccessibleRole != AccessibleRole.RadioButton)
                throw new Exception("同时下载文件数的单选状态或键盘焦点异常");
        }
        // Scales from 100% to 200%. At each one, exactly three cards must fit inside
        // settingsContent and every child must fit inside its card. When the content is taller
        // than the scroll viewport, AutoScrollMinSize must cover its height so it can still
        // scroll.
        float[] scales = { 1f, 1.25f, 1.5f, 2f };
        foreach (float scale in scales)
        {
            arrangeSettings(scale);
            CardPanel[] cards = settingsContent.Controls.OfType<CardPanel>().ToArray();
            if (cards.Length != 3 || cards.Any(card => card.Right > settingsContent.ClientSize.Width || card.Bottom > settingsContent.ClientSize.Height))
                throw new Exception("设置卡片超出布局 " + scale);
            if (cards.Any(card => card.Controls.Cast<Control>().Any(child => child.Left < 0 || child.Top < 0 || child.Right > card.ClientSize.Width || child.Bottom > card.ClientSize.Height)))
                throw new Exception("设置控件超出卡片 " + scale);
            if (settingsContent.Height > settingsScroll.ClientSize.Height && settingsScroll.AutoScrollMinSize.Height < settingsContent.Height)
                throw new Exception("高缩放下设置卡片不可滚动 " + scale);
        }
        return 9;
    }
    finally
    {
        // Runs even when a check throws, so the settings page keeps the user's real values.
        RestoreOriginalSettings(originalParallelCount, originalPath);
        Switch(0);
    }
}
/// <summary>
/// count is 1-based, so a count of 1 checks parallelOptions[0]. Layout is redone at the real scale
/// DpiX / 96 (144 DPI gives 1.5), undoing the last test scale of 2.
/// </summary>
void RestoreOriginalSettings(int count, string path)
{
    parallelOptions[count - 1].Checked = true;
    settingsFolderEntry.Text = path;
    using (var graphics = settingsScroll.CreateGraphics())
        arrangeSettings(graphics.DpiX / 96f);
}
public int CheckLayout()
{
    int assertions = AuthorizationClock.Verify() + ParallelQueue.Verify() + DesktopDownloadPlan.Verify() +
        ServiceWait.Verify() + DesktopQueueChecks.Verify() + SaveResourceDialog.VerifyLifecycle() +
        LoginWindow.VerifyLifecycle() + VerifyStability() + VerifyStatisticsText() +
        VerifyInteractiveJobs() + VerifyLazyTree() + DownloadHierarchy.Verify() +
        VerifyDirectoryView() + VerifyTransferDesign();
    demo = true;
    // Default, smaller and larger client sizes. The +1 in the bounds checks below tolerates one
    // pixel of rounding overshoot.
    Size[] sizes = { new Size(1180, 740), new Size(950, 650), new Size(1400, 940) };
    foreach (Size size in sizes)
    {
        ClientSize = size;
        PerformLayout();
        Application.DoEvents();
        foreach (Control control in new Control[] { split, save, add, remove, parent, expand, collapse, previous, next })
        {
            if (control.Left < 0 || control.Top < 0 || control.Right > control.Parent.ClientSize.Width + 1 || control.Bottom > control.Parent.ClientSize.Height + 1)
                throw new Exception("控件边界错误");
            assertions++;
        }
        Switch(1);
        foreach (Control control in pages[1].Controls[0].Controls)
        {
            if (control.Left < 0 || control.Top < 0 || control.Right > control.Parent.ClientSize.Width + 1 || control.Bottom > control.Parent.ClientSize.Height + 1)
                throw new Exception("下载控件边界错误");
            assertions++;
        }
        Switch(2);
        foreach (Control control in pages[2].Controls[0].Controls)
        {
            if (control.Left < 0 || control.Top < 0 || control.Right > control.Parent.ClientSize.Width + 1 || control.Bottom > control.Parent.ClientSize.Height + 1)
                throw new Exception("设置控件边界错误");
            assertions++;
        }
        Switch(0);
    }
    // Simulates a logged-in, unlocked session whose queue is running but not busy, to prove
    // background downloads leave the tree and file list enabled. The real token and lock are then
    // restored and Actions runs again so the enabled states match the actual session.
    string token = this.token;
    bool locked = this.locked;
    this.token = "demo";
    this.locked = false;
    queueRunning = true;
    busy = false;
    Actions();
    if (!tree.Enabled || !files.Enabled)
        throw new Exception("后台下载仍锁住空间目录");
    assertions++;
    queueRunning = false;
    this.token = token;
    this.locked = locked;
    Actions();
    return assertions;
}
/// <summary>
/// The two jobs share a file name but sit under different course directories, so the
/// directory-scoped pause below can be checked for leaks.
/// </summary>
int VerifyTransferDesign()
{
    bool oldDemo = demo;
    bool oldLocked = locked;
    demo = true;
    locked = false;
    var first = new QueueJob { Name = "sample.txt", Directory = "/课程甲/sample.txt", Path = "sample-a" };
    var second = new QueueJob { Name = "sample.txt", Directory = "/课程乙/sample.txt", Path = "sample-b" };
    try
    {
        queue.AddRange(new[] { first, second });
        Switch(1);
        RenderJobs();
        // A 429-like pause must look waiting, not actively transferring.
        first.State = "下载中";
        SetDownloadPhase(first, "限流等待", "429", 7);
        // Column 6 holds the phase text, and the 7-second wait must leave RetrySeconds nonzero.
        if (!MakeJobRow(first).SubItems[6].Text.StartsWith("限流等待") || first.RetrySeconds == 0)
            throw new Exception("限流等待不应显示为下载中");
        // A completed transfer must not show completion while still verifying the file.
        SetDownloadPhase(first, "校验中", "", 0);
        // Builds a fresh row and updates it. The verifying phase must show in column 6, a dash in
        // column 4, and clear the retry countdown.
        var actualRow = MakeJobRow(first);
        UpdateJobRow(first, actualRow);
        if (actualRow.SubItems[6].Text != "校验中" || actualRow.SubItems[4].Text != "—" || first.RetrySeconds != 0)
            throw new Exception("传输结束后未进入文件校验");
        // PauseDirectory acts on sourceDirectory. Only the job under /课程甲 may become paused, while
        // the other stays waiting.
        sourceDirectory = "/课程甲";
        PauseDirectory();
        if (first.State != "已暂停" || second.State != "等待中")
            throw new Exception("目录任务操作影响其他目录");
        // Three checks here plus whatever NetworkSpeedDialog.Verify reports.
        return 3 + NetworkSpeedDialog.Verify();
    }
    finally
    {
        queue.Clear();
        sourceDirectory = null;
        visibleQueueVersion = -1;
        RenderJobs();
        demo = oldDemo;
        locked = oldLocked;
    }
}
/// <summary>Verify background-state-safe operation boundaries.</summary>
int VerifyStability()
{
    int assertions = 0;
    bool oldDemo = demo;
    demo = true;
    // Fresh sources stand in for the live ones so CancelOperations cancels only test sources. All
    // three must be canceled, and they are disposed before the saved ones are reinstated.
    var savedCancellations = new[] { cancel, queueCancel, planCancel };
    cancel = new CancellationTokenSource();
    queueCancel = new CancellationTokenSource();
    planCancel = new CancellationTokenSource();
    CancelOperations();
    if (!cancel.IsCancellationRequested || !queueCancel.IsCancellationRequested || !planCancel.IsCancellationRequested)
        throw new Exception("授权取消未停止所有管线");
    cancel.Dispose(); queueCancel.Dispose(); planCancel.Dispose();
    cancel = savedCancellations[0]; queueCancel = savedCancellations[1]; planCancel = savedCancellations[2];
    assertions++;

    var pausingItem = new QueueJob { Name = "pause-fixture", Path = Path.Combine(Path.GetTempPath(), "yl-pause-fixture"), State = "下载中" };
    using (var source = new CancellationTokenSource())
    {
        // The token cancels 20 ms into the retry wait. AutoRetry is expected to return true and
        // leave the job paused rather than still downloading.
        source.CancelAfter(20);
        if (!AutoRetry(pausingItem, "fixture", source.Token) || pausingItem.State != "已暂停")
            throw new Exception("重试等待中暂停未落为已暂停");
    }
    assertions++;

    // Twenty thousand completed jobs must put the list in virtual mode with a matching size.
    // ClearCompleted must then empty both the queue and the virtual list.
    queue.AddRange(Enumerable.Range(1, 20000).Select(value => new QueueJob
    {
        Name = value.ToString(),
        Path = Path.Combine(Path.GetTempPath(), "yl-virtual-" + value),
        State = "已完成"
    }));
    RenderJobs();
    if (!jobs.VirtualMode || jobs.VirtualListSize != 20000)
        throw new Exception("大型任务列表未虚拟化");
    assertions++;
    ClearCompleted();
    if (queue.Count != 0 || jobs.VirtualListSize != 0)
        throw new Exception("已完成任务清理失败");
    assertions++;
    demo = oldDemo;
    return assertions;
}
/// <summary>Verify hot task interactions do not perform synchronous file IO or hide work.</summary>
int VerifyInteractiveJobs()
{
    int checks = 0;
    bool oldDemo = demo;
    demo = true;
    Switch(1);
    var oldExists = fileExists;
    bool observed = false;
    // The wrapper only records the call and then delegates, so detection does not change
    // behaviour.
    fileExists = path => { observed = true; return oldExists(path); };
    queue.AddRange(new[] { new QueueJob { Name = "completed", Path = "fixture-path", State = "已完成" } });
    RenderJobs();
    jobs.SelectedIndices.Add(0);
    Actions();
    // A completed, selected job must enable open without Actions touching the file system.
    if (observed || !open.Enabled)
        throw new Exception("动作刷新仍执行同步文件检查");
    fileExists = oldExists;
    checks++;

    var originalPlanCancel = planCancel;
    var originalQueueCancel = queueCancel;
    planCancel = new CancellationTokenSource();
    queueCancel = new CancellationTokenSource();
    BeginPlanFeedback();
    // The cancel button is only checked when the form is visible, because a hidden form reports
    // child controls as not visible.
    if (!planning || !status.Text.Contains("正在整理下载清单") || (Visible && !cancelPlan.Visible))
        throw new Exception("规划启动没有即时反馈");
    checks++;
    CancelPlanning();
    // Canceling planning must cancel planCancel only, leaving existing downloads on queueCancel
    // running.
    if (!planCancel.IsCancellationRequested || queueCancel.IsCancellationRequested)
        throw new Exception("取消整理误停已有下载");
    checks++;
    planCancel.Dispose(); queueCancel.Dispose();
    planCancel = originalPlanCancel;
    queueCancel = originalQueueCancel;
    planning = false;
    Actions();

    queue.AddRange(new[] { new QueueJob { Name = "tail", Path = "fixture-tail", State = "已完成" } });
    RenderJobs();
    // A job appended after rendering must appear as the last visible row.
    if (visibleJobs.Length != queue.Count || MakeJobRow(visibleJobs[visibleJobs.Length - 1]).Text != "tail")
        throw new Exception("追加末页任务不可见");
    checks++;
    queue.Clear();
    RenderJobs();
    demo = oldDemo;
    return checks;
}
/// <summary>Verify the directory tree viewport materializes only its active page.</summary>
int VerifyLazyTree()
{
    int checks = 0;
    // The folder map and current path are copied so the finally block can rebuild the user's tree.
    var originalFolders = new Dictionary<string, string>(folders);
    string originalCurrent = current;
    try
    {
        folders.Clear();
        folders[""] = "你的空间";
        // D4 zero-padding makes names such as /dir-0100 and /dir-4999. At most 102 nodes may be
        // materialized, with a TreePageMarker child under the root as the paging entry.
        for (var index = 0; index < 5000; index++)
            folders["/dir-" + index.ToString("D4")] = "dir-" + index.ToString("D4");
        current = "";
        RenderTree();
        if (folders.Count != 5001 || folderNodes.Count > 102 ||
            !tree.Nodes[0].Nodes.Cast<TreeNode>().Any(node => node.Tag is TreePageMarker))
            throw new Exception("大目录树没有懒加载分页入口");
        checks++;
        // The second argument is a start offset: 100 must bring /dir-0100 into view, and 4900 the
        // last entry /dir-4999.
        ChangeTreePage("", 100);
        if (!folderNodes.ContainsKey("/dir-0100"))
            throw new Exception("第二组目录无法访问");
        ChangeTreePage("", 4900);
        if (!folderNodes.ContainsKey("/dir-4999"))
            throw new Exception("末组目录无法访问");
        checks++;
        // Rendering with a current path deep in the list must page to it and select it.
        current = "/dir-4321";
        RenderTree();
        if (!folderNodes.ContainsKey(current) || Convert.ToString(tree.SelectedNode.Tag) != current)
            throw new Exception("当前目录没有定位到所属分页");
        checks++;
        // A viewport of collapsed parents must not expose a Windows subtree-expander
        // button that materializes and retains the children of every visible sibling.
        folders.Clear();
        folders[""] = "你的空间";
        // 100 collapsed groups of 48 children each, 4800 children in all. Clicking expand must
        // keep at most 101 materialized folders and 300 tree nodes.
        for (int group = 0; group < 100; group++)
        {
            var parent = "/group-" + group.ToString("D3");
            folders[parent] = "group";
            for (int child = 0; child < 48; child++)
                folders[parent + "/child-" + child.ToString("D3")] = "child";
        }
        current = "";
        RenderTree();
        tree.Nodes[0].Collapse();
        tree.SelectedNode = tree.Nodes[0];
        expand.Enabled = true;
        expand.PerformClick();
        if (folderNodes.Count > 101 || tree.GetNodeCount(true) > 300)
            throw new Exception("展开按钮递归物化全部子目录");
        checks++;
        // A newly discovered child has no materialized children yet still needs
        // the native Windows expander to request its first lazy page.
        folders.Clear();
        folders[""] = "你的空间";
        folders["/leaf"] = "leaf";
        RenderTree();
        folders["/leaf/newly-discovered"] = "newly-discovered";
        RenderTree();
        TreeNode leaf;
        // The leaf must gain a placeholder child after its first child is discovered.
        if (!folderNodes.TryGetValue("/leaf", out leaf) || leaf.Nodes.Count == 0)
            throw new Exception("新发现的子目录缺少展开入口");
        checks++;
    }
    finally
    {
        folders.Clear();
        foreach (var item in originalFolders) folders[item.Key] = item.Value;
        current = originalCurrent;
        RenderTree();
    }
    return checks;
}
/// <summary>Verify same-name files are distinguishable and authoritative refreshes preserve UI.</summary>
int VerifyDirectoryView()
{
    int checks = 0;
    bool oldDemo = demo;
    demo = true;
    var first = new QueueJob { Name = "readme.txt", Directory = "/课程甲/第一章/readme.txt", Path = "fixture-a" };
    var second = new QueueJob { Name = "readme.txt", Directory = "/课程乙/第一章/readme.txt", Path = "fixture-b" };
    queue.AddRange(new[] { first, second });
    ShowSourceDirectory(null);
    // Column 1 must be titled as the source directory and must differ for the two same-named
    // files.
    if (jobs.Columns[1].Text != "来源目录" || MakeJobRow(first).SubItems[1].Text == MakeJobRow(second).SubItems[1].Text)
        throw new Exception("同名文件缺少可区分来源");
    checks++;
    ShowSourceDirectory("/课程甲/第一章");
    // The directory filter completes asynchronously while filterLoading is set. The loop pumps
    // messages in 1 ms steps for up to 2000 ms before asserting.
    var filterWatch = Stopwatch.StartNew();
    while (filterLoading && filterWatch.ElapsedMilliseconds < 2000)
    {
        Application.DoEvents();
        Thread.Sleep(1);
    }
    if (visibleJobs.Length != 1 || !object.ReferenceEquals(visibleJobs[0], first))
        throw new Exception("来源目录异步筛选错误");
    // The empty path is the space root and must include files from every subdirectory.
    ShowSourceDirectory("");
    filterWatch.Restart();
    while (filterLoading && filterWatch.ElapsedMilliseconds < 2000)
    {
        Application.DoEvents();
        Thread.Sleep(1);
    }
    if (visibleJobs.Length != 2)
        throw new Exception("你的空间根筛选丢失子目录文件");
    ShowSourceDirectory(null);
    checks++;
    queue.Clear();
    RenderJobs();
    var oldFolders = new Dictionary<string, string>(folders);
    string oldCurrent = current;
    try
    {
        folders.Clear();
        folders[""] = "你的空间";
        folders["/A"] = "A";
        folders["/A/child"] = "child";
        folders["/B"] = "B";
        current = "/A";
        RenderTree();
        // Re-rendering after adding /C must reuse the same TreeNode for /A and keep it expanded.
        // Removing /B is authoritative, so its node must disappear.
        TreeNode expanded = folderNodes["/A"];
        expanded.Expand();
        folders["/C"] = "C";
        RenderTree();
        if (!object.ReferenceEquals(expanded, folderNodes["/A"]) || !expanded.IsExpanded)
            throw new Exception("目录更新丢失展开状态");
        checks++;
        folders.Remove("/B");
        RenderTree();
        if (folderNodes.ContainsKey("/B"))
            throw new Exception("权威目录更新仍保留旧目录");
        checks++;
    }
    finally
    {
        folders.Clear();
        foreach (var item in oldFolders) folders[item.Key] = item.Value;
        current = oldCurrent;
        RenderTree();
        demo = oldDemo;
    }
    return checks;
}
public Dictionary<string, object> ProbePlan(Dictionary<string, object> cfg)
{
    // Throws for any cfg, directing callers to the space interface.
    throw new Exception("新版计划验证请使用我的空间接口。");
}
void networkTest_Click(object sender, EventArgs e) { ShowNetworkSpeed(); }
void jobFrames_Tick(object sender, EventArgs e)
{
    // Interlocked.Exchange reads and clears the dirty flag in one step, so a mark set by another
    // thread between a read and a clear is not lost.
    if (Interlocked.Exchange(ref jobsDirty, 0) != 0) RenderDirtyJobs();
    // The transfer summary refreshes only while the downloads page is visible and summaryDelay has
    // reached 1000 ms.
    if (pages[1].Visible && summaryDelay.ElapsedMilliseconds >= 1000) UpdateTransferSummary();
    FlushReportOutboxIfIdleAsync();
}
void clock_Tick(object sender, EventArgs e)
{
    // A deadline check runs only outside demo mode, with a token, when the clock is due, no check
    // is in progress and the form is not locked.
    if (!demo && token != "" && clock.Due && !checking && !locked) CheckDeadline();
}
void migrationTimer_Tick(object sender, EventArgs eventArgs)
{
    // The flag is cleared and the timer stopped before StartQueue, so one waiting migration starts
    // the queue once.
    if (migrationWaiting && !busy && !locked && token != "")
    {
        migrationWaiting = false;
        migrationTimer.Stop();
        StartQueue();
    }
}
void form_Activated(object sender, EventArgs eventArgs)
{
    if (pages[1].Visible) RenderDirtyJobs();
}
void form_Shown(object s, EventArgs e)
{
    // In demo mode nothing is loaded, leaving the preview data in place.
    if (!demo)
    {
        LoadPreferences();
        // The condition is passed as a lambda, so it reads token, locked and clock.Due whenever it
        // is invoked rather than at this moment.
        AnnouncementService.ShowOnOpen(this, token,
            () => token != "" && !locked && !clock.Due);
        if (token != "") LoadSpace("", 1);
    }
}
void form_Closing(object s, FormClosingEventArgs e)
{
    // Unless closing has been allowed, the close is canceled and handed to AppClosing with the
    // same event arguments.
    if (!allowClose && !demo)
    {
        e.Cancel = true;
        AppClosing(s, e);
    }
}
void form_Closed(object s, FormClosedEventArgs e)
{
    // Cross-thread completions can still race UI teardown; never leave a connection open.
    CancelOperations();
    lifetime.Cancel();
    // Durable mutations must not be lost to the normal queue throttle on shutdown.
    if (persistence != null) persistence.Dispose();
    deadlineTimer.Dispose();
    migrationTimer.Dispose();
    jobFrames.Dispose();
    treeFrames.Dispose();
    capacityTip.Dispose();
    Microsoft.Win32.SystemEvents.PowerModeChanged -= PowerChanged;
    // Cleared last so timer callbacks that still fire see no session.
    token = string.Empty;
}
/// <summary>
/// The returned task completes normally whether the input completed, faulted or was canceled.
/// </summary>
static Task IgnoreFaults(Task task)
{
    return task.ContinueWith(_ => { });
}
DesktopPreferencesSnapshot ReadSavedPreferences()
{
    // Preferences are read from preferences.json under LocalPath.
    return DesktopQueueStore.LoadPreferences(LocalPath("preferences.json"));
}
void SaveQueue()
{
    // Never create a queue until restore completes and its privacy owner is known.
    if (demo || persistence == null || queueLoading || queueLoadFailed) return;
    persistence.Request();
}
/// <summary>Snapshot queue state on the UI thread for the background writer.</summary>
object CaptureQueue()
{
    // Each job is locked while it is read, so fields updated from other threads are captured
    // together. Any state other than completed is saved as paused, so no restored job is recorded
    // as mid-transfer.
    var jobs = queue.Select(job =>
    {
        lock (job)
        {
            return Cloud.Body("name", job.Name, "path", job.Path, "file_id", job.FileId, "directory", job.Directory, "size", job.Size, "received", job.Received, "state", job.State == "已完成" ? "已完成" : "已暂停", "hash", job.Hash, "generation", job.Generation);
        }
    }).ToArray();
    // Format 2 bundles the job snapshots with the pending report outbox.
    return Cloud.Body("format", 2, "jobs", jobs, "reports", reportOutbox.Snapshot());
}
void LoadQueue()
{
    if (queueLoading || closing) return;
    // A direct LoadQueue call must not restore before login supplies the queue owner.
    string owner = pendingQueueOwner != "" ? pendingQueueOwner : queueOwner;
    if (owner == "" || !System.Text.RegularExpressions.Regex.IsMatch(owner, "^[a-f0-9]{32}$")) return;
    queueLoading = true;
    queueLoadFailed = false;
    // The incremented generation and the current authEpoch travel with the async load, so its
    // result can be matched to the request that started it.
    int generation = ++queueLoadGeneration;
    // Never let an unloaded queue mutate the current Account UI as though it were empty.
    sourceDirectory = null;
    filterGeneration++;
    // The view is emptied and actions refreshed before the asynchronous load begins.
    ApplyJobView(new QueueJob[0], -1);
    Actions();
    queueLoadTask = LoadQueueAsync(owner, authEpoch, generation);
}
public void Preview()
{
    demo = true;
    // A placeholder token and an unlocked state let Actions enable controls as if a user were
    // logged in.
    token = "demo"; locked = false;
    quota.Text = "总容量 200 GB  ·  已用 3.2 GB  ·  剩余 196.8 GB";
    fileQuota.Text = FileUsageText(Cloud.Body("file_count", 1018, "file_limit", 20000));
    license.Text = "界面演示 · 示例数据 · 3 小时授权";
    capacityTrack.Value = 2;
    folders["/学习资料"] = "学习资料"; RenderTree();
    var items = new Dictionary<string, object>[] {
        Cloud.Body("name", "课程视频", "is_dir", true, "id", "1", "path", "/课程视频", "size", 0),
        Cloud.Body("name", "产品说明.pdf", "is_dir", false, "id", "2", "path", "/产品说明.pdf", "size", 12389666),
        Cloud.Body("name", "使用教程.mp4", "is_dir", false, "id", "3", "path", "/使用教程.mp4", "size", 525543623)};
    foreach (var d in items)
    {
        ListViewItem row = new ListViewItem(Cloud.Text(d, "name"), Brand.FileIcon(d)) { Tag = d };
        // Directories show a dash for size, while files show their byte count formatted by
        // Cloud.Size.
        row.SubItems.Add((bool)d["is_dir"] ? "—" : Cloud.Size(Convert.ToDouble(d["size"])));
        row.SubItems.Add((bool)d["is_dir"] ? "文件夹" : "文件");
        files.Items.Add(row);
    }
    Actions();
}
}
