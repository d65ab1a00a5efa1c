using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ImportTests {
    static string[] Rows(Form dialog) { return Ui.Call(() => Ui.Get<ListView>(dialog, "list").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray()); }
    static string Message(Form dialog) { return Ui.Call(() => Ui.Get<Label>(dialog, "message").Text); }

    static string Share(string code) {
        string id = "1" + Guid.NewGuid().ToString("N").Substring(0, 12);
        Session.Control("share", Cloud.Body("share_id", id, "code", code, "files", Cloud.Body(
            "课程/第1讲.mp4", 3000, "课程/第2讲.mp4", 4000, "讲义.pdf", "pdf", "答案.txt", "a")));
        return "链接: https://pan.baidu.com/s/" + id + " 复制这段内容打开百度网盘";
    }

    static Form Open(Window window, string text, string code) {
        Ui.Press(window, "导入资源");
        var dialog = Ui.Dialog("导入百度网盘");
        Ui.Do(() => { Ui.Get<TextBox>(dialog, "source").Text = text; Ui.Get<TextBox>(dialog, "code").Text = code; });
        Ui.Click(dialog, "读取分享");
        return dialog;
    }

    static void Tick(Form dialog, string name, bool on = true) {
        Ui.Do(() => Ui.Get<ListView>(dialog, "list").Items.Cast<ListViewItem>().First(i => i.Text == name).Checked = on);
    }

    [Fact]
    public void ShareIsBrowsedTickedAndImportedIntoTheChosenFolder() {
        var session = new Session(Cloud.Body("目标/", ""), "page_size", 2);
        var window = session.Open(1);
        try {
            var dialog = Open(window, Share("ab12"), "ab12");
            Ui.Until(() => Rows(dialog).SequenceEqual(new[] { "课程", "答案.txt" }), "分享第一页");
            Ui.Click(dialog, "下一页");
            Ui.Until(() => Rows(dialog).SequenceEqual(new[] { "讲义.pdf" }), "分享第二页");
            Ui.Click(dialog, "分享根目录");
            Ui.Until(() => Rows(dialog).SequenceEqual(new[] { "课程", "答案.txt" }), "分享根目录");
            Ui.Do(() => Ui.Get<ListView>(dialog, "list").Items[0].Selected = true);
            Ui.Raise(Ui.Get<ListView>(dialog, "list"), "OnDoubleClick", EventArgs.Empty);
            Ui.Until(() => Rows(dialog).SequenceEqual(new[] { "第1讲.mp4", "第2讲.mp4" }), "打开分享文件夹");
            Tick(dialog, "第1讲.mp4");
            Ui.Click(dialog, "分享根目录");
            Ui.Until(() => Rows(dialog).SequenceEqual(new[] { "课程", "答案.txt" }), "回到分享根目录");
            Tick(dialog, "课程");
            Tick(dialog, "答案.txt");
            Assert.Equal("已选择 2 项", Message(dialog));
            Ui.Press(dialog, "我的空间  ›");
            var picker = Ui.Dialog("选择保存位置");
            Ui.Do(() => { var list = Ui.All(picker).OfType<ListView>().Single(); list.SelectedIndices.Add(0); });
            Ui.Raise(Ui.Call(() => Ui.All(picker).OfType<ListView>().Single()), "OnItemActivate", EventArgs.Empty);
            Ui.Click(picker, "保存到当前文件夹");
            Ui.Until(() => Ui.Call(() => Ui.All(dialog).OfType<Button>().Any(b => b.Text == "我的空间/目标  ›")), "保存位置");
            Ui.Click(dialog, "导入到我的空间");
            Ui.Until(() => dialog.IsDisposed, "导入完成后关闭", 20);
            Assert.Equal(4000, new FileInfo(Path.Combine(session.Root, "目标", "课程", "第2讲.mp4")).Length);
            Assert.True(File.Exists(Path.Combine(session.Root, "目标", "答案.txt")));
            Assert.False(File.Exists(Path.Combine(session.Root, "目标", "第1讲.mp4")));
            Assert.False(File.Exists(Session.Local("import-" + session.Card + ".json")));
        } finally { Session.Close(window); }
    }

    [Fact]
    public void WrongCodeAndTextWithoutLinkShowTheRefusal() {
        var session = new Session(Cloud.Body("a.txt", "a"));
        var window = session.Open(1);
        try {
            var dialog = Open(window, Share("cd34"), "zzzz");
            Ui.Until(() => Message(dialog) == "提取码错误，请检查后重试。", "提取码错误");
            Ui.Do(() => Ui.Get<TextBox>(dialog, "source").Text = "没有链接的文字");
            Ui.Click(dialog, "读取分享");
            Ui.Until(() => Message(dialog) == "没有找到百度网盘分享链接，请粘贴完整分享文字。", "没有链接");
            Assert.Empty(Rows(dialog));
            Ui.Answer(dialog, DialogResult.Cancel);
            Assert.Single(Directory.GetFileSystemEntries(session.Root));
        } finally { Session.Close(window); }
    }

    [Fact]
    public void ClosingStopsTheWaitAndReopeningRecoversThePendingImport() {
        var session = new Session(Cloud.Body("a.txt", "a"));
        var window = session.Open(1);
        try {
            var dialog = Open(window, Share("ef56"), "ef56");
            Ui.Until(() => Rows(dialog).Length == 3, "分享");
            Tick(dialog, "讲义.pdf");
            Ui.Click(dialog, "导入到我的空间");
            string pending = Session.Local("import-" + session.Card + ".json");
            Ui.Until(() => File.Exists(pending) && File.ReadAllText(pending).Contains("\"id\""), "导入记录");
            Ui.Do(() => dialog.Close());
            Ui.Until(() => Ui.Get<Label>(window, "status").Text == "导入任务已提交后台，可继续浏览；重新打开添加资源可查看结果。", "停止等待");
            Ui.Press(window, "导入资源");
            dialog = Ui.Dialog("导入百度网盘");
            Ui.Until(() => dialog.IsDisposed, "恢复并完成导入", 20);
            Ui.Until(() => Ui.Get<ListView>(window, "files").Items.Count == 2, "空间刷新");
            Assert.True(File.Exists(Path.Combine(session.Root, "讲义.pdf")));
            Assert.False(File.Exists(pending));
        } finally { Session.Close(window); }
    }
}
