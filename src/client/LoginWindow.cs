/*
 * Modal dialog that checks a card key with the cloud service and, on success, puts the service
 * reply in Authorization and closes with DialogResult.OK. When the dialog is first shown it loads
 * a saved key in the background and submits it automatically, unless the user has already typed,
 * closed the window or started a login. The running, closed and inputChanged flags coordinate that
 * autofill with the enter button and with closing. loginCancel lets FormClosing cancel a request
 * that is still running, so closing is never blocked while the request finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class LoginWindow : Form {
    /// <summary>
    /// Only assigned after a successful login, just before the dialog closes with OK.
    /// </summary>
    public Dictionary<string, object> Authorization;
    private readonly TextBox key = new TextBox();
    private readonly Label feedback = Theme.Label("首次成功验证开始计时。", 9.0F, Theme.Muted, false);
    private readonly ActionButton enter = new ActionButton { Text = "进入工作台", Primary = true };
    private bool running;
    private bool closed;
    private bool inputChanged;
    /// <summary>
    /// Holds the source for the request in flight, and is null when no request is running.
    /// </summary>
    private CancellationTokenSource loginCancel;

    public LoginWindow() {
        Text = "永乐云 · 卡密登录";
        Icon = Brand.WindowIcon();
        ClientSize = new Size(448, 570);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(448, 355);
        BackColor = Theme.Background;
        Label title = Theme.Label("卡密登录", 22F, Theme.Ink, true);
        title.SetBounds(32, 28, 384, 40); Controls.Add(title);
        Label subtitle = Theme.Label("输入你的卡密，进入个人云空间。", 10F, Theme.Muted, false);
        subtitle.SetBounds(32, 80, 384, 29); Controls.Add(subtitle);
        RoundedEntry shell = new RoundedEntry();
        shell.SetBounds(32, 126, 384, 42); Controls.Add(shell);
        key.BorderStyle = BorderStyle.None;
        key.UseSystemPasswordChar = true;
        key.MaxLength = 100;
        key.SetBounds(12, 11, 355, 23);
        // The shell's own input box is hidden and this key box is placed inside it instead, at
        // coordinates relative to the shell.
        shell.Input.Visible = false;
        shell.Controls.Add(key);
        key.TextChanged += (s, e) => inputChanged = true;
        CheckBox show = new CheckBox { Text = "显示卡密", AutoSize = true };
        show.SetBounds(32, 183, 125, 25);
        show.CheckedChanged += (s, e) => key.UseSystemPasswordChar = !show.Checked;
        Controls.Add(show);
        enter.Text = "进入下载服务"; enter.SetBounds(32, 225, 384, 42); Controls.Add(enter);
        feedback.SetBounds(32, 284, 384, 48); feedback.TextAlign = ContentAlignment.TopCenter; Controls.Add(feedback);
        Label footer = Theme.Label("", 9F, Theme.Muted, false);
        footer.SetBounds(32, 345, 384, 70);
        footer.TextAlign = ContentAlignment.TopCenter;
        Controls.Add(footer);
        // This is the last ClientSize assignment, so this size is the one used; the footer at y
        // 345 with height 70 ends at 415, inside the 430 height.
        ClientSize = new Size(448, 430);
        Shown += async (s, e) => {
            if (AnnouncementService.Suppress) return;
            ClientSupport.Footer(footer);
            Task<string> saved = Task.Run(() => CardMemory.Load());
            var value = await saved;
            // These are checked again after the await, because during the load the user may have
            // typed, closed the dialog or started a login.
            if (closed || IsDisposed || inputChanged || running) return;
            key.Text = value;
            if (key.Text != "") await ValidateCard();
        };
        AcceptButton = enter;
        enter.Click += async (s, e) => await ValidateCard();
        FormClosing += (s, e) => {
            closed = true;
            CancellationTokenSource source = loginCancel;
            // Cancel runs on a pool thread, and ObjectDisposedException is caught because the
            // finally block in ValidateCard may already have disposed the source.
            if (source != null) Task.Run(() => { try { source.Cancel(); } catch (ObjectDisposedException) { } });
        };
    }

    private async Task ValidateCard() {
        if (running || closed) return;
        string value = key.Text.Trim();
        if (value == "") { feedback.Text = "请输入时间卡卡密。"; return; }
        running = true;
        var source = new CancellationTokenSource();
        loginCancel = source;
        enter.Enabled = false; key.Enabled = false;
        feedback.ForeColor = Theme.Muted; feedback.Text = "正在验证授权…";
        try {
            // The token is checked first, so a close that happens before the task starts skips
            // both saving the key and the request; the key is saved before the call, so it is kept
            // even when validation fails.
            Func<Dictionary<string, object>> request = delegate {
                CancellationToken token = source.Token;
                token.ThrowIfCancellationRequested();
                CardMemory.Save(value);
                return Cloud.Api("card.login", Cloud.Body("key", value), "", source.Token, null);
            };
            Task<Dictionary<string, object>> background = Task.Run(request);
            var result = await background;
            // A reply that arrives after closing or cancellation is dropped and Authorization
            // stays unset.
            if (closed || IsDisposed || source.IsCancellationRequested) return;
            key.Clear();
            Authorization = result;
            running = false;
            DialogResult = DialogResult.OK;
            Close();
        } catch (OperationCanceledException) {
        } catch (Exception exception) {
            if (closed || IsDisposed) return;
            feedback.ForeColor = Color.FromArgb(190, 68, 78); feedback.Text = exception.Message;
            // Messages that mention expiry or deactivation also open the support dialog on its
            // renewal topic.
            if (exception.Message.Contains("到期") || exception.Message.Contains("停用")) ClientSupport.Show(this, "renewal");
        } finally {
            running = false;
            // The field is cleared only when no newer attempt has replaced it.
            if (ReferenceEquals(loginCancel, source)) loginCancel = null;
            source.Dispose();
            if (!closed && !IsDisposed) { enter.Enabled = true; key.Enabled = true; }
        }
    }

    /// <summary>
    /// Simulates the user closing the dialog during a login: closing must not be cancelled, and the
    /// background cancel must arrive within 2000 ms. Returns the number of checks made.
    /// </summary>
    public static int VerifyLifecycle() {
        using (LoginWindow window = new LoginWindow()) {
            window.running = true;
            window.loginCancel = new CancellationTokenSource();
            CancellationTokenSource source = window.loginCancel;
            var closing = new FormClosingEventArgs(CloseReason.UserClosing, false);
            window.OnFormClosing(closing);
            if (closing.Cancel || !window.closed) throw new Exception("登录关闭仍被阻止");
            if (!SpinWait.SpinUntil(() => source.IsCancellationRequested, 2000)) throw new Exception("登录关闭未取消请求");
            source.Dispose();
            window.loginCancel = null;
        }
        return 2;
    }

    /// <summary>
    /// Fills in sample text for display only; it starts no validation.
    /// </summary>
    public void Preview() {
        key.Text = "YL-示例卡密"; feedback.Text = "界面演示 · 示例数据";
    }
}
