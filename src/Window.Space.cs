/*
 * Drives the "my space" view of the window: fetches one page of a directory listing, turns the
 * quota and file-count fields into status text, fills the file list, and rebuilds a paged, lazily
 * expanded folder tree. LoadSpace feeds the folders map and current path that RenderTree and
 * PopulateTreeNode read, and treeChildren, treePages, treeNodePages and folderNodes hold the tree
 * state between redraws. The same file also handles saving resources, creating folders and
 * deleting, all of which reload the listing afterwards, plus cancelling download planning and
 * running the download batch.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Windows.Forms;

sealed partial class Window:Form{
 /// <summary>
 /// Returns two strings: a summary line and a status line. Figures count as measured only when
 /// neither the space nor the response reports indexing and checked_at is present and non-null.
 /// Until then used and remaining bytes are not shown, only scan progress and a notice.
 /// </summary>
 static string[] SpaceText(Dictionary<string,object> response,Dictionary<string,object> space,int rows,out bool measured){
   bool pending=(space.ContainsKey("indexing")&&Convert.ToBoolean(space["indexing"]))
    ||(response.ContainsKey("indexing")&&Convert.ToBoolean(response["indexing"]));
   measured=!pending&&space.ContainsKey("checked_at")&&space["checked_at"]!=null;
   string total="总容量 "+Cloud.Size(Convert.ToDouble(space["quota_bytes"]));
   if(!measured){
    // Progress comes from the space map first and falls back to the response. If neither has it,
    // the progress suffix is left empty.
    var partial=space.ContainsKey("index_progress")?space["index_progress"] as Dictionary<string,object>:null;
    if(partial==null&&response.ContainsKey("index_progress"))partial=response["index_progress"] as Dictionary<string,object>;
    var progress=partial==null?"":" · 已扫描 "+Cloud.Text(partial,"directories")+" 个目录、"+Cloud.Text(partial,"items")+" 项";
    var notice=Cloud.Text(response,"scan_notice");
    if(notice=="")notice="文件较多时会在后台逐步扫描，请耐心等待；已显示的文件可以正常下载。";
    return new[]{total+" · 容量统计中"+progress,notice};
   }
   // Reserved bytes above zero or a state of "uncertain" add a pending-operation note. The second
   // line depends on whether this page has any rows.
   return new[]{total+" · 已用 "+Cloud.Size(Convert.ToDouble(space["used_bytes"]))+
    " · 剩余 "+Cloud.Size(Convert.ToDouble(space["remaining_bytes"]))+
    (Convert.ToInt64(space["reserved_bytes"])>0||Cloud.Text(space,"state")=="uncertain"?" · 空间操作待确认":""),
    rows==0?"当前目录为空，可以导入百度网盘资源。":"空间已更新。"};
 }
 /// <summary>
 /// Example: file_count 21500L and file_limit 20000 give "文件 21,500 / 20,000". A file_count key
 /// with a null value gives "文件数统计中", unless a limit is also present. No key gives an empty string.
 /// </summary>
 static string FileUsageText(Dictionary<string,object> space){
  bool known=space.TryGetValue("file_count",out var value);long? count=ReadFileNumber(value);
  long? limit=space.TryGetValue("file_limit",out var limitValue)?ReadFileNumber(limitValue):null;
  if(count.HasValue&&limit.HasValue)return "文件 "+FormatFileNumber(count.Value)+" / "+FormatFileNumber(limit.Value);
  if(count.HasValue)return "文件 "+FormatFileNumber(count.Value)+" 个";
  if(limit.HasValue)return "文件统计中 · 上限 "+FormatFileNumber(limit.Value);
  return known?"文件数统计中":"";
 }
 static long? ReadFileNumber(object value){
  // Only non-negative int or long values count. Doubles, strings, null and negatives all read as
  // unknown.
  if(value is int i&&i>=0)return i;if(value is long l&&l>=0)return l;return null;
 }
 /// <summary>
 /// Uses the invariant culture so the thousands separator is always a comma, whatever the user's
 /// locale.
 /// </summary>
 static string FormatFileNumber(long value){return value.ToString("N0",System.Globalization.CultureInfo.InvariantCulture);}
 void ResetSpaceUsage(){quota.Text=fileQuota.Text="";
  capacityTrack.Value=railCapacityTrack.Value=0;railCapacityText.Text="等待统计";}
 /// <summary>
 /// Self-check of the two text builders. It throws on the first expectation that fails, and returns
 /// 3 once all three groups of checks pass.
 /// </summary>
 static int VerifyStatisticsText(){
  bool measured;
  var pending=Cloud.Body("quota_bytes",214748364800L,"used_bytes",0,"remaining_bytes",214748364800L,
   "reserved_bytes",0,"checked_at",null,"indexing",true,"index_progress",Cloud.Body("directories",5000,"items",10000));
  var notPartial=SpaceText(Cloud.Body("scan_notice","后台逐步扫描，可继续浏览"),pending,0,out measured);
  if(measured||notPartial[0].Contains("剩余")||!notPartial[0].Contains("5000")||!notPartial[1].Contains("后台逐步扫描"))
   throw new Exception("未完成统计被显示为精确容量或空空间");
  // The pending body has no file_count key, so its file text must be empty.
  if(FileUsageText(pending)!=""||FileUsageText(Cloud.Body("file_count",null,"file_limit",20000))!="文件统计中 · 上限 20,000")
   throw new Exception("旧版空间或未确认文件数显示异常");
  if(FileUsageText(Cloud.Body("file_count",0,"file_limit",20000))!="文件 0 / 20,000"||
   FileUsageText(Cloud.Body("file_count",21500L,"file_limit",20000))!="文件 21,500 / 20,000")
   throw new Exception("已确认文件数量显示异常");
  return 3;
 }
 void LoadSpace(string directory,int requestedPage){
  // The token is captured before the request so the callback works with the key that was current
  // when the request was made.
  if(!Ready()||busy||requestedPage < 1)return;string key=token;SetStatus("正在读取我的空间…",false);
  Work(ct=>Cloud.Api("card.space.list",Cloud.Body("directory",directory,"page",requestedPage,"refresh",false),key,ct),r=>{
   SetClock(r);current=Cloud.Text(r,"directory");page=Convert.ToInt32(r["page"]);hasMore=(bool)r["has_more"];
   var s=Cloud.Map(r["space"]);var fs=((System.Collections.IEnumerable)r["manifest"]).Cast<object>().ToArray();
   bool measured;var spaceText=SpaceText(r,s,fs.Length,out measured);
   quota.Text=spaceText[0];
   fileQuota.Text=FileUsageText(s);
   // The folder map is reset only once statistics are measured. During a background scan, folders
   // learned from earlier pages are kept and added to.
   if(measured)folders.Clear();
   folders[""]="你的空间";
   if(r.ContainsKey("directories"))foreach(var o in (System.Collections.IEnumerable)r["directories"]){var f=Cloud.Map(o);folders[Cloud.Text(f,"path")]=Cloud.Text(f,"name");}
   var used=Convert.ToDouble(s["used_bytes"]);var quotaBytes=Convert.ToDouble(s["quota_bytes"]);
   // Percentage is used×100/quota, capped at 100. Math.Max keeps a zero quota from dividing by
   // zero. Example: 50 GiB used of 200 GiB gives 25. Unmeasured space shows 0.
   capacityTrack.Value=railCapacityTrack.Value=measured?(int)Math.Min(100,used*100/Math.Max(1,quotaBytes)):0;
   railCapacityText.Text=measured?Cloud.Size(used)+" / "+Cloud.Size(quotaBytes):"统计中…";
   capacityTip.SetToolTip(railCapacityText,railCapacityText.Text);
   // renderingFiles is raised while items are rebuilt and cleared in finally, even if an item
   // fails to build. Directory entries in the manifest also go into folders so the tree can show
   // them.
   renderingFiles=true;files.BeginUpdate();try{files.Items.Clear();foreach(var o in fs){var f=Cloud.Map(o);var dir=(bool)f["is_dir"];if(dir)folders[Cloud.Text(f,"path")]=Cloud.Text(f,"name");
     var item=new ListViewItem(Cloud.Text(f,"name"),Brand.FileIcon(f)){Tag=f};
     item.SubItems.Add(dir?"—":Cloud.Size(Convert.ToDouble(f["size"])));
     item.SubItems.Add(dir?"文件夹":Path.GetExtension(Cloud.Text(f,"name")).TrimStart('.').ToUpperInvariant());
     files.Items.Add(item);
    }}finally{files.EndUpdate();renderingFiles=false;}
   RenderTree();
   pathLabel.Text="你的空间"+current+"  ·  第 " + page + " 页  ·  双击打开文件夹";SetStatus(spaceText[1],false);});
 }
 void RenderTree(){
  // Bumping treeGeneration and stopping treeFrames and pending paths discards any work queued for
  // the previous tree.
  if(closing||IsDisposed)return;treeGeneration++;
  treeFrames.Stop();pendingTreePaths.Clear();
  var paths=new HashSet<string>{""};
  // Adds every ancestor of each known folder and of the current path. Example: "/a/b" adds "/a"
  // and "/a/b", so intermediate folders get nodes even when the listing never named them.
  foreach(var directory in folders.Keys.Concat(new[]{current})){
   string built="";
   foreach(var segment in directory.Trim('/').Split(new[]{'/'},StringSplitOptions.RemoveEmptyEntries)){
    built+="/"+segment;paths.Add(built);
   }
  }
  treeChildren.Clear();
  foreach(var path in paths){
   if(path=="")continue;
   var parent=ParentPath(path);
   if(!treeChildren.TryGetValue(parent,out var children))treeChildren[parent]=children=new List<string>();
   children.Add(path);
  }
  foreach(var children in treeChildren.Values)children.Sort(StringComparer.Ordinal);
  renderingTree=true;tree.BeginUpdate();
  try{
   if(!folderNodes.TryGetValue("",out var root)){
    root=new TreeNode("你的空间"){Tag="",ImageIndex=0,SelectedImageIndex=0};tree.Nodes.Add(root);folderNodes[""]=root;
   }
   // Walks down the current path, filling in each level with its page chosen to contain the next
   // segment. The walk stops at the first segment that has no node yet.
   PopulateTreeNode(root,true);
   var selected=root;string built="";
   foreach(var segment in current.Trim('/').Split(new[]{'/'},StringSplitOptions.RemoveEmptyEntries)){
    built+="/"+segment;if(!folderNodes.TryGetValue(built,out var child))break;selected=child;
    PopulateTreeNode(selected,true);
   }
   for(var parent=selected.Parent;parent!=null;parent=parent.Parent)parent.Expand();
   root.Expand();tree.SelectedNode=selected;
  }finally{tree.EndUpdate();renderingTree=false;}
 }
 /// <summary>
 /// Recursively drops a subtree's entries from folderNodes and treeNodePages. It does not detach
 /// the nodes; callers remove them afterwards.
 /// </summary>
 void ForgetTreeNode(TreeNode node){
  foreach(var child in node.Nodes.Cast<TreeNode>().ToArray())ForgetTreeNode(child);
  if(node.Tag is string path)folderNodes.Remove(path);treeNodePages.Remove(node);
 }
 /// <summary>
 /// Shows at most 100 children per node, plus "previous" and "next" marker nodes. The paging offset
 /// for each path is remembered in treePages.
 /// </summary>
 void PopulateTreeNode(TreeNode node,bool locateCurrent){
  var path=node.Tag as string;
  if(path==null)return;
  if(!treeChildren.TryGetValue(path,out var children))children=new List<string>();
  int offset=0;treePages.TryGetValue(path,out offset);
  if(locateCurrent){
   var prefix=path=="" ? "/" : path+"/";
   if(current.StartsWith(prefix,StringComparison.Ordinal)&&current.Length>prefix.Length){
    // When locating, the offset jumps to the page holding the current path's child. Example: child
    // index 250 gives offset 200.
    var currentSegment=current.Substring(prefix.Length).Split('/')[0];
    var currentChild=prefix+currentSegment;int childIndex=children.IndexOf(currentChild);
    if(childIndex>=0)offset=childIndex/100*100;
   }
  }
  // Clamps to the last page. Example: 230 children allow offsets up to 200. A node with no
  // children uses 0.
  offset=children.Count==0?0:Math.Max(0,Math.Min(offset,(children.Count-1)/100*100));
  treePages[path]=offset;
  var visible=children.Skip(offset).Take(100).ToArray();
  // The render state encodes the offset, the child count, and each visible child with its own
  // child count. If it matches the cached state, the node's rows are left as they are and only the
  // children's expand state is refreshed.
  var renderState=offset+":"+children.Count+":"+string.Join("\n",visible.Select(childPath=>
   childPath+":"+(treeChildren.ContainsKey(childPath)?treeChildren[childPath].Count:0)));
  if(treeNodePages.TryGetValue(node,out var existingState)&&existingState==renderState){
   foreach(var child in node.Nodes.Cast<TreeNode>().Where(child=>child.Tag is string).ToArray())
    SyncTreeChild(child);
   return;
  }
  var visibleSet=new HashSet<string>(visible);
  var existing=new Dictionary<string,TreeNode>();
  // Nodes that are off this page or whose tag is not a path (the old paging markers) are forgotten
  // and removed. Surviving nodes are kept so their expansion is preserved.
  foreach(var child in node.Nodes.Cast<TreeNode>().ToArray()){
   var childPath=child.Tag as string;
   if(childPath==null||!visibleSet.Contains(childPath)){ForgetTreeNode(child);child.Remove();}
   else existing[childPath]=child;
  }
  int index=0;
  if(offset>0)node.Nodes.Insert(index++,new TreeNode("‹ 上一组目录"){Tag=new TreePageMarker{Parent=path,Offset=Math.Max(0,offset-100)}});
  foreach(var childPath in visible){
   if(!existing.TryGetValue(childPath,out var child)){
    child=new TreeNode(childPath.Substring(childPath.LastIndexOf('/')+1)){Tag=childPath,ToolTipText=childPath,ImageIndex=0,SelectedImageIndex=0};
    node.Nodes.Insert(index,child);folderNodes[childPath]=child;
   } else if(child.Index!=index){
    // Moving a node means removing and reinserting it, which collapses it, so its expanded state
    // is restored afterwards.
    var expanded=child.IsExpanded;child.Remove();node.Nodes.Insert(index,child);if(expanded)child.Expand();
   }
   index++;SyncTreeChild(child);
  }
  // The label shows how many children come before the next page. Example: offset 0 with 230
  // children shows "(100 / 230)".
  if(offset+visible.Length<children.Count)node.Nodes.Insert(index,new TreeNode("下一组目录 ›（"+(offset+visible.Length)+" / "+children.Count+"）"){Tag=new TreePageMarker{Parent=path,Offset=offset+100}});
  treeNodePages[node]=renderState;
 }
 /// <summary>
 /// Keeps a child's subnodes in line with treeChildren. Its subnodes are cleared if it no longer
 /// has children. A lazy placeholder is added so it can be expanded. If it is already expanded, it
 /// is repopulated.
 /// </summary>
 void SyncTreeChild(TreeNode child){
  var childPath=child.Tag as string;if(childPath==null)return;
  bool hasChildren=treeChildren.TryGetValue(childPath,out var grandchildren)&&grandchildren.Count>0;
  if(!hasChildren&&child.Nodes.Count>0){
   foreach(var grandchild in child.Nodes.Cast<TreeNode>().ToArray())ForgetTreeNode(grandchild);
   child.Nodes.Clear();treeNodePages.Remove(child);return;
  }
  if(hasChildren&&child.Nodes.Count==0){child.Nodes.Add(new TreeNode("展开查看目录"){Tag=new TreeLazyMarker()});return;}
  if(hasChildren&&child.IsExpanded)PopulateTreeNode(child,false);
 }
 void ChangeTreePage(string parent,int offset){
  if(!folderNodes.TryGetValue(parent,out var node))return;treePages[parent]=offset;
  // The cached state is removed so the node is rebuilt. locateCurrent is false so the page the
  // user chose is not overridden by the current path.
  renderingTree=true;tree.BeginUpdate();try{treeNodePages.Remove(node);PopulateTreeNode(node,false);node.Expand();tree.SelectedNode=node;}finally{tree.EndUpdate();renderingTree=false;}
 }
 void ExpandTreeNode(TreeNode node){
  // The renderingTree guard ignores expand events raised by the tree's own programmatic updates.
  if(renderingTree||node==null)return;
  renderingTree=true;tree.BeginUpdate();try{PopulateTreeNode(node,false);}finally{tree.EndUpdate();renderingTree=false;}
 }
 void CollapseTreeNode(TreeNode node){
  // Collapsing discards the subtree. A single placeholder is kept when children exist, so the
  // expand glyph stays and the node is rebuilt on the next expand.
  if(renderingTree||node==null)return;var path=node.Tag as string;if(path==null)return;
  renderingTree=true;tree.BeginUpdate();try{
   foreach(var child in node.Nodes.Cast<TreeNode>().ToArray())ForgetTreeNode(child);
   node.Nodes.Clear();treeNodePages.Remove(node);
   if(treeChildren.TryGetValue(path,out var children)&&children.Count>0)
    node.Nodes.Add(new TreeNode("展开查看目录"){Tag=new TreeLazyMarker()});
  }finally{tree.EndUpdate();renderingTree=false;}
 }
 void SaveResource(){
  if(!Ready()||busy)return;
  string key=token;
  // The callback lets the dialog check that the session it opened under is still valid.
  using(var dialog=new SaveResourceDialog(key,current,folders,()=>token==key&&Ready(),queueOwner)){
  saveDialog=dialog;dialog.ShowDialog(this);saveDialog=null;
  // Expiry and reload apply only if the token has not changed while the dialog was open.
  if(dialog.Unauthorized&&token==key){Expire("授权已失效，请重新验证。");return;}
  if(dialog.Saved&&token==key&&!locked)LoadSpace(current,page);
  else if(dialog.Detached)SetStatus("导入任务已提交后台，可继续浏览；重新打开添加资源可查看结果。",false);
  }
 }
 void NewFolder(){
  // A null name means the prompt was cancelled.
  if(!Ready()||busy)return;string name=InputDialog.Ask(this,"新建文件夹","文件夹名称");if(name==null)return;
  string key=token;Work(ct=>Cloud.Api("card.space.mkdir",Cloud.Body("directory",current,"name",name),key,ct),r=>Post(()=>LoadSpace(current,page)));
 }
 void DeleteSelected(){
  if(!Ready()||busy)return;var selected=SelectedFiles();if(selected.Count==0)return;
  if(MessageBox.Show(this,"确认删除所选 "+selected.Count+" 项？文件夹中的内容也会删除。\n"+
   "删除会同步到百度，请先确认文件已不需要。","删除资源",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
  string key=token;
  var ids=selected.Select(f=>Cloud.Text(f,"id")).ToArray();
  // A fresh request_key is made on each delete call. Progress text from FinishSpaceOperation is
  // posted back to the status bar.
  Work(ct=>Cloud.FinishSpaceOperation(Cloud.Api("card.space.delete",Cloud.Body("file_ids",ids,"confirmed",true,"request_key",Guid.NewGuid().ToString("N")),key,ct),key,ct,
   value=>Post(()=>SetStatus(value,false))),r=>{
   // Any final state other than "completed" is shown as an error and also in a message box. The
   // listing is reloaded in every case.
   string state=Cloud.Text(r,"state");string message=Cloud.Text(r,"message");SetStatus(message,state!="completed");
   if(state!="completed")MessageBox.Show(this,message,"删除结果");Post(()=>LoadSpace(current,page));});
 }
 List<Dictionary<string,object>> SelectedFiles(){
  // Checked items take priority. The plain selection is used only when nothing is checked.
  return (files.CheckedItems.Count>0 ?
   files.CheckedItems.Cast<ListViewItem>() :
   files.SelectedItems.Cast<ListViewItem>())
   .Select(i=>Cloud.Map(i.Tag)).ToList();
 }
 void BeginPlanFeedback(){
  planning=true;SetStatus("正在整理下载清单，文件较多时请耐心等待；可继续浏览。",false);
  if(cancelPlan!=null){cancelPlan.Visible=true;cancelPlan.Enabled=true;}
 }
 void CancelPlanning(){
  // The source is read into a local first, and a source that was already disposed is ignored.
  var source=planCancel;if(source!=null){try{source.Cancel();}catch(ObjectDisposedException){}}
  if(cancelPlan!=null)cancelPlan.Enabled=false;
  SetStatus("正在取消整理；已加入的下载任务会继续执行。",false);
 }
 /// <summary>
 /// Any job's fatal error cancels the whole batch through the shared source. The pump is given a
 /// selector for each job's full local path.
 /// </summary>
 void PumpDownloads(int simultaneous,string key,CancellationTokenSource source){
  CloudError fatal=null;object fatalGate=new object();
  Action<CloudError> cancelBatch=delegate(CloudError error){
   // The first error is kept, except that a later 401 replaces it so authorization failures win.
   lock(fatalGate){if(fatal==null||error.Status==401)fatal=error;}
   source.Cancel();};
  try{
  ParallelQueue.Pump<QueueJob>(simultaneous,source.Token,(taken,paths)=>queue.Take(taken,paths),j=>Path.GetFullPath(j.Path),
   job=>DownloadJob(job,key,source.Token,cancelBatch));
  }catch{if(fatal!=null)throw fatal;throw;}
  if(fatal!=null)throw fatal;
 }
}
