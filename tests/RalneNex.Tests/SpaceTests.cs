using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SpaceTests {
    static string[] Names(Window window) {
        return Ui.Call(() => Ui.Get<ListView>(window, "files").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
    }

    [Fact]
    public void MySpaceListsPagesAndOpensFolders() {
        var session = new Session(Cloud.Body("课程/第一章/a.txt", "hello", "课程/b.txt", 2048, "图片/", "", "c.txt", "12345"), pageSize: 2);
        var window = session.Open();
        try {
            Ui.Until(() => Names(window).Length == 2, "第一页");
            Assert.Equal(new[] { "图片", "课程" }, Names(window));
            Assert.Contains("已用 2.01 KB", Ui.Call(() => Ui.Get<Label>(window, "quota").Text));
            Assert.Equal("文件 3 / 20,000", Ui.Call(() => Ui.Get<Label>(window, "fileQuota").Text));
            Ui.Click(window, "下一页");
            Ui.Until(() => Names(window).SequenceEqual(new[] { "c.txt" }), "第二页");
            Ui.Click(window, "上一页");
            Ui.Until(() => Names(window).Length == 2, "回到第一页");
        } finally { Session.Close(window); }
    }
}
