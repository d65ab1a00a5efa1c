/*
 * End-to-end tests that start RalneNex.exe under mono with a command-line mode and read back what
 * it writes: PNG screenshots, an icon, or JSON result files. Other tests drive the login window
 * in-process through the Ui helpers. The process-based tests pass all input and output through
 * temp files, and Result parses the JSON that each mode writes. AnnouncementService.Suppress and
 * CardMemory are process-wide, so the login test sets them and restores them in its finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class ProgramTests {
    /// <summary>
    /// Exact refusal text the service gives for the test card. Both the login feedback label and
    /// the probe results must match it character for character.
    /// </summary>
    const string Refusal = "卡密验证未通过：此卡密不存在或已停用。";

    /// <summary>
    /// The GUID (formatted "N", so with no dashes) gives each call its own path. Loops that run
    /// several modes therefore never read an image or result left by an earlier run.
    /// </summary>
    static string Temp(string name) { return Path.Combine(Path.GetTempPath(), "yl-" + Guid.NewGuid().ToString("N") + "-" + name); }

    // mono RalneNex.exe with the arguments, on the display of the tests.
    static void Run(params string[] args) {
        // Each argument is wrapped in double quotes, so a temp path containing spaces reaches the
        // program as a single argument. Quotes inside an argument are not escaped.
        var start = new ProcessStartInfo("mono", "\"" + typeof(Window).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        // WaitForExit takes milliseconds, so the program gets three minutes. The exit code is not
        // checked: each test judges the run only by the file it writes.
        using (var process = Process.Start(start)) Assert.True(process.WaitForExit(180000), "超时：" + args[0]);
    }

    /// <summary>
    /// Reads the JSON as UTF-8 and turns the top-level object into a dictionary, so callers can use
    /// Cloud.Text or the indexer on it.
    /// </summary>
    static Dictionary<string, object> Result(string path) { return Cloud.Map(Cloud.Json.DeserializeObject(File.ReadAllText(path, Encoding.UTF8))); }

    [Fact]
    public void LoginRefusesEveryCardShowsRenewalAndRemembersTheCard() {
        // Turns announcements back on and clears the remembered card, so the login window starts
        // with an empty key field.
        AnnouncementService.Suppress = false;
        CardMemory.Save("");
        var login = Ui.Call(() => { var w = new LoginWindow(); w.Show(); return w; });
        try {
            var feedback = Ui.Get<Label>(login, "feedback");
            // Waiting for the footer label makes sure the window is fully built before buttons are
            // clicked.
            Ui.Until(() => Ui.All(login).OfType<Label>().Any(l => l.Text == "永乐云 · 卡密问题请联系服务方"), "页脚");
            Ui.Click(login, "进入下载服务");
            // With the key field empty, the window asks for a card and sets no authorization.
            Assert.Equal("请输入时间卡卡密。", Ui.Call(() => feedback.Text));
            Ui.Do(() => Ui.Get<TextBox>(login, "key").Text = "YL-TEST-0001");
            Ui.Click(login, "进入下载服务");
            // A key the service rejects brings up the renewal dialog. Once it is answered, the
            // feedback shows the refusal and Authorization stays null.
            Ui.Answer(Ui.Dialog("联系续费"), DialogResult.OK);
            Assert.Equal(Refusal, Ui.Call(() => feedback.Text));
            Assert.Null(Ui.Call(() => login.Authorization));
            Session.Close(login);
            login = Ui.Call(() => { var w = new LoginWindow(); w.Show(); return w; });
            // The new window either has the remembered key filled in, or has already tried it and
            // shown the refusal. That is why the renewal dialog must be answered once more.
            Ui.Until(() => Ui.Get<TextBox>(login, "key").Text == "YL-TEST-0001" || Ui.Get<Label>(login, "feedback").Text == Refusal, "记住的卡密");
            Ui.Answer(Ui.Dialog("联系续费"), DialogResult.OK);
        } finally {
            // Puts back the global defaults the other tests rely on, even when an assertion fails.
            AnnouncementService.Suppress = true;
            Session.Close(login);
            CardMemory.Save("");
        }
    }

    [Fact]
    public void PreviewsAndTheIconShowTheWindowsAsBuilt() {
        foreach (string mode in new[] { "--preview-login", "--preview-announcement", "--preview-folder-picker", "--preview-settings", "--preview", "--preview-center" }) {
            string path = Temp("preview.png");
            Run(mode, path);
            using (var image = new Bitmap(path)) {
                var colours = new HashSet<int>();
                // Samples every third pixel in each direction to keep GetPixel calls few. More
                // than 40 distinct ARGB values means the window was actually painted.
                for (int x = 0; x < image.Width; x += 3) for (int y = 0; y < image.Height; y += 3) colours.Add(image.GetPixel(x, y).ToArgb());
                Assert.True(colours.Count > 40, mode + " 画面空白");
            }
        }
        string icon = Temp("brand.ico");
        Run("--brand-icon", icon);
        // The written icon must load, and its first image must be 64 pixels wide.
        using (var stream = File.OpenRead(icon)) using (var loaded = new Icon(stream)) Assert.Equal(64, loaded.Width);
    }

    [Fact]
    public void SelfTestPasses() {
        string path = Temp("self.json");
        Run("--self-test", path);
        Assert.Equal("PASS", Cloud.Text(Result(path), "status"));
    }

    [Fact]
    public void NetworkCheckKeepsThe401AndCancels() {
        string path = Temp("network.json");
        Run("--network-check", path);
        var result = Result(path);
        Assert.Equal("PASS", Cloud.Text(result, "status"));
        Assert.True((bool)result["http_401_preserved"]);
    }

    [Fact]
    public void DownloadPlanCheckCountsThePlannedFiles() {
        // The fake space holds three files of 3, 1000 and 20 bytes under one folder. The plan must
        // therefore count 3 files and 3 + 1000 + 20 = 1023 bytes.
        var session = new Session(Cloud.Body("课程/a.txt", "aaa", "课程/子/b.txt", 1000, "课程/子/c.txt", 20));
        var listing = Cloud.Api("card.space.list", Cloud.Body("directory", "", "page", 1), session.Token);
        // The folder is the only entry at the root, so the first manifest item is the folder.
        // Planning that one id has to expand it recursively.
        string id = Cloud.Text(Cloud.Map(((IList)listing["manifest"])[0]), "id");
        string input = Temp("plan.json"), output = Temp("plan-result.json");
        File.WriteAllText(input, Cloud.Json.Serialize(Cloud.Body("file_ids", new[] { id }, "token", session.Token, "destination", Temp("target"))));
        Run("--download-plan-check", input, output);
        var result = Result(output);
        Assert.Equal("PASS", Cloud.Text(result, "status"));
        Assert.Equal(3, Convert.ToInt32(result["files"]));
        Assert.Equal(1023, Convert.ToInt64(result["bytes"]));
    }

    [Fact]
    public void ProbesStopAtTheLicenceCheck() {
        string input = Temp("probe.json");
        // This is the same card the login test shows being refused. Each probe mode must stop with
        // FAIL and report the same refusal text.
        File.WriteAllText(input, Cloud.Json.Serialize(Cloud.Body("key", "YL-TEST-0001", "destination", Temp("probe"))));
        foreach (string mode in new[] { "--probe", "--plan-probe", "--space-probe", "--file-parallel-probe" }) {
            string output = Temp("probe-result.json");
            Run(mode, input, output);
            var result = Result(output);
            Assert.Equal("FAIL", Cloud.Text(result, "status"));
            Assert.Equal(Refusal, Cloud.Text(result, "error"));
        }
    }
}
