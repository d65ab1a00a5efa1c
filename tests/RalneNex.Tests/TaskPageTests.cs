/*
 * UI tests for the download-task page: pausing, resuming, retrying and restarting a job, the
 * details and location actions, removing records, and filtering by source folder. Start opens a
 * window, queues the named items and waits until the queue has jobs. The tests then select rows by
 * index into visibleJobs and watch job state in the DesktopJobQueue snapshot. Served reads from
 * the fake service how many bytes it has sent per file, which shows how much data was fetched
 * again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class TaskPageTests {
    static QueueJob Job(Window window, string name) { return Ui.Get<DesktopJobQueue>(window, "queue").Snapshot().Single(j => j.Name == name); }
    /// <summary>
    /// Names are sorted so that comparisons do not depend on the order of the rows.
    /// </summary>
    static string[] Visible(Window window) { return Ui.Call(() => Ui.Get<QueueJob[]>(window, "visibleJobs").Select(j => j.Name).OrderBy(n => n).ToArray()); }
    static string Status(Window window) { return Ui.Call(() => Ui.Get<Label>(window, "status").Text); }
    /// <summary>
    /// session.State()["served"] maps each file name to the bytes sent for it so far.
    /// </summary>
    static long Served(Session session, string name) { return Convert.ToInt64(Cloud.Map(session.State()["served"])[name]); }

    static void SelectJob(Window window, string name) {
        Ui.Do(() => {
            var jobs = Ui.Get<ListView>(window, "jobs");
            jobs.SelectedIndices.Clear();
            // Clearing first leaves only this job selected, so a button acts on it alone.
            jobs.SelectedIndices.Add(Array.FindIndex(Ui.Get<QueueJob[]>(window, "visibleJobs"), j => j.Name == name));
        });
    }

    // Opens the window, downloads the named items into a new folder and shows 下载任务.
    static Window Start(Session session, int parallel, int rows, params string[] names) {
        var window = session.Open(rows, Session.Downloads(parallel));
        Session.Download(window, names);
        Ui.Until(() => Ui.Get<DesktopJobQueue>(window, "queue").Count > 0, "加入下载");
        return window;
    }

    [Fact]
    public void PauseContinueRetryAndRestart() {
        var session = new Session(Cloud.Body("a.bin", 1000000, "done.txt", "hello"), "max_connections", 1, "throttle", 250000);
        var window = Start(session, 2, 2, "a.bin", "done.txt");
        try {
            // At 250000 with one connection, waiting for more than 300000 bytes ensures a.bin is
            // mid-transfer when it is paused.
            Ui.Until(() => Job(window, "done.txt").State == "已完成" && Job(window, "a.bin").Received > 300000, "开始下载");
            SelectJob(window, "a.bin");
            Ui.Click(window, "暂停");
            // A paused job must also have its Cancel cleared; a resumed one gets a new one.
            Ui.Until(() => Job(window, "a.bin").State == "已暂停" && Job(window, "a.bin").Cancel == null, "暂停");
            Ui.Until(() => Session.Rows(window).Any(r => r.EndsWith("% 已暂停")), "任务行已暂停");
            // Pausing keeps the partial data in the .part file beside the target path.
            Assert.True(File.Exists(Job(window, "a.bin").Path + ".part"));
            Ui.Click(window, "继续");
            Ui.Until(() => Job(window, "a.bin").State == "下载中" && Job(window, "a.bin").Cancel != null, "继续");
            Ui.Until(() => Session.Rows(window).Any(r => r.EndsWith("% 下载中")), "任务行继续");
            Ui.Click(window, "重试");
            // The status text is checked right after the click, so it has to be set synchronously.
            Assert.Equal("正在刷新选中文件的连接，其他下载继续…", Status(window));
            Ui.Until(() => Job(window, "a.bin").State == "已完成", "完成");
            // Resumed twice from the data on disk: only what was in flight at each stop comes again.
            Assert.InRange(Served(session, "a.bin"), 1000000, 1000000 + 200000);
            SelectJob(window, "done.txt");
            Ui.Press(window, "重新下载");
            Ui.Answer(Ui.Dialog("从头下载"), DialogResult.Yes);
            // "hello" is 5 bytes. After the restart the service has sent it twice, 5 + 5 = 10,
            // which shows the file was fetched from the start again.
            Ui.Until(() => Served(session, "done.txt") == 10 && Job(window, "done.txt").State == "已完成", "重新下载");
        } finally { Session.Close(window); }
    }

    [Fact]
    public void DetailsOpenLocationRemoveAndClearCompleted() {
        var session = new Session(Cloud.Body("x.txt", "x", "y.txt", "yy"));
        var window = Start(session, 2, 2, "x.txt", "y.txt");
        try {
            Ui.Until(() => Job(window, "x.txt").State == "已完成" && Job(window, "y.txt").State == "已完成", "完成");
            Ui.Until(() => Visible(window).Length == 2, "任务列表");
            string x = Job(window, "x.txt").Path, y = Job(window, "y.txt").Path;
            SelectJob(window, "x.txt");
            Ui.Press(window, "详情");
            Ui.Answer(Ui.Dialog("任务详情"), DialogResult.OK);
            Ui.Click(window, "打开位置");
            // Only the failure prefix is checked, because opening the location fails in this
            // environment.
            Ui.Until(() => Status(window).StartsWith("打开位置失败："), "打开位置");
            Ui.Click(window, "移除记录");
            Ui.Until(() => Visible(window).SequenceEqual(new[] { "y.txt" }), "移除记录");
            Ui.Click(window, "清空已完成");
            Ui.Until(() => Visible(window).Length == 0, "清空已完成");
            // Removing records and clearing completed jobs affect only the list; the downloaded
            // files stay on disk.
            Assert.True(File.Exists(x) && File.Exists(y));
        } finally { Session.Close(window); }
    }

    [Fact]
    public void SourceFolderFilterAndItsDirectoryActions() {
        // Three 600000-byte files at 100000 with one file at a time stay unfinished while the
        // filters are tried.
        var session = new Session(Cloud.Body("甲/一/a.bin", 600000, "甲/b.bin", 600000, "乙/c.bin", 600000), "max_connections", 1, "throttle", 100000);
        var window = Start(session, 1, 2, "甲", "乙");
        try {
            Ui.Until(() => Visible(window).Length == 3, "三个任务");
            SelectJob(window, "a.bin");
            Ui.Click(window, "同一目录");
            // The same-directory filter keeps jobs from a.bin's folder 甲/一. Going up to 甲 also
            // takes in its subfolder, giving a.bin and b.bin.
            Ui.Until(() => Visible(window).SequenceEqual(new[] { "a.bin" }), "同一目录");
            Ui.Click(window, "上一级");
            Ui.Until(() => Visible(window).SequenceEqual(new[] { "a.bin", "b.bin" }), "上一级");
            // The non-public PauseDirectory is invoked by reflection on the UI thread. It acts on
            // the current folder filter, so c.bin in 乙 is not paused.
            Ui.Do(() => typeof(Window).GetMethod("PauseDirectory", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, null));
            Ui.Until(() => Job(window, "a.bin").State == "已暂停" && Job(window, "b.bin").State == "已暂停", "暂停此目录");
            Assert.NotEqual("已暂停", Job(window, "c.bin").State);
            Ui.Click(window, "全部任务");
            Ui.Until(() => Visible(window).Length == 3, "全部任务");
        } finally { Session.Close(window); }
    }
}
