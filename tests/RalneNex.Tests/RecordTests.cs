/*
 * Tests for the per-card queue record file. One test checks that jobs are written while
 * downloading and come back paused in a later window. The other checks that an unreadable record
 * is left untouched and can be read again on demand.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class RecordTests {
    /// <summary>
    /// Single throws unless exactly one job in the queue snapshot has the name.
    /// </summary>
    static QueueJob Job(Window window, string name) { return Ui.Get<DesktopJobQueue>(window, "queue").Snapshot().Single(j => j.Name == name); }

    [Fact]
    public void QueueIsSavedWhileWorkingAndRestoredPausedInTheNextWindow() {
        // One connection throttled at 200000 keeps the 1,000,000-byte file in progress long enough
        // to close the window mid-download.
        var session = new Session(Cloud.Body("r.bin", 1000000, "s.txt", "s"), "max_connections", 1, "throttle", 200000);
        // The record is named after the card, so each session gets its own file.
        string record = Session.Local("queue-" + session.Card + ".json");
        string folder = Session.Downloads(2);
        var window = session.Open(2, folder);
        Session.Download(window, "r.bin", "s.txt");
        Ui.Until(() => File.Exists(record) && File.ReadAllText(record).Contains("r.bin"), "下载中写入记录");
        Ui.Until(() => Job(window, "s.txt").State == "已完成" && Job(window, "r.bin").Received > 0, "下载进行中");
        Session.Close(window);
        // The .part file stays in the folder after closing, at the full 1,000,000 bytes.
        long kept = new FileInfo(Path.Combine(folder, "r.bin.part")).Length;
        Assert.Equal(1000000, kept);

        // Opened without a folder, so the restored jobs come from the record alone.
        window = session.Open();
        try {
            Ui.Until(() => Ui.Get<DesktopJobQueue>(window, "queue").Count == 2, "恢复记录");
            // An interrupted job comes back paused rather than resuming by itself, while the
            // finished one stays finished.
            Assert.Equal("已暂停", Job(window, "r.bin").State);
            Assert.Equal("已完成", Job(window, "s.txt").State);
            Ui.Click(window, "下载任务");
            Ui.Do(() => {
                var jobs = Ui.Get<ListView>(window, "jobs");
                // The list shows visibleJobs by position, so the row index is looked up by name.
                jobs.SelectedIndices.Add(Array.FindIndex(Ui.Get<QueueJob[]>(window, "visibleJobs"), j => j.Name == "r.bin"));
            });
            Ui.Click(window, "继续");
            Ui.Until(() => Job(window, "r.bin").State == "已完成", "继续完成");
            Assert.Equal(1000000, new FileInfo(Path.Combine(folder, "r.bin")).Length);
        } finally { Session.Close(window); }
    }

    [Fact]
    public void BrokenRecordIsKeptAndRetryReadingIsOffered() {
        var session = new Session(Cloud.Body("a.txt", "a"));
        string record = Session.Local("queue-" + session.Card + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(record));
        // Invalid JSON forces the read to fail.
        File.WriteAllText(record, "{ broken record");
        var window = session.Open();
        try {
            Ui.Click(window, "下载任务");
            var retry = Ui.Find<Button>(window, "重试读取记录");
            Ui.Until(() => retry.Visible, "重试读取记录");
            // A failed read must not overwrite or delete the record.
            Assert.Equal("{ broken record", File.ReadAllText(record));
            // A valid empty record in format 2, so the retry can succeed and hide the button.
            File.WriteAllText(record, "{\"format\":2,\"jobs\":[]}");
            Ui.Click(window, "重试读取记录");
            Ui.Until(() => !retry.Visible, "重新读取成功");
        } finally { Session.Close(window); }
    }
}
