using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// One UI thread for every window of the tests, as the program has one.
static class Ui {
    static readonly Control marshal = Start();

    static Control Start() {
        Control created = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() => {
            var control = new Control();
            control.CreateControl();
            created = control;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return created;
    }

    public static T Call<T>(Func<T> fn) { return (T)marshal.Invoke(fn); }
    public static void Do(Action fn) { marshal.Invoke(fn); }
    // For what opens a modal dialog: the call returns while the dialog runs.
    public static void Post(Action fn) { marshal.BeginInvoke(fn); }

    public static void Until(Func<bool> done, string what, int seconds = 30) {
        var clock = Stopwatch.StartNew();
        while (!Call(done)) {
            if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("等待超时：" + what);
            Thread.Sleep(100);
        }
    }

    public static Form Dialog(string title, int seconds = 30) {
        Form found = null;
        Until(() => (found = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text == title && f.Visible && f.Modal)) != null, "对话框 " + title, seconds);
        return found;
    }

    public static IEnumerable<Control> All(Control root) {
        foreach (Control child in root.Controls) {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }

    public static T Find<T>(Control root, string text) where T : Control {
        return Call(() => All(root).OfType<T>().Where(c => c.Text == text).OrderByDescending(c => c.Visible).First());
    }

    public static void Click(Control root, string text) {
        var button = Find<ButtonBase>(root, text);
        Do(() => ((Button)button).PerformClick());
    }

    // Clicks a button whose handler opens a modal dialog.
    public static void Press(Control root, string text) {
        var button = Find<Button>(root, text);
        Post(() => button.PerformClick());
    }

    // Raises an event of a control as the user's mouse or keyboard does, e.g. OnDoubleClick.
    public static void Raise(Control control, string method, EventArgs args) {
        Do(() => control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { args }));
    }

    public static void Answer(Form dialog, DialogResult result) { Do(() => dialog.DialogResult = result); }

    public static T Get<T>(object owner, string name) {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
    }
}

// A session set on the service stand-in of stubs/ by the test itself, behind the licence.
sealed class Session {
    public readonly string Token = Guid.NewGuid().ToString("N"), Card = Guid.NewGuid().ToString("N"), Root;

    // options: the stand-in's session settings, e.g. "page_size", 2, "expires_in", 5, "max_connections", 3, "throttle", bytes/s.
    public Session(object files, params object[] options) {
        var body = Cloud.Body(options);
        body["token"] = Token; body["card_id"] = Card; body["files"] = files;
        Root = Cloud.Text(Control("session", body), "root");
    }

    public static Dictionary<string, object> Control(string action, Dictionary<string, object> body) {
        var request = (HttpWebRequest)WebRequest.Create(Cloud.Origin + "/_stub/" + action);
        request.Method = "POST";
        byte[] data = Encoding.UTF8.GetBytes(Cloud.Json.Serialize(body));
        using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
        using (var response = request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream())) return Cloud.Map(Cloud.Json.DeserializeObject(reader.ReadToEnd()));
    }

    public Dictionary<string, object> State() { return Control("state", Cloud.Body("card_id", Card)); }

    // What LoginWindow hands Program after card.login, built from card.me of this session.
    public Dictionary<string, object> Auth() {
        var me = Cloud.Api("card.me", null, Token);
        me["token"] = Token;
        return me;
    }

    public Window Open() {
        AnnouncementService.Suppress = true;
        var auth = Auth();
        return Ui.Call(() => { var window = new Window(auth); window.Show(); return window; });
    }

    // Dialogs a failed test left open are cancelled first, so that its own error shows.
    // The window with its space listed, and the settings' download folder where one is given.
    public Window Open(int rows, string folder = null) {
        var window = Open();
        Ui.Until(() => Ui.Get<ListView>(window, "files").Items.Count == rows &&
            (folder == null || Ui.Get<RoundedEntry>(window, "settingsFolderEntry").Text == folder), "空间与设置");
        return window;
    }

    // A new download folder and 同时下载文件数, kept as the settings keep them.
    public static string Downloads(int parallel) {
        var folder = Path.Combine(Path.GetTempPath(), "yl-downloads-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        DesktopQueueStore.SavePreferences(Local("preferences.json"), new DesktopPreferencesSnapshot { SaveFolder = folder, ParallelFiles = parallel });
        return folder;
    }

    public static void Check(Window window, params string[] names) {
        Ui.Do(() => { foreach (ListViewItem item in Ui.Get<ListView>(window, "files").Items) item.Checked = names.Contains(item.Text); });
    }

    // Ticks the names and 下载所选: one file goes through the save dialog, more through the folder dialog.
    public static void Download(Window window, params string[] names) {
        Check(window, names);
        bool single = names.Length == 1 && Ui.Call(() => Ui.Get<ListView>(window, "files").Items.Cast<ListViewItem>()
            .Any(i => i.Text == names[0] && !(bool)Cloud.Map(i.Tag)["is_dir"]));
        Ui.Press(window, "下载所选");
        if (single) Ui.Click(Ui.Dialog("Save As"), "Save"); else Ui.Click(Ui.Dialog("Browse For Folder"), "OK");
    }

    // The 进度 and 状态 columns of the task rows as the window draws them, e.g. "100% 已完成".
    public static string[] Rows(Window window) {
        return Ui.Call(() => {
            var jobs = Ui.Get<ListView>(window, "jobs");
            return Enumerable.Range(0, jobs.VirtualListSize).Select(i => jobs.Items[i].SubItems[3].Text + " " + jobs.Items[i].SubItems[6].Text).ToArray();
        });
    }

    public static void Close(Form window) {
        Ui.Do(() => { foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray()) dialog.DialogResult = DialogResult.Cancel; });
        // Mono ignores a Close while a modal dialog is still the active form, as one just answered can be for a moment.
        Ui.Until(() => { if (!window.IsDisposed) window.Close(); return window.IsDisposed; }, "窗口关闭");
    }

    public static string Local(string file) {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalneNex", file);
    }
}
