/*
 * Window-level tests: saved preferences and the folder picker, the network speed test, the
 * authorization dialog and logout, card expiry, and the announcement and guide fetched from the
 * service. Preferences go through DesktopQueueStore on the session's preferences.json. The
 * settings test checks both the file written and the values a fresh window restores. Closing the
 * login dialog with Cancel closes the main window, which several tests wait for.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class WindowTests {
    static string Status(Window window) { return Ui.Call(() => Ui.Get<Label>(window, "status").Text); }

    [Fact]
    public void SettingsKeepTheFolderAndFilesAtOnceAndMeasureTheNetwork() {
        // The folder is created under the home folder, so the folder browser can reach it through
        // its Personal node.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "yl-settings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "chosen"));
        // With no folder chosen yet, the number of files at once is still written.
        DesktopQueueStore.SavePreferences(Session.Local("preferences.json"), new DesktopPreferencesSnapshot { ParallelFiles = 3 });
        // Written and read back before any window opens, to check the store on its own.
        Assert.Equal(3, DesktopQueueStore.LoadPreferences(Session.Local("preferences.json")).ParallelFiles);
        // This is the starting state the window must show: the parent folder and two files at
        // once.
        DesktopQueueStore.SavePreferences(Session.Local("preferences.json"), new DesktopPreferencesSnapshot { SaveFolder = folder, ParallelFiles = 2 });
        var session = new Session(Cloud.Body("a.txt", "a"));
        var window = session.Open(1);
        var entry = Ui.Get<RoundedEntry>(window, "settingsFolderEntry");
        try {
            Ui.Until(() => entry.Text == folder, "读取设置");
            Ui.Click(window, "设置");
            Ui.Press(window, "更改位置");
            var dialog = Ui.Dialog("Browse For Folder");
            var tree = Ui.Call(() => Ui.All(dialog).OfType<TreeView>().Single());
            // The user opens Personal (the home folder), then the folder, then "chosen".
            var node = Ui.Call(() => tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "Personal"));
            foreach (string part in new[] { Path.GetFileName(folder), "chosen" }) {
                var parent = node;
                // Child nodes appear only after Expand, so each level is waited for before the
                // next one is looked up.
                Ui.Do(() => parent.Expand());
                Ui.Until(() => parent.Nodes.Cast<TreeNode>().Any(n => n.Text == part), "目录 " + part);
                node = Ui.Call(() => parent.Nodes.Cast<TreeNode>().First(n => n.Text == part));
            }
            Ui.Do(() => tree.SelectedNode = node);
            Ui.Click(dialog, "OK");
            Ui.Until(() => entry.Text == Path.Combine(folder, "chosen"), "新位置");
            // The radio button whose text is "3" sets three files at once.
            Ui.Do(() => Ui.Find<RadioButton>(window, "3").PerformClick());
            // Both changes must reach preferences.json without any explicit save.
            Ui.Until(() => { var saved = DesktopQueueStore.LoadPreferences(Session.Local("preferences.json"));
                return saved.ParallelFiles == 3 && saved.SaveFolder == Path.Combine(folder, "chosen"); }, "写入设置");
            Ui.Press(window, "测网速");
            var speed = Ui.Dialog("网络测速");
            // The speed test is finished once a label shows an estimate for downloading 1 GB.
            Ui.Until(() => Ui.All(speed).OfType<Label>().Any(l => l.Text.Contains("下载 1 GB 约需")), "测速结果");
            Ui.Answer(speed, DialogResult.Cancel);
        } finally { Session.Close(window); }
        // A new window must restore the chosen folder and the three-file option from disk.
        window = session.Open(1);
        try {
            entry = Ui.Get<RoundedEntry>(window, "settingsFolderEntry");
            Ui.Until(() => entry.Text == Path.Combine(folder, "chosen") && Ui.Find<RadioButton>(window, "3").Checked, "恢复设置");
        } finally { Session.Close(window); Directory.Delete(folder, true); }
    }

    [Fact]
    public void AuthorizationShowsTheCardAndLogoutEndsTheSession() {
        var session = new Session(Cloud.Body("a.txt", "a"));
        var window = session.Open(1);
        try {
            Ui.Click(window, "设置");
            Ui.Press(window, "管理授权");
            var dialog = Ui.Dialog("管理授权");
            Assert.Contains(Ui.Call(() => Ui.All(dialog).OfType<Label>().Select(l => l.Text).ToArray()),
                text => text.StartsWith("尾号 " + session.Card.Substring(28).ToUpperInvariant() + " · 到期 "));
            Ui.Click(dialog, "退出当前卡密");
            var login = Ui.Dialog("永乐云 · 卡密登录");
            // After logout the old token is refused by card.me with HTTP 401, so the session
            // really ended on the service side.
            var error = Assert.Throws<CloudError>(() => Cloud.Api("card.me", null, session.Token));
            Assert.Equal(401, error.Status);
            Ui.Answer(login, DialogResult.Cancel);
            Ui.Until(() => window.IsDisposed, "窗口关闭");
        } finally { if (!window.IsDisposed) Session.Close(window); }
    }

    [Fact]
    public void ExpiredCardLocksTheWindowAndAsksForACard() {
        // The card expires shortly after the window opens, so the login dialog appears on its own.
        var session = new Session(Cloud.Body("a.txt", "a"), "expires_in", 4);
        var window = session.Open(1);
        try {
            var login = Ui.Dialog("永乐云 · 卡密登录", 20);
            Assert.Equal("卡密已到期，请续费后重新登录。", Status(window));
            // On expiry the window shows the message and empties the file list.
            Assert.Equal(0, Ui.Call(() => Ui.Get<ListView>(window, "files").Items.Count));
            Ui.Answer(login, DialogResult.Cancel);
            Ui.Until(() => window.IsDisposed, "窗口关闭");
        } finally { if (!window.IsDisposed) Session.Close(window); }
    }

    [Fact]
    public void GuideAndAnnouncementComeFromTheService() {
        var session = new Session(Cloud.Body("a.txt", "a"));
        // Announcements are turned on so the notice dialog appears; the finally block turns them
        // off again.
        AnnouncementService.Suppress = false;
        var auth = session.Auth();
        // The Window is built directly from the session's authorization, not through session.Open.
        var window = Ui.Call(() => { var w = new Window(auth); w.Show(); return w; });
        try {
            var notice = Ui.Dialog("服务公告");
            Assert.Contains(Ui.Call(() => Ui.All(notice).OfType<Label>().Select(l => l.Text).ToArray()), t => t.StartsWith("欢迎使用永乐云。"));
            Ui.Answer(notice, DialogResult.OK);
            // The space loads once the notice has been answered.
            Ui.Until(() => Ui.Get<ListView>(window, "files").Items.Count == 1, "空间");
            Ui.Press(window, "使用指南");
            var guide = Ui.Dialog("使用教程");
            // The guide image loads asynchronously, so the test waits until a picture 640 pixels
            // wide is shown.
            Ui.Until(() => Ui.All(guide).OfType<PictureBox>().Any(p => p.Image != null && p.Image.Width == 640), "教程图片");
            Ui.Answer(guide, DialogResult.OK);
        } finally { AnnouncementService.Suppress = true; Session.Close(window); }
    }
}
