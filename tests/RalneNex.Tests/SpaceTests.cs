/*
 * UI tests for the file-space page. They cover listing with paging, folder navigation through the
 * list and the tree, making a folder and deleting checked items. Each test builds a Session whose
 * files live under session.Root on disk, opens a Window on it, and checks both the list shown and
 * the disk afterwards. Every read or change of a control goes through Ui.Call or Ui.Do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SpaceTests {
    static string[] Names(Window window) {
        // Item texts in list order, read on the UI thread.
        return Ui.Call(() => Ui.Get<ListView>(window, "files").Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
    }

    static string Status(Window window) { return Ui.Call(() => Ui.Get<Label>(window, "status").Text); }

    /// <summary>
    /// Checks exactly the named items and unchecks the rest. An item is selected only when a single
    /// name is passed, which is what a double-click acts on.
    /// </summary>
    static void Select(Window window, params string[] names) {
        Ui.Do(() => {
            foreach (ListViewItem item in Ui.Get<ListView>(window, "files").Items) {
                item.Checked = names.Contains(item.Text);
                item.Selected = names.Length == 1 && names[0] == item.Text;
            }
        });
    }

    [Fact]
    public void MySpaceListsPagesAndOpensFolders() {
        // With a page size of 2 the root's three entries span two pages: the two folders first,
        // then c.txt. Used space is 5 + 2048 + 5 = 2058 bytes, and 2058 / 1024 ≈ 2.01 KB. The
        // count of 3 leaves out the empty folder.
        var session = new Session(Cloud.Body("课程/第一章/a.txt", "hello", "课程/b.txt", 2048, "图片/", "", "c.txt", "12345"), "page_size", 2);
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
            Select(window, "课程");
            // The protected OnDoubleClick is raised directly, so the folder opens as if
            // double-clicked.
            Ui.Raise(Ui.Get<ListView>(window, "files"), "OnDoubleClick", EventArgs.Empty);
            Ui.Until(() => Names(window).SequenceEqual(new[] { "第一章", "b.txt" }), "打开文件夹");
            var tree = Ui.Get<TreeView>(window, "tree");
            // Tree node tags hold slash-rooted paths. The opened folder is selected and its
            // subfolder appears as a child node.
            Assert.Equal("/课程", Ui.Call(() => Convert.ToString(tree.SelectedNode.Tag)));
            Assert.Equal("/课程/第一章", Ui.Call(() => Convert.ToString(tree.SelectedNode.Nodes[0].Tag)));
            Ui.Click(window, "‹ 上一级");
            Ui.Until(() => Names(window).Length == 2 && Names(window)[1] == "课程", "上一级");
        } finally { Session.Close(window); }
    }

    [Fact]
    public void NewFolderIsMade() {
        var session = new Session(Cloud.Body("a.txt", "a"));
        var window = session.Open(1);
        try {
            Ui.Press(window, "新建文件夹");
            var dialog = Ui.Dialog("新建文件夹");
            // The dialog has a single RoundedEntry; Single throws if it has any other number.
            Ui.Do(() => Ui.All(dialog).OfType<RoundedEntry>().Single().Text = "资料");
            Ui.Click(dialog, "确认");
            Ui.Until(() => Names(window).Contains("资料"), "新文件夹");
            Assert.True(Directory.Exists(Path.Combine(session.Root, "资料")));
            // Two entries: the new folder plus the existing a.txt.
            Assert.Equal(2, Directory.GetFileSystemEntries(session.Root).Length);
        } finally { Session.Close(window); }
    }

    [Fact]
    public void EmptyFolderNameShowsTheRefusal() {
        var session = new Session(Cloud.Body("a.txt", "a"));
        var window = session.Open(1);
        try {
            Ui.Press(window, "新建文件夹");
            // Confirming without typing anything.
            Ui.Click(Ui.Dialog("新建文件夹"), "确认");
            Ui.Until(() => Status(window) == "请输入文件夹名称。", "拒绝空名称");
            // The refusal creates nothing, so the root still holds only a.txt.
            Assert.Single(Directory.GetFileSystemEntries(session.Root));
        } finally { Session.Close(window); }
    }

    [Fact]
    public void DeleteRemovesTheCheckedItemsAfterConfirming() {
        var session = new Session(Cloud.Body("课程/a.txt", "a", "b.txt", "b", "c.txt", "c"));
        var window = session.Open(3);
        try {
            // The checked items are deleted: here a folder with its contents and a file.
            Select(window, "课程", "b.txt");
            Ui.Press(window, "删除所选");
            Ui.Answer(Ui.Dialog("删除资源"), DialogResult.Yes);
            Ui.Until(() => Names(window).SequenceEqual(new[] { "c.txt" }), "删除后刷新", 20);
            // The deletion must also be seen on disk, leaving only c.txt.
            Assert.Equal(new[] { "c.txt" }, Directory.GetFileSystemEntries(session.Root).Select(Path.GetFileName));
        } finally { Session.Close(window); }
    }
}
