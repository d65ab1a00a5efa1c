/*
 * Builds the main window: a navy side column whose three navigation buttons each call Switch with
 * their index, a license row with a speed-test button, three stacked page panels and a status
 * line, then wires the timers and lifecycle events. The 250 ms jobFrames timer renders job rows
 * after another thread flags jobsDirty, refreshes the transfer summary and flushes the report
 * outbox. The deadline and migration timers only act while a token is held and the window is not
 * locked. BuildSpace assembles the space page: action buttons, a folder tree, a checkable file
 * list and a resize handler that repositions everything. Closing is routed through AppClosing
 * unless allowClose or demo is set, and FormClosed cancels work and releases timers and event
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

sealed partial class Window : Form {
    /// <summary>
    /// All three panels are docked Fill inside the same content panel, so they overlap; index 0
    /// holds the space page, and index 1 is the jobs page whose visibility gates summary updates.
    /// </summary>
    readonly Panel[] pages = { new Panel(), new Panel(), new Panel() };
    /// <summary>
    /// One button per page; a button's index matches the pages index it passes to Switch.
    /// </summary>
    readonly ActionButton[] nav = new ActionButton[3];
    readonly TreeView tree = new TreeView();
    readonly ListView files = new ListView();
    readonly ListView jobs = new ListView();
    readonly Label license = Theme.Label("", 9F, Theme.Ink), quota = Theme.Label("", 9F, Theme.Ink), pathLabel = Theme.Label("你的空间", 10F, Theme.Ink, true), status = Theme.Label("准备就绪", 9F, Theme.Muted);
    readonly ProgressTrack capacityTrack = new ProgressTrack();
    readonly Label fileQuota = Theme.Label("", 9F, Theme.Muted);
    readonly ToolTip capacityTip = new ToolTip();
    readonly ProgressTrack railCapacityTrack = new ProgressTrack();
    readonly Label railCapacityText = Theme.Label("等待统计", 9F, Theme.Muted);
    readonly Label settingsLicense = Theme.Label("请验证卡密", 9F, Theme.Muted);
    readonly SegmentOption[] parallelOptions = new SegmentOption[4];
    Panel settingsScroll, settingsContent;
    Action<float> arrangeSettings;
    ActionButton settingsSpeed, manageLicense;
    readonly DesktopJobQueue queue = new DesktopJobQueue();
    readonly DownloadReportOutbox reportOutbox = new DownloadReportOutbox();
    QueuePersistence persistence;
    readonly SemaphoreSlim reportFlush = new SemaphoreSlim(1, 1);
    readonly Stopwatch reportDelay = Stopwatch.StartNew();
    readonly Dictionary<string, string> folders = new Dictionary<string, string>();
    readonly AuthorizationClock clock = new AuthorizationClock();
    /// <summary>
    /// Thirty seconds; when armed by migrationWaiting, it stops itself and starts the queue once
    /// busy and locked are clear and a token exists.
    /// </summary>
    readonly Timer migrationTimer = new Timer { Interval = 30000 };
    bool migrationWaiting, reporting;
    readonly Timer deadlineTimer = new Timer { Interval = 1000 };
    readonly Stopwatch summaryDelay = Stopwatch.StartNew();
    readonly Label transferSummary = Theme.Label("", 10F, Theme.Ink);
    readonly Label syncSummary = Theme.Label("", 9F, Theme.Muted);
    readonly ProgressTrack transferTrack = new ProgressTrack();
    ActionButton groupActions, networkTest, save, add, refresh, previous, next, mkdir, remove, parent, expand, collapse;
    ActionButton pause, resume, retry, restart, open, details, cancelPlan, retryQueue;
    ActionButton sourceSame, sourceParent, sourceAll;
    readonly Label sourceCaption = Theme.Label("全部目录", 9F, Theme.Muted);
    Dictionary<string,object> card;
    string token = "", current = "", saveFolder, queueOwner = "";
    RoundedEntry settingsFolderEntry;
    bool applyingPreferences, queueLoading, queueLoadFailed, filterLoading, filterAgain;
    int preferencesRevision, queueLoadGeneration, filterGeneration;
    string pendingQueueOwner = "", sourceDirectory;
    readonly SemaphoreSlim preferenceWrites = new SemaphoreSlim(1, 1);
    Task queueLoadTask = Task.FromResult(0), preferencesTask = Task.FromResult(0), preferenceSaveTask = Task.FromResult(0);
    SplitContainer split;
    /// <summary>
    /// jobsDirty is an int rather than a bool so it can be set and consumed atomically through
    /// Interlocked.Exchange.
    /// </summary>
    int page = 1, maxParallelFiles = 2, jobsDirty;
    bool hasMore, busy, queueRunning, planning, locked, checking, closing, demo, promptPending;
    int authEpoch;
    QueueJob[] visibleJobs = new QueueJob[0];
    int visibleQueueVersion = -1;
    bool renderingJobs, renderingTree, renderingFiles, allowClose;
    int treeGeneration;
    readonly Timer treeFrames = new Timer { Interval = 16 };
    readonly Queue<string> pendingTreePaths = new Queue<string>();
    readonly Dictionary<string, List<string>> treeChildren = new Dictionary<string, List<string>>();
    readonly Dictionary<string, int> treePages = new Dictionary<string, int>();
    readonly Dictionary<TreeNode, string> treeNodePages = new Dictionary<TreeNode, string>();
    readonly Dictionary<string, TreeNode> folderNodes = new Dictionary<string, TreeNode>();
    readonly Dictionary<QueueJob,int> rowIndices = new Dictionary<QueueJob,int>();
    readonly Dictionary<QueueJob,ListViewItem> rowCache = new Dictionary<QueueJob,ListViewItem>();
    readonly Queue<QueueJob> cacheOrder = new Queue<QueueJob>();
    /// <summary>
    /// A 250 ms interval caps job-list repaints at four per second, however often jobs change.
    /// </summary>
    readonly Timer jobFrames = new Timer { Interval = 250 };
    readonly HashSet<QueueJob> dirtyJobs = new HashSet<QueueJob>();
    readonly object dirtyJobsGate = new object();
    Task queueTask = Task.FromResult(0), planTask = Task.FromResult(0), workTask = Task.FromResult(0);
    CancellationTokenSource cancel, queueCancel, planCancel;
    /// <summary>
    /// Cancelled in FormClosed, giving long-running work a token that outlives individual operation
    /// cancellations.
    /// </summary>
    readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    SaveResourceDialog saveDialog;
    public Window() : this(null) { }
    public Window(Dictionary<string,object> auth) {
        Text = "永乐云 · 0.15.6"; Icon = Brand.WindowIcon(); ClientSize = new Size(1180, 740); MinimumSize = new Size(940, 640);
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei UI", 10F); BackColor = Theme.Background;
        AutoScaleMode = AutoScaleMode.Dpi; DoubleBuffered = true; saveFolder = DefaultFolder();
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 154F)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); Controls.Add(root);
        var side = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Navy, Margin = Padding.Empty }; root.Controls.Add(side, 0, 0);
        string[] names = { "我的空间", "下载任务", "设置" };
        var glyphs = new[] { DesktopGlyph.Folder, DesktopGlyph.Download, DesktopGlyph.Settings };
        for (int i = 0; i < nav.Length; i++) {
            // The copy is needed because a for loop shares one variable across iterations;
            // capturing i directly would make every button call Switch(3) once the loop finished.
            int index = i;
            nav[i] = new ActionButton { Text = names[i], Surface = Theme.Navy, LeadingIcon = glyphs[i] };
            // Buttons sit at y = 16, 60 and 104: each is 40 px tall, leaving a 4 px gap.
            nav[i].SetBounds(10, 16 + i * 44, 134, 40);
            nav[i].Click += delegate { Switch(index); };
            side.Controls.Add(nav[i]);
        }
        var rail = new Panel { Dock = DockStyle.Bottom, Height = 96, BackColor = Theme.Navy };
        side.Controls.Add(rail);
        Put(rail, Theme.Label("空间用量", 9F, Theme.Muted), 15, 3, 120, 20);
        Put(rail, railCapacityTrack, 15, 25, 124, 5);
        railCapacityText.AutoEllipsis = true; Put(rail, railCapacityText, 15, 36, 124, 20);
        var logout = Button(rail, "授权 / 退出", 10, 62, 134, ShowAuthorization, false);
        logout.Surface = Theme.Navy; logout.LeadingIcon = DesktopGlyph.Key;
        // Three rows: a fixed 34 px license row, the page area taking the remaining height, and a
        // 28 px status line.
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(12, 6, 12, 8), Margin = Padding.Empty };
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F)); right.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); right.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        root.Controls.Add(right, 1, 0);
        var licenseRow = new Panel { Dock = DockStyle.Fill, Margin = new Padding(3, 0, 3, 4), BackColor = Theme.Background };
        license.Dock = DockStyle.Fill; license.TextAlign = System.Drawing.ContentAlignment.MiddleLeft; licenseRow.Controls.Add(license);
        networkTest = new ActionButton { Text = "测网速", Dock = DockStyle.Right, Width = 92 };
        networkTest.Click += delegate { ShowNetworkSpeed(); };
        licenseRow.Controls.Add(networkTest);
        right.Controls.Add(licenseRow, 0, 0);
        var content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty }; right.Controls.Add(content, 0, 1);
        foreach (var p in pages) { p.Dock = DockStyle.Fill; p.BackColor = Theme.Background; content.Controls.Add(p); }
        status.Dock = DockStyle.Fill; status.TextAlign = System.Drawing.ContentAlignment.BottomLeft; right.Controls.Add(status, 0, 2);
        // Exchange sets the flag to 0 and returns its old value in one step, so flags raised
        // between ticks produce a single render, and a flag raised during rendering triggers
        // another on the next tick.
        jobFrames.Tick += delegate {
            if (Interlocked.Exchange(ref jobsDirty, 0) != 0) RenderDirtyJobs();
            // The summary refreshes only while the jobs page is showing and at least 1000 ms have
            // passed on summaryDelay.
            if (pages[1].Visible && summaryDelay.ElapsedMilliseconds >= 1000) UpdateTransferSummary();
            FlushReportOutboxIfIdleAsync();
        };
        jobFrames.Start();
        // The Build calls create the page controls and assign fields such as save, refresh and
        // pause before ApplyAuth and Switch(0) run.
        BuildSpace(); BuildJobs(); BuildSettings(); ApplyAuth(auth); Switch(0);
        // Checks run at most once a second and are skipped in demo mode, without a token, while a
        // check is already running, or when locked.
        deadlineTimer.Tick += delegate { if (!demo && token != "" && clock.Due && !checking && !locked) CheckDeadline(); }; deadlineTimer.Start();
        migrationTimer.Tick += delegate { if (migrationWaiting && !busy && !locked && token != "") { migrationWaiting = false; migrationTimer.Stop(); StartQueue(); } };
        SystemEvents.PowerModeChanged += PowerChanged;
        Activated += delegate { if (pages[1].Visible) RenderDirtyJobs(); };
        // The announcement receives a lambda, not a value, so token, lock and deadline state are
        // read when it is called; the root folder ("" at page 1) loads only when a token exists.
        Shown += delegate { if (!demo) { LoadPreferences(); AnnouncementService.ShowOnOpen(this, token, () => token != "" && !locked && !clock.Due); if (token != "") LoadSpace("", 1); } };
        // Every close except in demo mode is cancelled first and handed to AppClosing; a close
        // goes through only after allowClose has been set.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (!allowClose && !demo) { e.Cancel = true; AppClosing(s, e); } };
        // SystemEvents is static and would keep a reference to this form through PowerChanged, so
        // the handler is removed here along with disposal of the timers and persistence.
        FormClosed += delegate { CancelOperations(); lifetime.Cancel(); if (persistence != null) persistence.Dispose(); deadlineTimer.Dispose(); migrationTimer.Dispose(); jobFrames.Dispose(); treeFrames.Dispose(); capacityTip.Dispose(); SystemEvents.PowerModeChanged -= PowerChanged; token = ""; };
    }
    /// <summary>
    /// Sets absolute bounds, then adds the control to the parent.
    /// </summary>
    static void Put(Control p, Control c, int x, int y, int w, int h) { c.SetBounds(x, y, w, h); p.Controls.Add(c); }
    /// <summary>
    /// Every button made here is 30 px tall and runs fn on click.
    /// </summary>
    ActionButton Button(Control p, string text, int x, int y, int w, Action fn, bool primary = false) { var b=new ActionButton{Text=text,Primary=primary}; b.Font=new Font("Microsoft YaHei UI",10F); Put(p,b,x,y,w,30); b.Click+=delegate{fn();}; return b; }
    void SetupList(ListView v) {
        // DoubleBuffered is protected on Control, so it is set through reflection to reduce
        // flicker when rows are repainted.
        v.View=View.Details;v.FullRowSelect=true;v.HideSelection=false;v.BorderStyle=BorderStyle.None;v.Font=Font;typeof(Control).GetProperty("DoubleBuffered",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance).SetValue(v,true,null);v.BackColor=Color.White;v.ForeColor=Theme.Ink;
        v.HeaderStyle = ColumnHeaderStyle.Nonclickable;
    }
void BuildSpace(){
    var c=new CardPanel{Dock=DockStyle.Fill,Margin=Padding.Empty};pages[0].Controls.Add(c);
    // The capacity labels ellipsize long text, so each text change is copied into a tooltip to
    // keep the full value readable.
    Put(c,Theme.Label("我的空间",16F,Theme.Ink,true),14,8,134,30);quota.TextAlign=System.Drawing.ContentAlignment.MiddleRight;quota.AutoEllipsis=true;Put(c,quota,156,11,520,24);fileQuota.TextAlign=System.Drawing.ContentAlignment.MiddleRight;fileQuota.AutoEllipsis=true;Put(c,fileQuota,676,11,182,24);quota.TextChanged+=delegate{capacityTip.SetToolTip(quota,quota.Text);};fileQuota.TextChanged+=delegate{capacityTip.SetToolTip(fileQuota,fileQuota.Text);};Put(c,capacityTrack,14,36,690,4);
    // Previous and next start at x = 0; arrange moves them to the right edge.
    save=Button(c,"导入资源",14,49,110,SaveResource,true);mkdir=Button(c,"新建文件夹",130,49,104,NewFolder,false);add=Button(c,"下载所选",240,49,90,AddDownloads,false);remove=Button(c,"删除所选",336,49,90,DeleteSelected,false);refresh=Button(c,"刷新",432,49,58,delegate{LoadSpace(current,page);},false);Button(c,"使用指南",496,49,82,delegate{ClientSupport.Show(this,"tutorial");},false);previous=Button(c,"上一页",0,49,66,delegate{LoadSpace(current,page-1);},false);next=Button(c,"下一页",0,49,66,delegate{LoadSpace(current,page+1);},false);
    // Collapse acts only on the first root node; expand acts on the selected node.
    parent=Button(c,"‹ 上一级",14,84,84,delegate{LoadSpace(ParentPath(current),1);},false);Put(c,pathLabel,108,88,500,21);expand=Button(c,"展开",0,84,54,delegate{if(tree.SelectedNode!=null)tree.SelectedNode.Expand();},false);collapse=Button(c,"收起",0,84,54,delegate{if(tree.Nodes.Count>0)tree.Nodes[0].Collapse();},false);
    split=new SplitContainer{Size=new Size(780,360),Panel1MinSize=150,Panel2MinSize=300,SplitterDistance=180,SplitterWidth=5,BackColor=Theme.Line};Put(c,split,14,120,780,360);
    // Lines and plus/minus glyphs are hidden because the tree is owner-drawn by DrawFolder.
    tree.Dock=DockStyle.Fill;tree.BorderStyle=BorderStyle.None;tree.BackColor=Color.White;tree.HideSelection=false;tree.ItemHeight=32;tree.Indent=18;tree.FullRowSelect=true;tree.ShowLines=tree.ShowRootLines=tree.ShowPlusMinus=false;tree.ImageList=Brand.Files();tree.ShowNodeToolTips=true;tree.DrawMode=TreeViewDrawMode.OwnerDrawAll;tree.DrawNode+=DrawFolder;split.Panel1.Controls.Add(tree);
    // Clicks are ignored while rendering, busy, locked or not left-button. Page markers change the
    // tree page, and lazy placeholders do nothing. The hit zone n.Level*18+28 matches the 18 px
    // indent: for a level-2 node, x < 64 toggles a node with children, and any other click loads
    // the path stored in Tag at page 1.
    tree.MouseDown+=delegate(object sender,MouseEventArgs e){if(renderingTree||busy||locked||e.Button!=MouseButtons.Left)return;TreeNode n=tree.GetNodeAt(e.Location);if(n==null)return;var marker=n.Tag as TreePageMarker;if(marker!=null){ChangeTreePage(marker.Parent,marker.Offset);return;}if(n.Tag is TreeLazyMarker)return;tree.SelectedNode=n;if(e.X<n.Level*18+28&&n.Nodes.Count>0)n.Toggle();else LoadSpace(Convert.ToString(n.Tag),1);};
    tree.BeforeExpand+=delegate(object sender,TreeViewCancelEventArgs e){ExpandTreeNode(e.Node);};
    tree.AfterCollapse+=delegate(object sender,TreeViewEventArgs e){CollapseTreeNode(e.Node);};
    SetupList(files);
    files.CheckBoxes=true;files.MultiSelect=true;files.SmallImageList=Brand.Files();files.Columns.Add("文件名",420);files.Columns.Add("大小",110);files.Columns.Add("类型",80);files.Dock=DockStyle.Fill;split.Panel2.Controls.Add(files);
    // The renderingFiles guard keeps Actions from running for every item while the list is filled
    // from code.
    files.DoubleClick+=delegate{OpenSelectedFolder();};files.KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Return)OpenSelectedFolder();if(e.KeyCode==Keys.Delete)DeleteSelected();};files.ItemChecked+=delegate{if(!renderingFiles)Actions();};files.SelectedIndexChanged+=delegate{if(!renderingFiles)Actions();};
    var menu=new ContextMenuStrip();menu.Items.Add("打开文件夹",null,delegate{OpenSelectedFolder();});menu.Items.Add("下载所选",null,delegate{AddDownloads();});menu.Items.Add("删除所选…",null,delegate{DeleteSelected();});files.ContextMenuStrip=menu;
    // Layout is derived from the card size. With c.Width 800 and fileQuota at 182 px with text,
    // gap = 192, so quota is max(100, 800-170-192) = 438, previous sits at 646 and next at 720.
    // The first file column takes the client width minus 214, leaving room for the 110 and 80 px
    // columns, with a minimum of 190. The root entry "" is registered in folders before the first
    // RenderTree.
    Action arrange=delegate{int gap=fileQuota.Text.Length==0?0:fileQuota.Width+10;fileQuota.Left=c.Width-fileQuota.Width-14;quota.Width=Math.Max(100,c.Width-170-gap);capacityTrack.Width=c.Width-28;previous.Left=c.Width-154;next.Left=c.Width-80;pathLabel.Width=Math.Max(200,c.Width-256);expand.Left=c.Width-138;collapse.Left=c.Width-76;split.SetBounds(14,120,c.Width-28,Math.Max(100,c.Height-134));files.Columns[0].Width=Math.Max(190,files.ClientSize.Width-214);};c.Resize+=delegate{arrange();};fileQuota.TextChanged+=delegate{arrange();};arrange();folders[""]="你的空间";RenderTree();
    }
    /// <summary>
    /// Returns the text before the last slash: "a/b/c" gives "a/b". A path with no slash, or whose
    /// only slash is at index 0 such as "/a", gives the root "".
    /// </summary>
    static string ParentPath(string path) { int i=path.LastIndexOf('/'); return i<=0?"":path.Substring(0,i); }
}
