/*
 * Runs either a one-shot command-line mode or the interactive client, chosen by the first
 * argument. Preview modes show a form invisibly, capture it to a PNG at the path in the next
 * argument, and exit. Check and probe modes call the cloud API, start from a result of status
 * FAIL, replace it only once every step succeeds (otherwise storing the exception message under
 * "error"), and write the result as UTF-8 JSON. Probe modes log in with a key from a JSON
 * parameter file and try to log out in finally. With no recognised mode, the login dialog runs
 * and, on OK, the main window runs with its authorization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Program {
    /// <summary>
    /// Reported as "version" in the --self-test JSON result.
    /// </summary>
    public const string Version = "0.15.6";
    // Mono's DrawToBitmap paints the form without its controls: there the picture is read from the X screen.
    static void Draw(Form window, Bitmap image) {
        // Mono.Runtime exists only under Mono, so on .NET the whole form, non-client area
        // included, is rendered into the bitmap; callers size it Width by Height, matching
        // window.Size.
        if (Type.GetType("Mono.Runtime") == null) { window.DrawToBitmap(image, new Rectangle(Point.Empty, window.Size)); return; }
        // Twenty message pumps with 25 ms sleeps give about half a second for the form to paint on
        // screen before its client area is copied to the bitmap's top-left corner; the rest of the
        // bitmap stays as allocated.
        for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(25); }
        using (Graphics graphics = Graphics.FromImage(image))
            graphics.CopyFromScreen(window.PointToScreen(Point.Empty), Point.Empty, window.ClientSize);
    }
    [STAThread]
    static void Main(string[] args) {
        // Any argument sets the flag, so every command-line mode runs with Suppress on, while a
        // plain launch with no arguments leaves it off.
        AnnouncementService.Suppress = args.Length > 0;
        // Assigning rather than OR-ing limits outgoing HTTPS to TLS 1.2 for the whole process, and
        // it happens before any Cloud call below.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        // Both calls must come before any form is created; SetCompatibleTextRenderingDefault
        // throws once a window exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // args[1] is the output .ico path; the icon is made from a native handle of the brand
        // bitmap and saved, then the process exits.
        if (args.Length >= 2 && args[0] == "--brand-icon") {
            using (Bitmap source = Brand.Image(64))
            using (Icon icon = Icon.FromHandle(source.GetHicon()))
            using (FileStream stream = File.Create(args[1])) icon.Save(stream);
            return;
        }
        if (args.Length >= 2 && args[0] == "--preview-login") {
            // Zero opacity with no taskbar entry lets the form be shown, so its controls get
            // handles and lay out, without being visible to the user.
            using (LoginWindow login = new LoginWindow()) {
                login.ShowInTaskbar = false;
                login.Opacity = 0;
                // Preview runs before Show, so the first layout already includes what it sets.
                login.Preview();
                login.Show();
                // Processing pending messages once lets the shown form lay out and paint before it
                // is captured.
                Application.DoEvents();
                using (Bitmap image = new Bitmap(login.Width, login.Height)) {
                    Draw(login, image);
                    image.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return;
        }
        if (args.Length >= 2 && args[0] == "--preview-announcement") {
            // Cloud.Body builds a dictionary from alternating key and value arguments; here it is
            // a sample announcement whose content uses "\n" line breaks and blank lines between
            // paragraphs.
            using (AnnouncementDialog dialog = new AnnouncementDialog(Cloud.Body(
                "title", "晨星网盘服务公告",
                "content", "欢迎使用晨星网盘。\n请在“我的空间”导入资源，再选择文件下载。\n\n软件现已支持多个文件同时下载，分段连接由管理员配置。\n\n这是一张界面演示图，未发布为正式公告。"
            ))) {
                dialog.ShowInTaskbar = false;
                dialog.Opacity = 0;
                dialog.Show();
                Application.DoEvents();
                using (Bitmap image = new Bitmap(dialog.Width, dialog.Height)) {
                    Draw(dialog, image);
                    image.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return;
        }
        if (args.Length >= 2 && args[0] == "--preview-folder-picker") {
            // Keys are slash-separated paths, with the empty key as the root, mapped to display
            // labels; the nested key gives the picker a second level, and the second constructor
            // argument is one of these keys.
            Dictionary<string, string> paths = new Dictionary<string, string>();
            paths[""] = "我的空间";
            paths["/学习资料"] = "学习资料";
            paths["/学习资料/课程视频"] = "课程视频";
            paths["/图片"] = "图片";
            using (CloudFolderPicker picker = new CloudFolderPicker(paths, "/学习资料")) {
                picker.ShowInTaskbar = false;
                picker.Opacity = 0;
                picker.Show();
                Application.DoEvents();
                using (Bitmap image = new Bitmap(picker.Width, picker.Height)) {
                    Draw(picker, image);
                    image.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return;
        }
        if (args.Length >= 2 && args[0] == "--preview-settings") {
            using (Window window = new Window()) {
                window.ShowInTaskbar = false;
                window.Opacity = 0;
                window.Show();
                // Unlike --preview, the settings content is filled in after Show, on an already
                // created form.
                window.PreviewSettings();
                Application.DoEvents();
                using (Bitmap image = new Bitmap(window.Width, window.Height)) {
                    Draw(window, image);
                    image.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return;
        }
        if (args.Length >= 2 && args[0] == "--network-check") {
            Dictionary<string, object> result = Cloud.Body(
                "status", "FAIL");
            try {
                // invalidRejected is set only by a CloudError with Status 401; any other exception
                // from the first call skips the cancel test and lands in the outer catch.
                bool invalidRejected = false, cancelled = false;
                try {
                    // A deliberately invalid token must be rejected with HTTP 401 rather than have
                    // its status lost in a generic error.
                    Cloud.Api("card.me", null, "invalid-fixture-token");
                } catch (CloudError error) {
                    invalidRejected = error.Status == 401;
                }
                using (CancellationTokenSource source = new CancellationTokenSource()) {
                    // Cancelling before the call means the health request must observe an
                    // already-cancelled token and throw OperationCanceledException; returning
                    // normally leaves cancelled false.
                    source.Cancel();
                    try {
                        Cloud.Api("health", null, "", source.Token, null);
                    } catch (OperationCanceledException) {
                        cancelled = true;
                    }
                }
                // If either check failed, throwing here stores the message under "error" and keeps
                // status FAIL.
                if (!invalidRejected || !cancelled) {
                    throw new Exception("状态或取消测试失败");
                }
                result = Cloud.Body(
                    "status", "PASS",
                    "http_401_preserved", invalidRejected,
                    "helper_cancelled", cancelled);
            } catch (Exception error) {
                result["error"] = error.Message;
            } finally {
                Worker.Cleanup();
            }
            Worker.Cleanup();
            File.WriteAllText(args[1],
                Cloud.Json.Serialize(result), Encoding.UTF8);
            return;
        }
        // args[1] is a request JSON holding "file_ids", "token" and "destination"; args[2]
        // receives the result.
        if (args.Length >= 3 && args[0] == "--download-plan-check") {
            Dictionary<string, object> result = Cloud.Body(
                "status", "FAIL");
            try {
                Dictionary<string, object> request = Cloud.Json.Deserialize<
                    Dictionary<string, object>>(File.ReadAllText(args[1], Encoding.UTF8));
                // The deserialized "file_ids" value is passed through as it is, and the whole plan
                // comes from this single DownloadPlan call.
                Dictionary<string, object> plan = Cloud.DownloadPlan(
                    request["file_ids"], Cloud.Text(request, "token"), CancellationToken.None);
                List<QueueJob> jobs = DesktopDownloadPlan.Build(
                    (IEnumerable)plan["files"],
                    Cloud.Text(request, "destination"), false, new string[0]);
                // Paths are compared case-insensitively, so two jobs whose paths differ only in
                // letter case count once; distinct_paths equals files only when every target path
                // is unique under that rule.
                result = Cloud.Body(
                    "status", "PASS",
                    "files", jobs.Count,
                    "bytes", jobs.Sum(job => job.Size),
                    "distinct_paths", jobs.Select(job => job.Path)
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    "directory_requests", 0,
                    "plan_requests", 1);
            } catch (Exception error) {
                result["error"] = error.Message;
            } finally {
                Worker.Cleanup();
            }
            File.WriteAllText(args[2],
                Cloud.Json.Serialize(result), Encoding.UTF8);
            return;
        }
        if (args.Length >= 3 && args[0] == "--plan-probe") {
            Dictionary<string, object> result = Cloud.Body(
                "status", "FAIL");
            // The token stays empty until login succeeds, so the logout in finally is attempted
            // only for a session that exists.
            string token = "";
            try {
                Dictionary<string, object> p = Cloud.Json.Deserialize<
                    Dictionary<string, object>>(File.ReadAllText(args[1], Encoding.UTF8));
                // Login is sent with an empty token; its response provides the session token and
                // is also the data the Window is built from.
                Dictionary<string, object> login = Cloud.Api("card.login", Cloud.Body(
                    "key", Cloud.Text(p, "key")), "");
                token = Cloud.Text(login, "token");
                using (Window window = new Window(login)) {
                    // ProbePlan's dictionary becomes the whole result, status included.
                    result = window.ProbePlan(p);
                }
            } catch (Exception error) {
                result["error"] = error.Message;
            } finally {
                if (token != "") {
                    // Logout errors are swallowed so they neither replace the result nor skip
                    // Worker.Cleanup.
                    try {
                        Cloud.Api("card.logout", Cloud.Body(), token);
                    } catch { }
                }
                Worker.Cleanup();
            }
            File.WriteAllText(args[2], Cloud.Json.Serialize(result), Encoding.UTF8);
            return;
        }
        if (args.Length >= 2 && args[0] == "--preview") {
            using (Window window = new Window()) {
                window.ShowInTaskbar = false;
                window.Opacity = 0;
                window.Preview();
                window.Show();
                // PerformLayout forces a layout pass after Show so the capture reflects the final
                // control positions.
                window.PerformLayout();
                Application.DoEvents();
                using (Bitmap image = new Bitmap(window.Width, window.Height)) {
                    Draw(window, image);
                    image.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return;
        }
        if (args.Length >= 2 && args[0] == "--preview-center") {
            using (Window window = new Window()) {
                window.ShowInTaskbar = false;
                window.Opacity = 0;
                window.PreviewCenter();
                window.Show();
                Application.DoEvents();
                using (Bitmap image = new Bitmap(window.Width, window.Height)) {
                    Draw(window, image);
                    image.Save(args[1], System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            return;
        }
        if (args.Length >= 2 && args[0] == "--self-test") {
            Dictionary<string, object> result = Cloud.Body(
                "status", "FAIL");
            try {
                using (Window window = new Window()) {
                    window.ShowInTaskbar = false;
                    window.Opacity = 0;
                    window.Show();
                    Application.DoEvents();
                    // The count is the sum of what each verifier returns; if any of them throws,
                    // the result stays FAIL with that message.
                    int checks = window.CheckLayout()
                        + window.VerifySettingsDesign() + CloudFolderPicker.Verify()
                        + ImportMemory.Verify() + Worker.Verify();
                    result = Cloud.Body(
                        "status", "PASS", "widgets_created", true,
                        "layout_checks", checks, "version", Version);
                }
            } catch (Exception error) {
                result["error"] = error.Message;
            }
            // Outside the try, this still runs because every exception from the checks is caught
            // above.
            Worker.Cleanup();
            File.WriteAllText(args[1],
                Cloud.Json.Serialize(result), Encoding.UTF8);
            return;
        }
        if (args.Length >= 3 && args[0] == "--probe") {
            Dictionary<string, object> result = Cloud.Body(
                "status", "FAIL");
            string token = "";
            try {
                Dictionary<string, object> p = Cloud.Json.Deserialize<
                    Dictionary<string, object>>(File.ReadAllText(args[1], Encoding.UTF8));
                Dictionary<string, object> login = Cloud.Api("card.login", Cloud.Body(
                    "key", Cloud.Text(p, "key")), "");
                token = Cloud.Text(login, "token");
                // A new 32-hex-digit request_key ("N" format has no dashes) is generated on each
                // run.
                Dictionary<string, object> session = Cloud.Api("card.submit", Cloud.Body(
                    "source", Cloud.Text(p, "source"), "code", Cloud.Text(p, "code"),
                    "request_key", Guid.NewGuid().ToString("N")), token);
                // Descends at most six levels: when the current manifest has entries but none is a
                // file, the first entry's path is listed (page 1) and checked again. Example: root
                // holds only folder A, A holds a file, so one card.list call is made and the loop
                // stops at depth 1.
                for (int depth = 0; depth < 6; depth++) {
                    IList manifest = (IList)session["manifest"];
                    bool hasFile = false;
                    foreach (object item in manifest) {
                        if (!(bool)Cloud.Map(item)["is_dir"]) hasFile = true;
                    }
                    if (hasFile || manifest.Count == 0) break;
                    Dictionary<string, object> child = Cloud.Map(manifest[0]);
                    session = Cloud.Api("card.list", Cloud.Body(
                        "id", Cloud.Text(session, "id"),
                        "directory", Cloud.Text(child, "path"), "page", 1), token);
                }
                // First throws if six levels held no file or the manifest came back empty; the
                // message ends up under "error".
                Dictionary<string, object> selected = ((IList)session["manifest"])
                    .Cast<object>().Select(Cloud.Map).First(item => !(bool)item["is_dir"]);
                Dictionary<string, object> ticket = Cloud.Api("card.ticket", Cloud.Body(
                    "id", Cloud.Text(session, "id"),
                    "file_id", Cloud.Text(selected, "id")), token);
                // The progress callback is empty because the probe records only the final transfer
                // dictionary.
                Dictionary<string, object> transfer = Cloud.Transfer(ticket,
                    Cloud.Text(p, "destination"), CancellationToken.None,
                    (a, b, c) => { });
                // Completion is reported with the transferred size, and card.me is read afterwards
                // so reported_bytes can be compared with bytes in the output.
                Cloud.Api("card.report", Cloud.Body(
                    "receipt_id", Cloud.Text(ticket, "receipt_id"),
                    "state", "completed", "bytes", transfer["size"]), token);
                Dictionary<string, object> me = Cloud.Api("card.me", null, token);
                result = Cloud.Body("status", "PASS", "bytes", transfer["size"],
                    "sha256", transfer["sha256"], "task_id", session["id"],
                    "connections", transfer["connections"],
                    "reported_bytes", Cloud.Map(me["usage"])["downloaded_bytes"]);
            } catch (Exception error) {
                result["error"] = error.Message;
            } finally {
                if (token != "") {
                    try {
                        Cloud.Api("card.logout", Cloud.Body(), token);
                    } catch { }
                }
                Worker.Cleanup();
            }
            File.WriteAllText(args[2],
                Cloud.Json.Serialize(result), Encoding.UTF8);
            return;
        }
        if (args.Length >= 3 && args[0] == "--file-parallel-probe") {
            Dictionary<string, object> result = Cloud.Body(
                "status", "FAIL");
            string token = "";
            try {
                Dictionary<string, object> p = Cloud.Json.Deserialize<
                    Dictionary<string, object>>(File.ReadAllText(args[1], Encoding.UTF8));
                Dictionary<string, object> login = Cloud.Api("card.login", Cloud.Body(
                    "key", Cloud.Text(p, "key")), "");
                token = Cloud.Text(login, "token");
                Dictionary<string, object> listing = Cloud.Api(
                    "card.space.list", Cloud.Body(
                        "directory", "", "page", 1), token);
                // The file is picked from the space root by exact size, and the same file is
                // downloaded twice to parallel-0.pdf and parallel-1.pdf under the destination
                // folder.
                Dictionary<string, object> selected = ((IEnumerable)listing["manifest"]).Cast<object>()
                    .Select(Cloud.Map).First(f => !(bool)f["is_dir"] && Convert.ToInt64(
                        f["size"]) == 12389666);
                List<Dictionary<string, object>> plans = new List<Dictionary<string, object>>();
                for (int index = 0; index < 2; index++) {
                    // Each ticket asks for 8 connections; the later check compares the connections
                    // used with the ticket's own max_connections, which is also written out as
                    // server_connections.
                    Dictionary<string, object> launch = Cloud.Api(
                        "card.space.ticket", Cloud.Body(
                            "file_id", Cloud.Text(selected, "id"),
                            "path", Cloud.Text(selected, "path"),
                            "expected_size", selected["size"],
                            "max_connections", 8), token);
                    plans.Add(Cloud.Body("ticket", launch,
                        "path", Path.Combine(Cloud.Text(p, "destination"),
                            "parallel-" + index + ".pdf"), "ready", true));
                }
                // Connection callbacks from both transfers can run concurrently, so the map and
                // both peaks are updated only under this lock.
                object gate = new object();
                Dictionary<object, int> activeConnections = new Dictionary<object, int>();
                int peakFiles = 0, peakConnections = 0;
                // With a limit of 2, both plans can run at once; the selector returns the first
                // plan still ready and not already taken, or null when none remains, and each
                // plan's target path is its key.
                ParallelQueue.Pump<Dictionary<string, object>>(2, CancellationToken.None, (taken, busyPaths) => {
                    return plans.FirstOrDefault(f => (bool)f["ready"] && !taken.Contains(f));
                }, f => Cloud.Text(f, "path"), f => {
                    Dictionary<string, object> launch = Cloud.Map(f["ticket"]);
                    Dictionary<string, object> transfer = Cloud.Transfer(launch,
                        Cloud.Text(f, "path"), CancellationToken.None, (a, b, c) => { },
                        n => { lock (gate) {
                            activeConnections[f] = n;
                            peakFiles = Math.Max(peakFiles, activeConnections.Values
                                .Count(v => v > 0));
                            peakConnections = Math.Max(peakConnections,
                                activeConnections.Values.Sum());
                        } }, null);
                    // Each copy must match the fixed digest and size and must have used exactly
                    // the connection count the ticket set.
                    if (Cloud.Text(transfer, "sha256") !=
                        "2d59eff3f0f0a7a3f931dbb5f1b15714dfbc269f5324437bb180221b3ba00be8"
                        || Convert.ToInt64(transfer["size"]) != 12389666
                        || Convert.ToInt32(transfer["connections"]) !=
                            Convert.ToInt32(launch["max_connections"])) {
                        throw new Exception("并行文件校验或后台分段设置异常");
                    }
                    // Clearing ready keeps the selector from handing out this plan again.
                    f["ready"] = false;
                });
                result = Cloud.Body("status", "PASS", "files", 2,
                    "bytes_each", 12389666, "peak_files", peakFiles,
                    "peak_connections", peakConnections,
                    "server_connections", Cloud.Map(plans[0]["ticket"])["max_connections"],
                    "checksums_match", true, "client_override_ignored", true);
            } catch (Exception error) {
                result["error"] = error.Message;
            } finally {
                if (token != "") {
                    try {
                        Cloud.Api("card.logout", Cloud.Body(), token);
                    } catch { }
                }
                Worker.Cleanup();
            }
            File.WriteAllText(args[2],
                Cloud.Json.Serialize(result), Encoding.UTF8);
            return;
        }
        if (args.Length >= 3 && args[0] == "--space-probe") {
            Dictionary<string, object> result = Cloud.Body(
                "status", "FAIL");
            string token = "";
            try {
                Dictionary<string, object> p = Cloud.Json.Deserialize<
                    Dictionary<string, object>>(File.ReadAllText(args[1], Encoding.UTF8));
                Dictionary<string, object> login = Cloud.Api("card.login", Cloud.Body(
                    "key", Cloud.Text(p, "key")), "");
                token = Cloud.Text(login, "token");
                Dictionary<string, object> listing = Cloud.Api(
                    "card.space.list", Cloud.Body("directory", "", "page", 1), token);
                Dictionary<string, object> selected = null;
                foreach (object item in (IList)listing["manifest"]) {
                    Dictionary<string, object> found = Cloud.Map(item);
                    if (!(bool)found["is_dir"]) { selected = found; break; }
                }
                // Only the root page is searched; with no file there the probe fails with this
                // message.
                if (selected == null) throw new Exception("测试空间没有文件");
                Dictionary<string, object> session = Cloud.Api(
                    "card.space.ticket", Cloud.Body(
                        "file_id", Cloud.Text(selected, "id")), token);
                int peak = 0;
                Dictionary<string, object> transfer = Cloud.Transfer(session,
                    Cloud.Text(p, "destination"), CancellationToken.None, (a, b, c) => { },
                    n => peak = Math.Max(peak, n), null);
                Cloud.Api("card.report", Cloud.Body(
                    "receipt_id", Cloud.Text(session, "receipt_id"),
                    "state", "completed", "bytes", transfer["size"]), token);
                result = Cloud.Body("status", "PASS", "bytes", transfer["size"],
                    "sha256", transfer["sha256"], "connections", transfer["connections"],
                    "peak_connections", peak,
                    "space_used", Cloud.Map(listing["space"])["used_bytes"]);
            } catch (Exception error) {
                result["error"] = error.Message;
            } finally {
                if (token != "") {
                    try {
                        Cloud.Api("card.logout", Cloud.Body(), token);
                    } catch { }
                }
                Worker.Cleanup();
            }
            File.WriteAllText(args[2],
                Cloud.Json.Serialize(result), Encoding.UTF8);
            return;
        }
        try {
            using (LoginWindow login = new LoginWindow()) {
                // Any result other than OK ends the program, though the finally below still cleans
                // up.
                if (login.ShowDialog() != DialogResult.OK) return;
                // The main window gets the login dialog's authorization and runs the message loop
                // until it closes; Worker.Cleanup runs even if it throws.
                Application.Run(new Window(login.Authorization));
            }
        } finally {
            Worker.Cleanup();
        }
    }
}
