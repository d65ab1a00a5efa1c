using System;using System.IO;using System.Net;using System.Security.Cryptography;using System.Text;using System.Windows.Forms;using System.Diagnostics;using System.Threading;using System.Threading.Tasks;using System.Collections.Concurrent;using System.Collections;using System.Collections.Generic;using System.ComponentModel;using System.Drawing;using System.Drawing.Drawing2D;using System.Drawing.Imaging;using System.Linq;using System.Web.Script.Serialization;using Microsoft.Win32;
/// <summary>
/// Dialog for choosing a folder path; each path starts with a slash and uses '/' between parts, and
/// the empty string stands for the root. Confirming it returns OK with the chosen path left in
/// SelectedDirectory.
/// </summary>
sealed class CloudFolderPicker : Form
{
    /// <summary>
    /// directories maps each path to its display name, children maps a parent path to its sorted
    /// child entries, and rows is the current folder's children that back the virtual list.
    /// </summary>
    readonly Dictionary<string,string> directories;readonly Dictionary<string,List<KeyValuePair<string,string>>> children=new Dictionary<string,List<KeyValuePair<string,string>>>(StringComparer.Ordinal);KeyValuePair<string,string>[] rows=new KeyValuePair<string,string>[0];
    readonly ListView list=new ListView();readonly FlowLayoutPanel crumbs=new FlowLayoutPanel();readonly Label location=Theme.Label("",10,Theme.Muted);readonly ActionButton confirm=new ActionButton{Primary=true};
    public string SelectedDirectory;readonly bool filterTasks;
    public CloudFolderPicker(Dictionary<string,string> folders,string initial):this(folders,initial,false){}
    public CloudFolderPicker(Dictionary<string,string> folders,string initial,bool filterTasks)
    {
        this.filterTasks=filterTasks;
        // Works on a copy so the caller's dictionary is never changed, then adds the root entry
        // under the empty key.
        directories=new Dictionary<string,string>(folders);directories[""]="我的空间";
        // Adds any missing ancestor, named after its last segment. For "/a/b/c" alone it adds
        // "/a/b" as "b" and "/a" as "a", then stops at the root. ToArray is needed because the
        // loop adds keys to the dictionary it walks.
        foreach(string path in directories.Keys.ToArray())for(string ancestor=ParentOf(path);ancestor!="";ancestor=ParentOf(ancestor))if(!directories.ContainsKey(ancestor))directories[ancestor]=ancestor.Substring(ancestor.LastIndexOf('/')+1);
        // Every non-root entry is filed under its parent, so each path appears in exactly one
        // child list.
        foreach(var pair in directories)if(pair.Key!=""){string parent=ParentOf(pair.Key);List<KeyValuePair<string,string>> siblings;if(!children.TryGetValue(parent,out siblings)){siblings=new List<KeyValuePair<string,string>>();children[parent]=siblings;}siblings.Add(pair);}
        // Sorts by display name ignoring case, and breaks ties by exact path so the order is
        // stable.
        foreach(var siblings in children.Values)siblings.Sort((a,b)=>{int byName=StringComparer.OrdinalIgnoreCase.Compare(a.Value,b.Value);return byName!=0?byName:StringComparer.Ordinal.Compare(a.Key,b.Key);});
        // A null or unknown initial path falls back to the root.
        SelectedDirectory=directories.ContainsKey(initial??"")?initial??"":"";
        Text="选择保存位置";Icon=Brand.WindowIcon();ClientSize=new Size(560,500);MinimumSize=new Size(500,420);StartPosition=FormStartPosition.CenterParent;BackColor=Color.White;Font=new Font("Microsoft YaHei UI",10);
        MinimizeBox=false;MaximizeBox=false;if(filterTasks)Text="查看目录任务";TableLayoutPanel panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(20)};panel.RowStyles.Add(new RowStyle(SizeType.Absolute,44));panel.RowStyles.Add(new RowStyle(SizeType.Percent,100));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,42));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,48));Controls.Add(panel);
        crumbs.Dock=DockStyle.Fill;crumbs.WrapContents=false;crumbs.AutoScroll=true;panel.Controls.Add(crumbs,0,0);
        // DoubleBuffered is protected, so it is set through reflection. Virtual mode builds items
        // only for visible rows, which keeps thousands of folders cheap.
        list.Dock=DockStyle.Fill;list.View=View.Details;list.FullRowSelect=true;list.HeaderStyle=ColumnHeaderStyle.None;list.BorderStyle=BorderStyle.None;list.Font=Font;list.SmallImageList=Brand.Files();list.Columns.Add("文件夹",460);list.MultiSelect=false;list.VirtualMode=true;list.ShowItemToolTips=true;typeof(Control).GetProperty("DoubleBuffered",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic).SetValue(list,true,null);
        // An index outside rows gets a blank item rather than throwing. Backspace at the root
        // stays at the root because the parent of "" is "".
        list.RetrieveVirtualItem+=(s,e)=>{if(e.ItemIndex<0||e.ItemIndex>=rows.Length){e.Item=new ListViewItem("");return;}var row=rows[e.ItemIndex];e.Item=new ListViewItem(row.Value,0){Tag=row.Key,ToolTipText="我的空间"+row.Key};};list.ItemActivate+=(s,e)=>OpenSelected();list.KeyDown+=(s,e)=>{if(e.KeyCode==Keys.Back){SelectedDirectory=ParentOf(SelectedDirectory);Render();e.Handled=e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Return){OpenSelected();e.Handled=e.SuppressKeyPress=true;}};panel.Controls.Add(list,0,1);
        location.Dock=DockStyle.Fill;location.AutoEllipsis=true;panel.Controls.Add(location,0,2);
        TableLayoutPanel actions=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35));actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,65));var cancel=new ActionButton{Text="取消",DialogResult=DialogResult.Cancel,Dock=DockStyle.Fill};actions.Controls.Add(cancel,0,0);confirm.Dock=DockStyle.Fill;confirm.Click+=(s,e)=>{DialogResult=DialogResult.OK;Close();};actions.Controls.Add(confirm,1,0);panel.Controls.Add(actions,0,3);AcceptButton=confirm;CancelButton=cancel;
        // Keeps the single column at least 240 pixels wide and otherwise 15 pixels narrower than
        // the list.
        Resize+=(s,e)=>list.Columns[0].Width=Math.Max(240,list.ClientSize.Width-15);Render();
    }
    /// <summary>
    /// Has no parent segment when the only slash is at position 0 or there is none: "/a" and ""
    /// give "", "/a/b" gives "/a".
    /// </summary>
    static string ParentOf(string path){int slash=path.LastIndexOf('/');return slash>0?path.Substring(0,slash):"";}
    /// <summary>
    /// Enters the folder on the single selected row; it does nothing with no selection or a stale
    /// index.
    /// </summary>
    void OpenSelected(){if(list.SelectedIndices.Count!=1)return;int row=list.SelectedIndices[0];if(row<0||row>=rows.Length)return;SelectedDirectory=rows[row].Key;Render();}
    void Render()
    {
        crumbs.SuspendLayout();try
        {
            // Removing a control does not dispose it, so each old crumb is disposed here; Verify
            // checks that only the root crumb is left.
            while(crumbs.Controls.Count>0){Control control=crumbs.Controls[0];crumbs.Controls.RemoveAt(0);control.Dispose();}
            // Builds the paths one segment at a time: "/a/b" gives crumbs for the root, "a" → "/a"
            // and "b" → "/a/b". The empty part before the leading slash is skipped.
            AddCrumb("我的空间","");string path="";foreach(string part in SelectedDirectory.Split('/'))if(part!=""){path+="/"+part;AddCrumb(part,path);}
        }finally{crumbs.ResumeLayout();}
        // Clears the selection before resizing, so no selected index is left past the end of the
        // new rows array.
        List<KeyValuePair<string,string>> currentChildren;rows=children.TryGetValue(SelectedDirectory,out currentChildren)?currentChildren.ToArray():new KeyValuePair<string,string>[0];list.SelectedIndices.Clear();list.VirtualListSize=rows.Length;list.Invalidate();location.Text=(filterTasks?"查看目录：我的空间":"保存到：我的空间")+SelectedDirectory+"  ·  双击进入文件夹";confirm.Text=filterTasks?"查看当前目录":"保存到"+(SelectedDirectory==""?"我的空间":"当前文件夹");
    }
    /// <summary>
    /// Width grows by 16 per character from a base of 40, capped at 160; a three-character name
    /// gives 88.
    /// </summary>
    void AddCrumb(string name,string path){ActionButton button=new ActionButton{Text=name+" ›",Width=Math.Min(160,40+name.Length*16),Height=32};button.Click+=(s,e)=>{SelectedDirectory=path;Render();};crumbs.Controls.Add(button);}
    public static int Verify()
    {
        // Builds 5000 flat folders plus one deep path, whose middle folder "/folder-4999/child"
        // must be created by the constructor. It returns the number of checks that passed.
        int checks=0;Dictionary<string,string> folders=new Dictionary<string,string>();for(int index=0;index<5000;index++)folders["/folder-"+index.ToString("D4")]="folder-"+index.ToString("D4");folders["/folder-4999/child/grandchild"]="grandchild";
        using(CloudFolderPicker picker=new CloudFolderPicker(folders,""))
        {
            if(!picker.list.VirtualMode||picker.list.VirtualListSize!=5000)throw new Exception("保存位置没有虚拟化全部目录");checks++;
            picker.SelectedDirectory="/folder-4999";picker.Render();if(picker.rows.Length!=1||picker.rows[0].Key!="/folder-4999/child")throw new Exception("保存位置丢失父子层级");checks++;
            picker.SelectedDirectory="/folder-4999/child";picker.Render();if(picker.rows.Length!=1||picker.rows[0].Key!="/folder-4999/child/grandchild")throw new Exception("保存位置无法进入末级目录");checks++;
            // D4 padding makes the names sort so that folder-4999 comes last at the root.
            picker.SelectedDirectory="";picker.Render();if(picker.rows.Last().Key!="/folder-4999"||picker.crumbs.Controls.Count!=1)throw new Exception("保存位置无法返回根目录或旧面包屑未释放");checks++;
        }
        return checks;
    }
}
/// <summary>
/// The desktop client may add or remove transfers concurrently with the worker.
/// This queue keeps the visible rows and the worker's pending ready transfers
/// behind one lock.
/// </summary>
sealed class DesktopJobQueue : IEnumerable<QueueJob>
{
    /// <summary>
    /// Guards rows, waiting, pending and version together.
    /// </summary>
    readonly object gate=new object();
    readonly List<QueueJob> rows=new List<QueueJob>();
    readonly Queue<QueueJob> waiting=new Queue<QueueJob>();
    /// <summary>
    /// Holds exactly the jobs currently in waiting, so no job is queued twice.
    /// </summary>
    readonly HashSet<QueueJob> pending=new HashSet<QueueJob>();
    /// <summary>
    /// Bumped when rows change (add, remove, clear), but not by Ready or Take.
    /// </summary>
    int version;
    public int Count{get{lock(gate)return rows.Count;}}
    public int Version{get{lock(gate)return version;}}
    public QueueJob[] Snapshot(){int ignored;return Snapshot(out ignored);}
    /// <summary>
    /// The revision is read under the same lock as the copy, so it matches the returned array.
    /// </summary>
    public QueueJob[] Snapshot(out int revision)
    {
        lock(gate)
        {
            revision=version;
            return rows.ToArray();
        }
    }
    public void AddRange(IEnumerable<QueueJob> values)
    {
        lock(gate)
        {
            foreach(var job in values)
            {
                rows.Add(job);
                // Only jobs in the waiting state are queued. A job passed in twice gets two rows
                // but is queued once.
                if(job.State=="等待中"&&pending.Add(job))waiting.Enqueue(job);
            }
            version++;
        }
    }
    public void Clear(){lock(gate){rows.Clear();waiting.Clear();pending.Clear();version++;}}
    public bool Contains(QueueJob job){lock(gate)return rows.Contains(job);}    
    /// <summary>
    /// Re-queues a job for the worker unless it was removed or is already queued.
    /// </summary>
    public void Ready(QueueJob job){lock(gate)if(!job.Removed&&pending.Add(job))waiting.Enqueue(job);}
    public QueueJob Take(ISet<QueueJob> active,ISet<string> paths)
    {
        lock(gate)
        {
            // Limits the loop to the queue length at entry, so a job put back in this call is not
            // looked at again.
            int attempts=waiting.Count;
            while(attempts-->0)
            {
                var job=waiting.Dequeue();pending.Remove(job);
                // Drops stale entries: removed jobs, or jobs that have left the waiting state
                // since they were queued.
                if(job.Removed||job.State!="等待中")continue;
                // A job that is already active, or whose full path is in use, goes to the back.
                // For a queue [A,B] where A's path is busy, A is put back and B is returned,
                // leaving [A].
                if(active.Contains(job)||paths.Contains(Path.GetFullPath(job.Path))){if(pending.Add(job))waiting.Enqueue(job);continue;}
                return job;
            }
        }
        return null;
    }
    public void Remove(IEnumerable<QueueJob> values)
    {
        // Copies values into a set before taking the lock, which makes the lookups in the loop
        // below constant-time.
        HashSet<QueueJob> doomed=new HashSet<QueueJob>(values);
        lock(gate)
        {
            // Marking jobs Removed also makes Ready and Take ignore any reference to them held
            // elsewhere.
            foreach(var job in doomed){job.Removed=true;pending.Remove(job);}
            rows.RemoveAll(doomed.Contains);
            // Rebuilds the queue without removed jobs, keeping the order of the rest.
            QueueJob[] remaining=waiting.Where(job=>!job.Removed).ToArray();waiting.Clear();foreach(var job in remaining)waiting.Enqueue(job);
            version++;
        }
    }
    /// <summary>
    /// Enumerates a copy, so callers can loop without holding the lock while other threads change
    /// the queue.
    /// </summary>
    public IEnumerator<QueueJob> GetEnumerator(){return ((IEnumerable<QueueJob>)Snapshot()).GetEnumerator();}
    IEnumerator IEnumerable.GetEnumerator(){return GetEnumerator();}
}
sealed class DownloadReportOutbox
{
    readonly object gate=new object();
    /// <summary>
    /// Keyed by receipt id, so adding the same receipt again replaces its byte count.
    /// </summary>
    readonly Dictionary<string,Dictionary<string,object>> entries=new Dictionary<string,Dictionary<string,object>>();
    public int Count{get{lock(gate)return entries.Count;}}
    public void Add(string receipt,long bytes)
    {
        // Reports without a receipt are dropped, because acknowledgement matches on the receipt
        // id.
        if(string.IsNullOrEmpty(receipt))return;
        lock(gate)entries[receipt]=Cloud.Body("receipt_id",receipt,"bytes",bytes);
    }
    public Dictionary<string,object>[] Batch(int count=50)
    {
        // Returns copies and leaves the entries in place; they stay until Acknowledge removes them
        // after a successful send.
        lock(gate)return entries.Values.Take(count).Select(x=>new Dictionary<string,object>(x)).ToArray();
    }
    public void Acknowledge(IEnumerable<Dictionary<string,object>> batch)
    {
        lock(gate)foreach(var report in batch)entries.Remove(Cloud.Text(report,"receipt_id"));
    }
    public Dictionary<string,object>[] Snapshot()
    {
        lock(gate)return entries.Values.Select(x=>new Dictionary<string,object>(x)).ToArray();
    }
    public void Clear(){lock(gate)entries.Clear();}
    /// <summary>
    /// Sends batches until the outbox is empty, cancellation is requested or stillCurrent turns
    /// false. A batch is acknowledged only if the context is still current after the send, so a
    /// failed or superseded send leaves its reports for a later drain.
    /// </summary>
    public async Task DrainAsync(Func<Dictionary<string,object>[],Task> send,Func<bool> stillCurrent,Action changed,CancellationToken cancel)
    {
        while(stillCurrent())
        {
            cancel.ThrowIfCancellationRequested();
            Dictionary<string,object>[] batch=Batch();
            if(batch.Length==0)break;
            await send(batch);
            if(!stillCurrent())break;
            Acknowledge(batch);changed();
        }
    }
}
sealed class QueueRestoreSnapshot
{
    /// <summary>
    /// Exists tells a restored result apart from an empty default. The arrays start empty rather
    /// than null.
    /// </summary>
    public bool Exists;public int Format;public QueueJob[] Jobs=new QueueJob[0];public Dictionary<string,object>[] Reports=new Dictionary<string,object>[0];
}
sealed class DesktopPreferencesSnapshot
{
    /// <summary>
    /// Defaults used when no saved preferences exist: no save folder and two files at a time.
    /// </summary>
    public bool Exists;public string SaveFolder="";public int ParallelFiles=2;
}
