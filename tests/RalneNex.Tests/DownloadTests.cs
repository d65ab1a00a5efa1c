using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

public class DownloadTests {
    static string Hash(string path) {
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path))
            return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
    }

    static QueueJob[] Jobs(Window window) { return Ui.Get<DesktopJobQueue>(window, "queue").Snapshot(); }

    static bool Done(Window window, int count) {
        var jobs = Jobs(window);
        return jobs.Length == count && jobs.All(j => j.State == "已完成");
    }

    static long Number(Dictionary<string, object> map, string key) { return Convert.ToInt64(map[key]); }

    [Fact]
    public void FolderAndSingleFileDownloadInParallelWithTheTicketsConnections() {
        var session = new Session(Cloud.Body("课程/第一章/readme.txt", 300000, "课程/第二章/readme.txt", 200000, "课程/video.bin", 3000000,
            "课程/notes.txt", 100000, "single.pdf", 500000), "max_connections", 3, "throttle", 300000);
        string folder = Session.Downloads(2);
        var window = session.Open(2, folder);
        try {
            Session.Download(window, "课程");
            Ui.Until(() => Session.Rows(window).Any(r => r.EndsWith("% 下载中") && !r.StartsWith("0.0%")), "任务行显示进度");
            Ui.Until(() => Done(window, 4), "目录下载完成");
            Ui.Click(window, "我的空间");
            Session.Download(window, "single.pdf");
            Ui.Until(() => Done(window, 5), "单文件下载完成");
            Ui.Until(() => Session.Rows(window).Count(r => r == "100% 已完成") == 5, "任务行已完成");
            foreach (var job in Jobs(window)) {
                string source = Path.Combine(session.Root, job.Directory.TrimStart('/'));
                Assert.Equal(Hash(source), job.Hash);
                Assert.Equal(job.Hash, Hash(job.Path));
            }
            Assert.True(File.Exists(Path.Combine(folder, "课程", "第一章", "readme.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "课程", "第二章", "readme.txt")));
            Assert.True(File.Exists(Path.Combine(folder, "single.pdf")));
            var state = session.State();
            Assert.Equal(2, Convert.ToInt32(state["peak_files"]));
            Assert.Equal(3, Convert.ToInt32(Cloud.Map(state["peak_connections"])["video.bin"]));
            Ui.Until(() => Number(Cloud.Map(session.State()["usage"]), "downloaded_bytes") == 4100000, "回执上报");
            var receipts = ((IEnumerable)session.State()["log"]).Cast<object>().Select(r => Cloud.Text(Cloud.Map(r), "receipt_id")).ToArray();
            Assert.Equal(5, receipts.Length);
            Assert.Equal(5, receipts.Distinct().Count());
        } finally { Session.Close(window); }
    }

    [Fact]
    public void RejectedTicketIsFetchedAgainAndResumesFromDisk() {
        var session = new Session(Cloud.Body("big.bin", 4000000, "other.bin", 1000), "max_connections", 4, "throttle", 2000000);
        Session.Control("fault", Cloud.Body("name", "big.bin", "reject_after", 1500000));
        string folder = Session.Downloads(1);
        var window = session.Open(2, folder);
        try {
            Session.Download(window, "big.bin", "other.bin");
            Ui.Until(() => Done(window, 2), "下载完成");
            Assert.Equal(Hash(Path.Combine(session.Root, "big.bin")), Hash(Path.Combine(folder, "big.bin")));
            long served = Number(Cloud.Map(session.State()["served"]), "big.bin");
            Assert.InRange(served, 4000000, 4000000 + 8 * 65536);
        } finally { Session.Close(window); }
    }

    [Fact]
    public void TransientFailureRetriesThreeTimesThenFailsAndIsReported() {
        var session = new Session(Cloud.Body("broken.bin", 1000));
        Session.Control("fault", Cloud.Body("name", "broken.bin", "status", 500));
        string folder = Session.Downloads(2);
        var window = session.Open(1, folder);
        try {
            Session.Download(window, "broken.bin");
            Ui.Until(() => Jobs(window).Length == 1 && Jobs(window)[0].State == "失败", "失败", 40);
            Assert.Equal(3, Jobs(window)[0].Failures);
            Ui.Until(() => Number(Cloud.Map(session.State()["usage"]), "failed_files") == 1, "失败上报");
            Assert.False(File.Exists(Path.Combine(folder, "broken.bin")));
        } finally { Session.Close(window); }
    }
}
