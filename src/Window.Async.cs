/*
 * Runs the form's background work off the UI thread and applies results only while they still
 * hold. Report uploads pass through a one-at-a-time gate and a saved outbox, and job filtering
 * runs on a worker and re-renders when it falls behind. Logout waits for pending tasks, flushes
 * reports and persistence, then bumps authEpoch. Each path captures authEpoch before awaiting and
 * drops its result if that value changed or the form is closing.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

sealed partial class Window:Form{
 async void FlushReportOutboxIfIdleAsync(){
  // Uploads only when the session is usable, the outbox has items, and at least 10 seconds have
  // passed since the last sync started, since reportDelay restarts inside SyncReportsAsync.
  if(!closing && !demo && !locked && token!="" && reportOutbox.Count>0 && reportDelay.Elapsed.TotalSeconds>=10)await SyncReportsAsync(token,authEpoch,lifetime.Token);
 }
 async Task ReflushReportOutboxAsync(string key,int epoch){
  if(demo||key==""||reportOutbox.Count==0)return;
  // When closing, lifetime is not linked, so only the 2500 ms timer can cancel this flush.
  CancellationTokenSource linked=closing?new CancellationTokenSource():CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  using(linked){linked.CancelAfter(2500);
   Task sync=SyncReportsAsync(key,epoch,linked.Token,true);
   // Waits at most 2700 ms even if the sync ignores cancellation, so logout cannot hang here.
   await Task.WhenAny(sync,Task.Delay(2700));
  }
 }
 async Task SyncReportsAsync(string key,int epoch,CancellationToken cancel=default(CancellationToken),bool waitForOtherSync=false){
  bool admitted=false;
  try{
   // With a zero timeout, a sync already running makes this call return at once, while a reflush
   // waits its turn.
   admitted=await reportFlush.WaitAsync(waitForOtherSync?Timeout.Infinite:0,cancel);
   // A changed epoch means the key belongs to an earlier login.
   if(!admitted||epoch!=authEpoch)return;
   reportDelay.Restart();
   reporting=true;
   // DrainAsync is given the per-batch upload, a check that stops it once the epoch changes, and
   // SaveQueue to persist progress.
   await reportOutbox.DrainAsync(batch=>Task.Run(()=>Cloud.Api("card.reports",Cloud.Body("reports",batch),key,cancel,null)),()=>epoch==authEpoch,SaveQueue,cancel);
  }
  catch(OperationCanceledException){}
  catch(CloudError e){if(!closing&&epoch==authEpoch&&e.Status==401)Expire(e.Message);}
  catch{}
  finally{if(admitted){reporting=false;reportFlush.Release();}if(!closing&&pages[1].Visible)UpdateTransferSummary();}
 }
 async void RenderJobs(){
  if(filterLoading){filterAgain=true;return;}
  // An unchanged queue version means only dirty rows need repainting.
  if(visibleQueueVersion==queue.Version){RenderDirtyJobs();return;}
  if(sourceDirectory==null){int all;ApplyJobView(queue.Snapshot(out all),all);return;}
  filterLoading=true;filterAgain=false;UpdateJobActions();
  // Captured so the result is dropped if a newer filter request or a re-login happens meanwhile.
  int generation=filterGeneration,epoch=authEpoch;
  string directory=sourceDirectory;
  try{
   int version=0;
   QueueJob[] filtered=await Task.Run(()=>DownloadHierarchy.Filter(queue.Snapshot(out version),directory));
   if(!closing&&epoch==authEpoch&&generation==filterGeneration)ApplyJobView(filtered,version);
  }finally{
   filterLoading=false;
   if(!closing){
    UpdateJobActions();
    // Posts another render if a request arrived or the queue changed during filtering, so the view
    // catches up.
    if(filterAgain||generation!=filterGeneration||visibleQueueVersion!=queue.Version)Post(RenderJobs);
   }
  }
 }
 async void OpenItemLocation(){
  QueueJob job=Selected();if(job==null)return;
  string path=job.Path;SetStatus("正在打开文件位置…");
  try{if(!await Task.Run(()=>{if(!fileExists(path))return false;Process.Start(new ProcessStartInfo("explorer.exe","/select,\""+path+"\""){UseShellExecute=true})?.Dispose();return true;})&&!closing)SetStatus("本地文件不存在，可能已移动或删除。",true);}
  catch(Exception ex){if(!closing)SetStatus("打开位置失败："+ex.Message,true);}
 }
 async void Logout(){
  if(checking||demo||closing)return;
  // A locked session that still has a token goes to CheckDeadline instead of logging out.
  if(locked&&token!=""){CheckDeadline();return;}
  string old=token;int epoch=authEpoch;
  locked=true;Actions();CancelOperations();
  // ContinueWith absorbs faults and cancellations, so WhenAll waits for all five tasks without
  // throwing.
  await Task.WhenAll(new Task[]{queueTask,planTask,workTask,queueLoadTask,preferenceSaveTask}.Select(t=>t.ContinueWith(_=>{}))).ConfigureAwait(true);
  if(closing||epoch!=authEpoch)return;
  await ReflushReportOutboxAsync(old,epoch).ConfigureAwait(true);
  if(closing||epoch!=authEpoch)return;
  SaveQueue();
  if(persistence!=null){
   // If the flush fails, the method unlocks and returns before the token is cleared, so the
   // session stays.
   try{await persistence.FlushAsync().ConfigureAwait(true);}
   catch(Exception ex){locked=false;Actions();SetStatus(ex.Message,true);return;}
  }
  // Incrementing authEpoch invalidates every in-flight operation that captured the old value.
  token="";authEpoch++;clock.Clear();
  try{if(old!="")await Task.Run(()=>Cloud.Api("card.logout",Cloud.Body(),old,lifetime.Token)).ConfigureAwait(true);}catch{}
  if(!closing){promptPending=true;TryPromptLogin();}
 }
 async Task ApplyDesktopPreferences(int revision){
  try{
   DesktopPreferencesSnapshot snapshot=await Task.Run(ReadSavedPreferences).ConfigureAwait(true);
   if(closing||demo||revision!=preferencesRevision)return;
   applyingPreferences=true;
   try{
    if(snapshot.SaveFolder!="")saveFolder=snapshot.SaveFolder;
    maxParallelFiles=snapshot.ParallelFiles;
    settingsFolderEntry.Text=saveFolder;
    // Options are zero-based, so ParallelFiles 3 checks parallelOptions[2].
    parallelOptions[maxParallelFiles-1].Checked=true;
   }finally{applyingPreferences=false;}
  }catch(Exception ex){if(!closing)SetStatus(ex.Message,true);}
 }
 async Task SaveDesktopPreferences(DesktopPreferencesSnapshot snapshot){
  // Serialises saves so overlapping writes to preferences.json do not interleave.
  await preferenceWrites.WaitAsync();
  try{
   await Task.Run(()=>DesktopQueueStore.SavePreferences(LocalPath("preferences.json"),snapshot)).ConfigureAwait(true);
  }catch(Exception ex){
   if(!closing)SetStatus(ex.Message,true);
  }finally{preferenceWrites.Release();}
 }
}
