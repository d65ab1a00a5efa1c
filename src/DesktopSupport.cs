/*
 * Provides custom-drawn WinForms controls and a planner that turns server file rows into download
 * queue jobs with checked local paths. Each control keeps its own hover, pressed or value state,
 * calls Invalidate when that state changes, and redraws itself in OnPaint with Theme colors and
 * rounded paths, so the look depends on those flags. Before drawing, ActionButton and
 * ProgressTrack clear to the parent's fill so the rounded corners blend in. DesktopIcons draws
 * line glyphs on a 16-unit grid that both ActionButton and IconTile scale into their own boxes.
 * DesktopDownloadPlan.Build checks every row, places each file under the save root and renames on
 * collisions. Verify runs Build against fixed cases and counts the checks that pass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Flat button that paints itself; Primary picks the filled blue style, and Quiet hides the border.
/// </summary>
internal sealed class ActionButton : Button {
  public bool Primary, Quiet;
  public DesktopGlyph LeadingIcon;
  public Color Surface = Color.White, TextColor = Theme.Ink;
  private bool hover, pressed;
  public ActionButton() {
    FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; DoubleBuffered = true; Cursor = Cursors.Hand;
    Font = new Font("Microsoft YaHei UI", 10); Height = 38; TabStop = true;
  }
  protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
  protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
  protected override void OnMouseDown(MouseEventArgs e) {
    if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); }
    base.OnMouseDown(e);
  }
  protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
  /// <summary>
  /// Losing mouse capture without a mouse-up, for example when another window takes focus, would
  /// otherwise leave the button drawn as pressed.
  /// </summary>
  protected override void OnMouseCaptureChanged(EventArgs e) {
    if (!Capture && pressed) { pressed = false; Invalidate(); }
    base.OnMouseCaptureChanged(e);
  }
  protected override void OnPaint(PaintEventArgs e) {
    // Clearing to the parent's color, or to the CardPanel fill, keeps the corners outside the
    // rounded path from showing a different background.
    e.Graphics.Clear(Parent is CardPanel ? ((CardPanel)Parent).Fill : Parent == null ? Theme.Background : Parent.BackColor);
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    var fill = Primary ? (Enabled ? (hover ? Color.FromArgb(25, 75, 185) : Theme.Blue) : Color.FromArgb(156, 176, 237)) : (hover && Enabled ? Theme.Wash : Surface);
    using (var path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), 8))
    using (var b = new SolidBrush(fill)) using (var p = new Pen(Primary || Quiet || Surface == Theme.Navy || Surface == Theme.Selected ? fill : Theme.Line)) {
      e.Graphics.FillPath(b, path); e.Graphics.DrawPath(p, path);
    }
    var labelColor = Enabled ? (Primary ? Color.White : TextColor) : Color.FromArgb(111, 124, 145);
    var bounds = ClientRectangle;
    // The one-pixel press nudge applies only while the pointer is still over the button, so
    // dragging off shows it released.
    if (pressed && hover && Enabled) bounds.Offset(0, 1);
    if (LeadingIcon != DesktopGlyph.None) {
      // Example: with Font.Height 19 and Height 38, indent is max(8, 12) = 12 and icon is min(30,
      // 19) = 19, so the text starts at x = 37, left-aligned.
      int indent = Math.Max(8, Font.Height * 2 / 3);
      int icon = Math.Min(Height - 8, Font.Height);
      DesktopIcons.Draw(e.Graphics, LeadingIcon, new Rectangle(indent, (Height - icon) / 2 + bounds.Y, icon, icon), labelColor);
      bounds.X = indent + icon + 6;
      bounds.Width = Math.Max(1, Width - bounds.X - 5);
    }
    var alignment = LeadingIcon == DesktopGlyph.None ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left;
    TextRenderer.DrawText(e.Graphics, Text, Font, bounds, labelColor, alignment | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(5, 5, Width - 10, Height - 10));
  }
}
internal static class DesktopIcons {
  /// <summary>
  /// Glyph coordinates are on a 16x16 grid; for an 18x18 box the scale is 1.125 on each axis. Zero
  /// or negative sizes draw nothing, and glyphs without a case, including None, draw nothing
  /// either.
  /// </summary>
  public static void Draw(Graphics graphics, DesktopGlyph glyph, Rectangle bounds, Color color) {
    if (bounds.Width <= 0 || bounds.Height <= 0) return;
    // Saving and restoring the graphics state keeps the translate, scale and smoothing settings
    // from leaking into the caller's later drawing.
    var state = graphics.Save();
    try {
      graphics.SmoothingMode = SmoothingMode.AntiAlias;
      graphics.TranslateTransform(bounds.X, bounds.Y);
      graphics.ScaleTransform(bounds.Width / 16f, bounds.Height / 16f);
      using (var pen = new Pen(color, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        switch (glyph) {
          case DesktopGlyph.Folder:
            graphics.DrawPolygon(pen, new Point[] { new Point(1, 4), new Point(6, 4), new Point(8, 6), new Point(15, 6), new Point(15, 13), new Point(1, 13) });
            break;
          case DesktopGlyph.Download:
            graphics.DrawLine(pen, 8, 1, 8, 10); graphics.DrawLines(pen, new Point[] { new Point(5, 7), new Point(8, 10), new Point(11, 7) });
            graphics.DrawLines(pen, new Point[] { new Point(2, 10), new Point(2, 14), new Point(14, 14), new Point(14, 10) });
            break;
          case DesktopGlyph.Settings:
            graphics.DrawLine(pen, 2, 4, 14, 4); graphics.DrawLine(pen, 6, 2, 6, 6); graphics.DrawLine(pen, 2, 8, 14, 8);
            graphics.DrawLine(pen, 10, 6, 10, 10); graphics.DrawLine(pen, 2, 12, 14, 12); graphics.DrawLine(pen, 6, 10, 6, 14);
            break;
          case DesktopGlyph.Gauge:
            graphics.DrawArc(pen, 1.5f, 2, 13, 13, 157, 226); graphics.DrawLine(pen, 8, 10, 11.5f, 6.5f); graphics.DrawLine(pen, 3, 13, 13, 13);
            break;
          case DesktopGlyph.Key:
            graphics.DrawEllipse(pen, 1.5f, 2, 7.5f, 7.5f); graphics.DrawLine(pen, 8, 8.5f, 14, 14); graphics.DrawLine(pen, 11.5f, 11.5f, 13, 10); graphics.DrawLine(pen, 13.5f, 13.5f, 15, 12);
            break;
        }
    } finally { graphics.Restore(state); }
  }
}
internal sealed class IconTile : Control {
  private readonly DesktopGlyph glyph;
  public IconTile(DesktopGlyph icon) { glyph = icon; DoubleBuffered = true; Size = new Size(30, 30); TabStop = false; }
  protected override void OnPaint(PaintEventArgs e) {
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    using (var path = Theme.Rounded(ClientRectangle, 8)) using (var b = new SolidBrush(Theme.Wash)) e.Graphics.FillPath(b, path);
    // The glyph fills three fifths of the shorter side; at the default 30x30 that is 18 pixels,
    // inset 6 on each side.
    int size = Math.Min(Width, Height) * 3 / 5;
    DesktopIcons.Draw(e.Graphics, glyph, new Rectangle((Width - size) / 2, (Height - size) / 2, size, size), Theme.Blue);
  }
}
/// <summary>
/// Radio button drawn as one segment of a numeric picker; the number is the label, and the
/// accessible name adds a unit.
/// </summary>
internal sealed class SegmentOption : RadioButton {
  private bool hover;
  public SegmentOption(int number) {
    Text = number.ToString(); AccessibleName = number + " 个文件"; AccessibleRole = AccessibleRole.RadioButton;
    Appearance = Appearance.Button; FlatStyle = FlatStyle.Flat;
    SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  }
  /// <summary>
  /// Invalidating on check changes repaints a segment that was unchecked because a sibling got
  /// selected.
  /// </summary>
  protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
  protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
  protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
  protected override void OnPaint(PaintEventArgs e) {
    e.Graphics.Clear(Theme.Navy);
    if (Checked || hover) {
      e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      using (var path = Theme.Rounded(new Rectangle(1, 1, Width - 2, Height - 2), 6))
      using (var b = new SolidBrush(Checked ? Color.White : Theme.Wash)) e.Graphics.FillPath(b, path);
    }
    TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Checked ? Theme.Blue : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(3, 3, Math.Max(1, Width - 6), Math.Max(1, Height - 6)));
  }
}
internal sealed class ProgressTrack : Control {
  private int value;
  /// <summary>
  /// Values are clamped to 0..100 and repaint only when the clamped value actually changes.
  /// </summary>
  public int Value { get { return value; } set { int next = Math.Max(0, Math.Min(100, value)); if (this.value != next) { this.value = next; Invalidate(); } } }
  public ProgressTrack() { DoubleBuffered = true; }
  protected override void OnPaint(PaintEventArgs e) {
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias; e.Graphics.Clear(Parent is CardPanel ? ((CardPanel)Parent).Fill : Parent == null ? Theme.Background : Parent.BackColor);
    using (var path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), 3)) using (var back = new SolidBrush(Theme.Line)) e.Graphics.FillPath(back, path);
    if (value > 0) {
      // The bar is at least 3 pixels wide so small values stay visible; with width 201 and value
      // 1, 200 * 1 / 100 = 2, which is raised to 3.
      using (var path = Theme.Rounded(new Rectangle(0, 0, Math.Min(Width - 1, Math.Max(3, (Width - 1) * value / 100)), Height - 1), 3))
      using (var fill = new SolidBrush(Theme.Blue)) e.Graphics.FillPath(fill, path);
    }
  }
}
/// <summary>
/// One download job as shared between the UI and the worker code; State and Phase are volatile, and
/// RetryAt is read through Interlocked.
/// </summary>
internal sealed class QueueJob {
  public string Name, Path, FileId, Directory;
  public CancellationTokenSource Cancel;
  public bool RetryRequested;
  /// <summary>
  /// RetryAt is a Stopwatch timestamp, not seconds.
  /// </summary>
  public long Size, Received, RetryAt;
  public int Connections, Failures;
  public double Speed;
  public volatile bool Removed;
  public volatile string State = "等待中", Phase = "";
  public string Error = "", Hash = "", Receipt = "", Generation = "";
  /// <summary>
  /// Each volatile field is read once into a local, so the check and the returned value come from
  /// the same read; while State is 下载中 and Phase is non-empty, Phase is shown instead.
  /// </summary>
  public string DisplayState { get { var phase = State; var detail = Phase; return phase == "下载中" && detail != "" ? detail : phase; } }
  public int RetrySeconds {
    get {
      long left = Interlocked.Read(ref RetryAt) - Stopwatch.GetTimestamp();
      // Partial seconds round up: 1.2 seconds left reports 2, and a time already past reports 0.
      return left <= 0 ? 0 : (int)Math.Ceiling((double)left / Stopwatch.Frequency);
    }
  }
}
internal static class DesktopDownloadPlan {
  /// <summary>
  /// Nothing is returned until every row has been checked, so any exception means no jobs from this
  /// call. In exact mode the destination is the target file itself and must be the only row;
  /// otherwise it is a root folder.
  /// </summary>
  public static List<QueueJob> Build(IEnumerable rows, string destination, bool exact, IEnumerable<string> occupied) {
    var items = rows.Cast<object>().Select(Cloud.Map).ToList(); if (items.Count > 20000 || (exact && items.Count != 1)) throw new Exception("下载计划数量无效");
    // The limit counts jobs already in the queue plus the new rows, so a full queue rejects the
    // whole batch.
    var used = occupied.ToList(); if (used.Count + items.Count > 20000) throw new Exception("下载记录超过 20000 条，请清理已完成记录后重新添加；本次未添加任何任务");
    var jobs = new List<QueueJob>(); var ids = new HashSet<string>();
    // Paths already taken by existing jobs are compared case-insensitively after full
    // normalization, as target paths are.
    var reserved = new HashSet<string>(used.Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
    // The trailing separator stops a sibling folder such as root2 from passing the prefix check
    // meant for root.
    var root = Path.GetFullPath(destination); var rootPrefix = root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
    foreach (var item in items) {
      string fileId = Cloud.Text(item, "id"), rawPath = Cloud.Text(item, "path"), savedPath = Cloud.Text(item, "save_path"), name = Cloud.Text(item, "name"); long expected = Convert.ToInt64(item["size"]);
      // Rows are rejected when the id is not 1 to 32 digits without a leading zero, the server
      // path is not absolute with forward slashes or has dot segments, the size is negative, or
      // the save path is empty, absolute or uses backslashes.
      if (!Regex.IsMatch(fileId, "^[1-9][0-9]{0,31}$") || !rawPath.StartsWith("/") || rawPath.Contains("\\") || rawPath.Split('/').Any(p => p == ".." || p == ".") || expected < 0 || name == "" || savedPath == "" || savedPath.StartsWith("/") || savedPath.Contains("\\")) throw new Exception("服务器下载计划路径无效");
      // A repeated file id is skipped silently. Each segment goes through Cloud.FileName before
      // joining, and the joined path must still sit under the root. On a clash with an existing
      // file or a reserved path, the name gets a counter: a.txt, then a (1).txt, a (2).txt. Exact
      // mode keeps the chosen path without these checks.
      if (!ids.Add(fileId)) continue; var segments = savedPath.Split('/'); if (segments.Any(p => p == "" || p == "." || p == "..")) throw new Exception("下载计划不能越过保存目录"); var target = root; if (!exact) { foreach (var q in segments) target = Path.Combine(target, Cloud.FileName(q)); target = Path.GetFullPath(target); if (!target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new Exception("下载计划越过保存目录"); var original = target; int duplicate = 1; while (File.Exists(target) || reserved.Contains(target)) target = Path.Combine(Path.GetDirectoryName(original), Path.GetFileNameWithoutExtension(original) + " (" + duplicate++ + ")" + Path.GetExtension(original)); }
      // Reserving the target here makes later rows in the same batch avoid it as well.
      reserved.Add(target); jobs.Add(new QueueJob { Name = name, Path = target, FileId = fileId, Directory = rawPath, Size = expected });
    }
    return jobs;
  }
  /// <summary>
  /// Self-test of Build that returns 6 when every case passes and throws on the first failure; it
  /// never creates the temp root, so the existence checks see no files there.
  /// </summary>
  public static int Verify() {
    int checks = 0; string root = Path.Combine(Path.GetTempPath(), "yl-plan-" + Guid.NewGuid().ToString("N"));
    var large = Enumerable.Range(1, 68).Select(n => Cloud.Body(
      "id", n.ToString(), "path", "/课程/目录" + (n % 36) + "/文件" + n + ".txt", "save_path", "课程/目录" + (n % 36) + "/文件" + n + ".txt", "name", "文件" + n + ".txt", "size", n)).ToArray();
    var jobs = Build(large, root, false, new string[0]);
    if (jobs.Count != 68 || !jobs.All(j => j.Path.StartsWith(root + Path.DirectorySeparatorChar))) throw new Exception("大型目录计划不完整"); checks++;
    var sameFile = Cloud.Body("id", "1", "path", "/a.txt", "save_path", "目录/a.txt", "name", "a.txt", "size", 1);
    // The same row is passed twice, and its target is already taken by an existing job, so the
    // result should be one job renamed with " (1)".
    jobs = Build(new object[] { sameFile, sameFile }, root, false, new string[] { Path.Combine(root, "目录", "a.txt") });
    if (jobs.Count != 1 || !jobs[0].Path.Contains(" (1)")) throw new Exception("同名目标或重复文件处理异常"); checks++;
    var unsafeItem = Cloud.Body("id", "2", "path", "/a.txt", "save_path", "../outside.txt", "name", "a.txt", "size", 1);
    try { Build(new object[] { unsafeItem }, root, false, new string[0]); throw new Exception("越界路径被接受"); } catch (Exception ex) { if (!ex.Message.Contains("越过保存目录")) throw; checks++; }
    var exactTarget = Path.Combine(root, "chosen.txt");
    if (Build(new object[] { sameFile }, exactTarget, true, new string[0])[0].Path != exactTarget) throw new Exception("单文件保存位置被修改"); checks++;
    var manyFiles = Enumerable.Range(1, 1380).Select(n => Cloud.Body("id", n.ToString(), "path", "/课程/" + n + ".mp4", "save_path", "课程/" + n + ".mp4", "name", n + ".mp4", "size", n)).ToArray();
    if (Build(manyFiles, root, false, new string[0]).Count != 1380) throw new Exception("大批量文件被丢弃"); checks++;
    // 20000 occupied entries plus one new row go over the limit, so the rejection message must say
    // that nothing was added.
    try { Build(new object[] { sameFile }, root, false, Enumerable.Repeat(Path.Combine(root, "old.txt"), 20000)); throw new Exception("任务上限仍继续添加"); } catch (Exception ex) { if (!ex.Message.Contains("本次未添加任何任务")) throw; checks++; }
    return checks;
  }
}
/// <summary>
/// Plain holder of a parent key and an offset, with no behavior of its own.
/// </summary>
internal sealed class TreePageMarker { public string Parent; public int Offset; }
internal sealed class TreeLazyMarker { }
