/*
 * Measures download throughput from the cloud origin's speed test endpoint and shows how long 1 GB
 * would take at that rate. Showing the dialog or clicking the start button runs Measure, which
 * runs Sample on a worker thread and formats the speed with Describe. Closing the form cancels the
 * token of a running measurement, and that aborts the web request. Verify checks Describe against
 * known speeds and checks the caption and cancel button.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// Downloads from the service's test node for a few seconds and estimates 1 GB.
internal sealed class NetworkSpeedDialog : Form {
    private readonly Label caption = Theme.Label("测试国内节点，估算下载 1 GB 的时间。", 10, Theme.Muted, false);
    private readonly Label result = Theme.Label("", 11, Theme.Ink, true);
    private readonly ActionButton start = new ActionButton { Text = "重新测速", Primary = true };
    /// <summary>
    /// Non-null only while a measurement runs, so it blocks a second overlapping run and gives the
    /// closing handler something to cancel.
    /// </summary>
    private CancellationTokenSource cancel;

    public NetworkSpeedDialog() {
        Text = "网络测速";
        Icon = Brand.WindowIcon();
        ClientSize = new Size(440, 190);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Theme.Background;
        Font = new Font("Microsoft YaHei UI", 10);
        caption.SetBounds(24, 20, 392, 26);
        result.SetBounds(24, 58, 392, 52);
        start.SetBounds(296, 128, 120, 36);
        var close = new ActionButton { Text = "关闭", DialogResult = DialogResult.Cancel };
        close.SetBounds(166, 128, 120, 36);
        Controls.AddRange(new Control[] { caption, result, start, close });
        CancelButton = close;
        start.Click += async delegate { await Measure(); };
        Shown += async delegate { await Measure(); };
        FormClosing += delegate { var source = cancel; if (source != null) source.Cancel(); };
    }

    private async Task Measure() {
        if (cancel != null) return;
        var source = new CancellationTokenSource();
        cancel = source;
        start.Enabled = false;
        result.ForeColor = Theme.Ink; result.Text = "正在测试节点…";
        try {
            double speed = await Task.Run(() => Sample(source.Token));
            // The form may have been closed and disposed during the await, so controls are only
            // touched while it still exists.
            if (!IsDisposed) result.Text = Describe(speed);
        } catch (OperationCanceledException) {
        } catch (Exception error) {
            // A failure caused by the dialog closing mid-test is not reported as an error.
            if (!IsDisposed && !source.IsCancellationRequested) { result.ForeColor = Color.FromArgb(185, 57, 67); result.Text = "测速失败：" + error.Message; }
        } finally {
            cancel = null;
            source.Dispose();
            if (!IsDisposed) start.Enabled = true;
        }
    }

    private static double Sample(CancellationToken token) {
        var request = (HttpWebRequest)WebRequest.Create(Cloud.Origin + "/speedtest");
        // Both timeouts cap each wait at 15 seconds, so a stalled node fails instead of hanging
        // the worker.
        request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
        // Cancelling the token aborts the request, and GetResponse or Read then throws a
        // WebException.
        using (token.Register(request.Abort)) {
            try {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream()) {
                    var clock = Stopwatch.StartNew();
                    byte[] buffer = new byte[65536];
                    long total = 0; int length;
                    while (clock.Elapsed.TotalSeconds < 3 && (length = stream.Read(buffer, 0, buffer.Length)) > 0) total += length;
                    // Bytes read in about three seconds are divided by the elapsed time, floored
                    // at 1 ms so an instant empty response gives 0 instead of dividing by zero.
                    return total / Math.Max(0.001, clock.Elapsed.TotalSeconds);
                }
            } catch (WebException) when (token.IsCancellationRequested) {
                // Reports the abort as a cancellation, which Measure ignores silently.
                throw new OperationCanceledException(token);
            }
        }
    }

    private static string Describe(double bytesPerSecond) {
        if (bytesPerSecond <= 0) return "节点没有返回数据，无法估算。";
        // For example, 102400 bytes/s gives ceil(10485.76) = 10486 seconds, which is shown as 2
        // hours 54 minutes.
        long seconds = (long)Math.Ceiling(1073741824 / bytesPerSecond);
        string time = seconds < 60 ? seconds + " 秒" : seconds < 3600 ? seconds / 60 + " 分 " + seconds % 60 + " 秒" : seconds / 3600 + " 小时 " + seconds % 3600 / 60 + " 分";
        return "下载速度 " + Cloud.Size(bytesPerSecond) + "/s\n下载 1 GB 约需 " + time;
    }

    public static int Verify() {
        if (Describe(1073741824 / 100.0) != "下载速度 10.24 MB/s\n下载 1 GB 约需 1 分 40 秒" ||
            !Describe(1024 * 100).EndsWith("约需 2 小时 54 分") || !Describe(0).Contains("无法估算"))
            throw new Exception("测速估算错误");
        using (var dialog = new NetworkSpeedDialog())
            if (!dialog.caption.Text.Contains("1 GB") || dialog.CancelButton == null) throw new Exception("测速说明缺失");
        return 2;
    }
}
