/*
 * Builds the downloads page and the settings page, draws the folder tree, switches pages, and ties
 * authorization state (token, locked, clock, busy) to which controls are enabled. ApplyAuth and
 * SetClock bring a session in, CheckDeadline re-verifies it with the server once the clock is due,
 * and Expire tears it down by cancelling operations and clearing the views. Actions is the central
 * place that recomputes enabled states and then calls UpdateJobActions for the downloads page.
 * Ready and QueueReady guard user commands, and Post moves work back onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed partial class Window : Form {
	/// <summary>文件夹树不能交给系统主题绘制：选中项会变成系统蓝底，也绕开了云端界面的设计。</summary>
	private void DrawFolder(object sender, DrawTreeNodeEventArgs e) {
		TreeNode node = e.Node;
		// The row spans the tree's full client width rather than e.Bounds, so the selection
		// background also covers the indent area to the left of the node.
		Rectangle row = new Rectangle(0, e.Bounds.Y, tree.ClientSize.Width, tree.ItemHeight);
		bool selected = tree.SelectedNode == node;
		using(SolidBrush fill = new SolidBrush(selected ? Color.FromArgb(233, 239, 255) : Color.White))
			e.Graphics.FillRectangle(fill, row);
		// Each level indents 18 px from a base of 8. The arrow occupies indent..indent+20, the
		// icon starts at indent+23 and the text at indent+45. At level 1 (indent 26) in a 300 px
		// row, the icon sits at x 49 and the text at x 71 with width 300-26-48 = 226.
		int indent = node.Level * 18 + 8;
		// Only nodes that have children get an expand glyph, and the glyph shown depends on
		// IsExpanded.
		if(node.Nodes.Count > 0) {
			using(Font arrow = new Font("Segoe UI", 14, FontStyle.Bold))
				TextRenderer.DrawText(e.Graphics, node.IsExpanded ? "⌄" : "›", arrow,
					new Rectangle(indent, row.Y, 20, row.Height), Theme.Muted,
					TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
		}
		// Every node draws the first image of the tree's ImageList, whatever its own image index.
		e.Graphics.DrawImage(tree.ImageList.Images[0], new Rectangle(indent + 23, row.Y + 8, 16, 16));
		TextRenderer.DrawText(e.Graphics, node.Text, Font,
			new Rectangle(indent + 45, row.Y, Math.Max(20, row.Width - indent - 48), row.Height),
			selected ? Theme.Blue : Theme.Ink,
			TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
	}
	private void OpenSelectedFolder() {
		// Opening needs a valid session, no running server call, and exactly one selected row.
		if(!Ready() || busy || files.SelectedItems.Count != 1) return;
		Dictionary<string, object> item = Cloud.Map(files.SelectedItems[0].Tag);
		// Rows that are not directories are ignored; a directory is loaded starting at its page 1.
		if((bool)item["is_dir"])
			LoadSpace(Cloud.Text(item, "path"), 1);
	}
	// 构建下载任务页的控件
	private void BuildJobs() {
		CardPanel panel = new CardPanel();
		panel.Dock = DockStyle.Fill;
		panel.Margin = Padding.Empty;
		// The card fills pages[1]; the fixed coordinates below are only starting points, and
		// arrange later moves the right-hand controls.
		pages[1].Controls.Add(panel);
		Put(panel, Theme.Label("下载任务", 16, Theme.Ink, true), 16, 12, 250, 30);
		transferSummary.AutoEllipsis = true;
		syncSummary.AutoEllipsis = true;
		syncSummary.TextAlign = ContentAlignment.TopRight;
		Put(panel, transferSummary, 16, 49, 405, 19);
		Put(panel, syncSummary, 428, 50, 190, 19);
		Put(panel, transferTrack, 16, 72, 650, 5);
		// The stored buttons are enabled and disabled by UpdateJobActions; the two buttons that
		// are not stored are never touched there.
		pause = Button(panel, "暂停", 16, 90, 60, PauseSelected, false);
		resume = Button(panel, "继续", 82, 90, 60, ContinueSelected, false);
		retry = Button(panel, "重试", 148, 90, 60, RetrySelected, false);
		restart = Button(panel, "重新下载", 214, 90, 83, RestartSelected, false);
		open = Button(panel, "打开位置", 303, 90, 83, OpenItemLocation, false);
		details = Button(panel, "详情", 392, 90, 60, ShowDetails, false);
		Button(panel, "移除记录", 458, 90, 84, DeleteJobs, false);
		Button(panel, "清空已完成", 548, 90, 98, ClearCompleted, false);

		Button(panel, "选择目录", 16, 128, 88, SelectTaskDirectory, false);
		sourceSame = Button(panel, "同一目录", 110, 128, 84, SourceFilterSameDirectory, false);
		// Moves the source filter up one level from sourceDirectory; passing null to
		// ShowSourceDirectory drops the filter and lists all jobs.
		sourceParent = Button(panel, "上一级", 200, 128, 72, delegate {
			ShowSourceDirectory(DownloadHierarchy.Parent(sourceDirectory));
		}, false);
		sourceAll = Button(panel, "全部任务", 278, 128, 82, delegate { ShowSourceDirectory(null); }, false);
		ContextMenuStrip folderMenu = new ContextMenuStrip();
		folderMenu.Items.Add("暂停此目录的任务", null, delegate { PauseDirectory(); });
		folderMenu.Items.Add("继续或重试此目录的任务", null, delegate { ResumeDirectory(); });
		folderMenu.Items.Add("移除此目录的任务记录…", null, delegate { DeleteDirectoryRecords(); });
		// The menu pops up directly below the button. groupActions is read inside the lambda,
		// which only runs on a click after the assignment has completed.
		groupActions = Button(panel, "目录操作 ▾", 366, 128, 96, () => {
			folderMenu.Show(groupActions, new Point(0, groupActions.Height));
		}, false);
		// Neither context menu is owned by a control, so each one is disposed together with the
		// control it belongs to.
		groupActions.Disposed += delegate { folderMenu.Dispose(); };
		sourceCaption.AutoEllipsis = true;
		Put(panel, sourceCaption, 472, 134, 200, 22);

		SetupList(jobs);
		jobs.MultiSelect = true;
		jobs.VirtualMode = true;
		jobs.ShowItemToolTips = true;
		jobs.Columns.Add("文件名", 250);
		jobs.Columns.Add("来源目录", 170);
		jobs.Columns.Add("大小", 76);
		jobs.Columns.Add("进度", 66);
		jobs.Columns.Add("速度", 80);
		jobs.Columns.Add("连接", 42);
		jobs.Columns.Add("状态", 110);
		// In virtual mode, rows are built on demand from visibleJobs; an index outside the array
		// produces an empty row instead of throwing.
		jobs.RetrieveVirtualItem += delegate(object sender, RetrieveVirtualItemEventArgs e) {
			e.Item = e.ItemIndex >= 0 && e.ItemIndex < visibleJobs.Length
				? MakeJobRow(visibleJobs[e.ItemIndex]) : new ListViewItem("");
		};
		jobs.KeyDown += delegate(object sender, KeyEventArgs e) {
			if(e.KeyCode == Keys.Delete) DeleteJobs();
		};
		Put(panel, jobs, 16, 172, 720, 350);
		// renderingJobs suppresses button updates while the list is being repopulated.
		jobs.SelectedIndexChanged += delegate(object sender, EventArgs e) {
			if(!renderingJobs) UpdateJobActions();
		};
		ContextMenuStrip menu = new ContextMenuStrip();
		menu.Items.Add("查看同目录任务", null, delegate { SourceFilterSameDirectory(); });
		menu.Items.Add("显示全部任务", null, delegate { ShowSourceDirectory(null); });
		jobs.ContextMenuStrip = menu;
		jobs.Disposed += delegate { menu.Dispose(); };
		// Both buttons start hidden at a placeholder position. arrange sets their Left values and
		// Actions controls their visibility.
		cancelPlan = Button(panel, "取消整理", 0, 14, 100, CancelPlanning, false);
		cancelPlan.Visible = false;
		retryQueue = Button(panel, "重试读取记录", 0, 14, 112, LoadQueue, false);
		retryQueue.Visible = false;
		// Keeps the right-hand controls anchored as the panel resizes. For an 800 px panel,
		// cancelPlan sits at 684, retryQueue at 562, and syncSummary at 584 with width 200.
		// transferSummary gets 558, the track 768, and the list 768 wide. Column 0 takes whatever
		// the other six columns (544 px) and an 18 px allowance leave over, with a floor of 156.
		Action arrange = delegate {
			cancelPlan.Left = Math.Max(16, panel.Width - 116);
			retryQueue.Left = Math.Max(16, panel.Width - 238);
			syncSummary.Left = Math.Max(16, panel.Width - 216);
			syncSummary.Width = 200;
			transferSummary.Width = Math.Max(100, syncSummary.Left - 26);
			transferTrack.Width = Math.Max(7, panel.Width - 32);
			sourceCaption.Width = Math.Max(80, panel.Width - 488);
			jobs.SetBounds(16, 172, panel.Width - 32, Math.Max(100, panel.Height - 188));
			jobs.Columns[0].Width = Math.Max(156, jobs.ClientSize.Width - 562);
		};
		panel.Resize += delegate { arrange(); };
		arrange();
	}
	// 构建设置页的控件
	private void BuildSettings() {
		// settingsScroll does the scrolling; settingsContent has no docking, so arrangeSettings
		// sizes and centres it by hand.
		settingsScroll = new Panel();
		settingsScroll.Dock = DockStyle.Fill;
		settingsScroll.AutoScroll = true;
		settingsScroll.BackColor = Theme.Background;
		settingsContent = new Panel();
		settingsContent.BackColor = Theme.Background;
		settingsScroll.Controls.Add(settingsContent);
		pages[2].Controls.Add(settingsScroll);
		Label title = Theme.Label("设置", 19, Theme.Ink, true);
		settingsContent.Controls.Add(title);
		CardPanel downloadCard = new CardPanel();
		CardPanel speedCard = new CardPanel();
		CardPanel licenseCard = new CardPanel();
		settingsContent.Controls.AddRange(new Control[] { downloadCard, speedCard, licenseCard });
		IconTile downloadIcon = new IconTile(DesktopGlyph.Download);
		IconTile speedIcon = new IconTile(DesktopGlyph.Gauge);
		IconTile licenseIcon = new IconTile(DesktopGlyph.Key);
		Label downloadTitle = Theme.Label("下载设置", 11, Theme.Ink, true);
		Label speedTitle = Theme.Label("网络测速", 11, Theme.Ink, true);
		Label licenseTitle = Theme.Label("卡密授权", 11, Theme.Ink, true);
		downloadCard.Controls.AddRange(new Control[] { downloadIcon, downloadTitle });
		speedCard.Controls.AddRange(new Control[] { speedIcon, speedTitle });
		licenseCard.Controls.AddRange(new Control[] { licenseIcon, licenseTitle });
		Label pathTitle = Theme.Label("默认下载位置", 10, Theme.Ink, true);
		// The box is read-only, so the path only changes through the browse dialog below.
		RoundedEntry folder = new RoundedEntry { Text = saveFolder };
		settingsFolderEntry = folder;
		folder.Input.ReadOnly = true;
		folder.Input.Font = Font;
		folder.Input.AccessibleName = "默认下载位置";
		// The tooltip follows the full path, because the box can be narrower than the text it
		// holds.
		folder.Input.TextChanged += delegate { capacityTip.SetToolTip(folder.Input, folder.Text); };
		capacityTip.SetToolTip(folder.Input, folder.Text);
		downloadCard.Controls.AddRange(new Control[] { pathTitle, folder });
		ActionButton browse = Button(downloadCard, "更改位置", 0, 0, 104, delegate {
			using(FolderBrowserDialog dialog = new FolderBrowserDialog()) {
				dialog.SelectedPath = saveFolder;
				// Only a confirmed choice replaces saveFolder and writes the preferences.
				if(dialog.ShowDialog(this) == DialogResult.OK) {
					saveFolder = dialog.SelectedPath;
					folder.Text = saveFolder;
					SavePreferences();
				}
			}
		}, false);
		browse.LeadingIcon = DesktopGlyph.Folder;
		Panel divider = new Panel { BackColor = Theme.Line, TabStop = false };
		Label parallelTitle = Theme.Label("同时下载文件数", 10, Theme.Ink, true);
		Label info = Theme.Label("超过数量的任务自动排队，下一批下载生效。", 9,
			Theme.Muted, false);
		Panel segments = new Panel { BackColor = Theme.Navy, TabStop = false,
			AccessibleName = "同时下载文件数", AccessibleRole = AccessibleRole.Grouping };
		downloadCard.Controls.AddRange(new Control[] { divider, parallelTitle, info, segments });
		// Each iteration declares its own count and option, so every handler captures the value
		// for its own segment: slot 0 means 1 file, slot 1 means 2.
		for(int i = 0; i < parallelOptions.Length; i++) {
			int count = i + 1;
			SegmentOption option = new SegmentOption(count);
			option.TabIndex = i; option.Checked = count == maxParallelFiles;
			parallelOptions[i] = option;
			option.CheckedChanged += delegate {
				// Unchecked events are skipped so only the newly checked segment writes.
				// applyingPreferences blocks saving while options are being set in code.
				if(!option.Checked || applyingPreferences) return;
				maxParallelFiles = count; SavePreferences();
			};
			segments.Controls.Add(option);
		}
		Label speedText = Theme.Label("测试国内节点，估算下载 1 GB 的时间。", 9, Theme.Muted, false);
		speedCard.Controls.Add(speedText);
		settingsSpeed = Button(speedCard, "测网速", 0, 0, 92, ShowNetworkSpeed, false);
		licenseCard.Controls.Add(settingsLicense);
		settingsLicense.AutoEllipsis = true;
		settingsLicense.TextChanged += delegate {
			capacityTip.SetToolTip(settingsLicense, settingsLicense.Text);
		};
		manageLicense = Button(licenseCard, "管理授权", 0, 0, 100, ShowAuthorization, false);
		manageLicense.Quiet = true;
		manageLicense.TextColor = Theme.Blue;
		// The guard stops re-entry, since moving content during a layout can raise Resize on the
		// scroll panel again.
		bool arranging = false;
		arrangeSettings = delegate(float factor) {
			if(arranging) return;
			arranging = true;
			try {
			// Sizes are multiplied by the DPI factor, rounded, and kept at least 1; at factor 1.5,
			// Scale(16) gives 24.
			Func<int, int> Scale = delegate(int size) { return Math.Max(1, (int)Math.Round(size * factor)); };
			int margin = Scale(16), gap = Scale(12), inner = Scale(17);
			// Content is at most 720 scaled pixels wide and otherwise fills the viewport minus the
			// side margins.
			int width = Math.Max(1, Math.Min(Scale(720), settingsScroll.ClientSize.Width - margin * 2));
			// Below 470 scaled pixels, the speed and license cards are stacked instead of placed
			// side by side.
			bool twoRows = width < Scale(470);
			// Height is the title band plus the download card, a gap, and one or two small-card
			// rows. At factor 1 that is 40+187+12+132 = 371, or 515 with two rows.
			int total = Scale(40) + Scale(187) + gap + Scale(132) + (twoRows ? gap + Scale(132) : 0);
			// If the content overflows, a vertical scroll bar will take width. The width is
			// recomputed without it, which can switch the layout to two rows and change total.
			if(total + margin * 2 > settingsScroll.ClientSize.Height) {
				width = Math.Max(1, Math.Min(width, settingsScroll.ClientSize.Width - margin * 2 - SystemInformation.VerticalScrollBarWidth));
				twoRows = width < Scale(470);
				total = Scale(40) + Scale(187) + gap + Scale(132) + (twoRows ? gap + Scale(132) : 0);
			}
			int viewportWidth = Math.Max(1, settingsScroll.ClientSize.Width -
				(total + margin * 2 > settingsScroll.ClientSize.Height ?
					SystemInformation.VerticalScrollBarWidth : 0));
			// Only a minimum height is set, so the panel scrolls vertically and never
			// horizontally.
			settingsScroll.AutoScrollMinSize = new Size(0, total + margin * 2);
			// Adding AutoScrollPosition, which is negative once scrolled, keeps the content at its
			// scrolled offset while it is centred in the viewport.
			settingsContent.SetBounds(
				settingsScroll.AutoScrollPosition.X + Math.Max(0, (viewportWidth - width) / 2),
				settingsScroll.AutoScrollPosition.Y + margin, width, total);
			title.SetBounds(0, 0, width, Scale(32));
			downloadCard.SetBounds(0, Scale(40), width, Scale(187));
			int yy = downloadCard.Bottom + gap;
			// Side by side, the speed card gets (width-gap)/2 and the license card takes the
			// remainder, so odd widths still fill the row: width 600 gives 294 and 294 at x 306.
			int smallW = twoRows ? width : (width - gap) / 2;
			speedCard.SetBounds(0, yy, smallW, Scale(132));
			licenseCard.SetBounds(twoRows ? 0 : smallW + gap, twoRows ? speedCard.Bottom + gap : yy,
				twoRows ? width : width - smallW - gap, Scale(132));
			downloadIcon.SetBounds(inner, Scale(12), Scale(30), Scale(30));
			speedIcon.Bounds = downloadIcon.Bounds;
			licenseIcon.Bounds = downloadIcon.Bounds;
			downloadTitle.SetBounds(inner + Scale(40), Scale(18), Math.Max(1, width - inner - Scale(50)), Scale(22));
			speedTitle.SetBounds(inner + Scale(40), Scale(18), Math.Max(1, speedCard.Width - inner - Scale(50)), Scale(22));
			licenseTitle.SetBounds(inner + Scale(40), Scale(18), Math.Max(1, licenseCard.Width - inner - Scale(50)), Scale(22));
			pathTitle.SetBounds(inner, Scale(52), Math.Max(1, width - inner * 2), Scale(21));
			// The button is right-aligned, and the path box fills the space to its left minus a
			// gap.
			int browseW = Scale(111); browse.SetBounds(width - inner - browseW, Scale(77), browseW, Scale(31));
			folder.SetBounds(inner, Scale(77), Math.Max(1, browse.Left - inner - gap), Scale(31));
			divider.SetBounds(inner, Scale(123), Math.Max(1, width - inner * 2), 1);
			// The segment strip is one fixed cell per option plus an inset on each side; five
			// options would give 5*34+6 = 176 at factor 1.
			int segW = Scale(34), segInset = Scale(3), segWidth = segW * parallelOptions.Length + segInset * 2;
			segments.SetBounds(width - inner - segWidth, Scale(139), segWidth, Scale(35));
			for(int i = 0; i < parallelOptions.Length; i++) parallelOptions[i].SetBounds(
				segInset + i * segW, segInset, segW, Math.Max(1, segments.Height - segInset * 2));
			// The title and hint text use whatever width is left of the segment strip.
			int leftW = Math.Max(1, segments.Left - inner - gap);
			parallelTitle.SetBounds(inner, Scale(132), leftW, Scale(21));
			info.SetBounds(inner, Scale(152), leftW, Scale(31));
			speedText.SetBounds(inner, Scale(54), Math.Max(1, speedCard.Width - inner * 2), Scale(34));
			settingsLicense.SetBounds(inner, Scale(54), Math.Max(1, licenseCard.Width - inner * 2), Scale(34));
			settingsSpeed.SetBounds(inner, Scale(94), Scale(92), Scale(30));
			manageLicense.SetBounds(inner, Scale(94), Scale(100), Scale(30));
			} finally { arranging = false; }
		};
		// The layout uses factor 1 until the handle exists; after that it uses DpiX/96, for
		// example 144 dpi gives 1.5.
		float scale = 1;
		settingsScroll.HandleCreated += delegate {
			using(Graphics g = settingsScroll.CreateGraphics()) scale = g.DpiX / 96;
			arrangeSettings(scale);
		};
		settingsScroll.Resize += delegate { arrangeSettings(scale); };
		arrangeSettings(scale);
	}
	private void ShowNetworkSpeed() {
		if(!Ready()) return;
		// The speed test needs a valid session but is allowed while busy is set.
		using(NetworkSpeedDialog dialog = new NetworkSpeedDialog()) dialog.ShowDialog(this);
	}

	/// <summary>
	/// Builds a modal dialog in code. Only the logout button returns OK; Close is the CancelButton,
	/// so Esc also dismisses without logging out.
	/// </summary>
	private void ShowAuthorization() {
		using(Form dialog = new Form()) {
			dialog.Text = "管理授权";
			dialog.ClientSize = new Size(400, 171);
			dialog.StartPosition = FormStartPosition.CenterParent;
			dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
			dialog.MinimizeBox = false;
			dialog.MaximizeBox = false;
			dialog.BackColor = Theme.Background;
			dialog.Font = Font;
			CardPanel panel = new CardPanel();
			panel.Dock = DockStyle.Fill;
			dialog.Controls.Add(panel);
			Put(panel, Theme.Label("卡密授权", 13, Theme.Ink, true), 20, 15, 350, 25);
			Put(panel, Theme.Label(settingsLicense.Text, 10, Theme.Ink, false), 20, 55, 350, 25);
			Put(panel, Theme.Label("退出当前卡密会暂停下载，可登录后继续。",
				9, Theme.Muted, false), 20, 84, 350, 26);
			ActionButton close = Button(panel, "关闭", 163, 125, 82,
				delegate { dialog.Close(); }, false);
			dialog.CancelButton = close;
			ActionButton logoutButton = Button(panel, "退出当前卡密", 254, 125, 126,
				delegate { dialog.DialogResult = DialogResult.OK; }, false);
			// Logout is offered only while a token exists and the window is not in demo mode.
			logoutButton.Enabled = token != "" && !demo;
			// Logout runs after the dialog has closed and been disposed.
			if(dialog.ShowDialog(this) == DialogResult.OK) Logout();
		}
	}

	/// <summary>
	/// Exactly one page is visible at a time, and the matching navigation button is highlighted and
	/// given an accessibility description.
	/// </summary>
	private void Switch(int index) {
		for(int i = 0; i < pages.Length; i++) {
			pages[i].Visible = i == index;
			nav[i].Surface = i == index ? Theme.Selected : Theme.Navy;
			nav[i].TextColor = i == index ? Theme.Blue : Theme.Ink;
			nav[i].AccessibleDescription = i == index ? "当前页面" : "";
			nav[i].Invalidate();
		}
		// The network-test control is hidden on page 2 (settings), which has its own speed button.
		networkTest.Visible = index != 2;
		Actions();
		if(index == 1) UpdateTransferSummary();
	}
	private void SetStatus(string text, bool error = false) {
		// Status writes after closing starts or after disposal are dropped; errors are shown in
		// red, everything else in the muted colour.
		if(closing || IsDisposed) return;
		status.Text = text; status.ForeColor = error ? Color.FromArgb(183, 55, 68) : Theme.Muted;
	}
	// 刷新登录后的状态
	private void SetClock(Dictionary<string, object> response) {
		// Both keys are required; the exception propagates to the caller, so ApplyAuth stops
		// before unlocking.
		if(!response.ContainsKey("card") || !response.ContainsKey("time"))
			throw new Exception("服务器未提供授权时间，请升级服务端");
		card = Cloud.Map(response["card"]);
		// expires_at and time are treated as Unix seconds; clock receives server time and deadline
		// together.
		long deadline = Convert.ToInt64(card["expires_at"], System.Globalization.CultureInfo.InvariantCulture);
		clock.Set(Convert.ToInt64(response["time"], System.Globalization.CultureInfo.InvariantCulture), deadline);
		string tail = Cloud.Text(card, "tail");
		// Converts the Unix deadline to local time; for example, 86400 becomes 1970-01-02 00:00
		// UTC shown in the local zone.
		string expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
			.AddSeconds(deadline).ToLocalTime().ToString("yyyy-MM-dd HH:mm");
		license.Text = "卡密尾号 " + tail + "   ·   到期 " + expires;
		settingsLicense.Text = "尾号 " + tail + " · 到期 " + expires;
	}
	private void ApplyAuth(Dictionary<string, object> auth) {
		// authEpoch is bumped on every login and logout, and space usage is reset either way.
		authEpoch += 1; ResetSpaceUsage();
		// A null auth means signed out: the token and license text are cleared and the window is
		// locked.
		if(auth == null) {
			token = ""; license.Text = ""; settingsLicense.Text = "请验证卡密"; clock.Clear(); locked = true; return;
		}
		token = Cloud.Text(auth, "token"); SetClock(auth);
		// The queue owner is the card id, which is set just before by SetClock; LoadQueue then
		// reads that owner's records.
		pendingQueueOwner = Cloud.Text(card, "id");
		locked = false;
		LoadQueue();
	}
	private bool Ready() {
		// When the deadline has passed, a server check is started and the current command is
		// dropped rather than deferred.
		if(token == "" || locked) { SetStatus("请验证有效卡密。", true); return false; }
		if(clock.Due) { CheckDeadline(); return false; }
		return true;
	}
	private async void CheckDeadline() {
		// Does nothing without a session or while another server call runs, and a check that is
		// not yet due only rewrites the license label.
		if(token == "" || locked || busy) return;
		if(!clock.Due) {
			license.Text = "卡密尾号 " + (card == null ? "" : Cloud.Text(card, "tail"));
			return;
		}
		// busy disables the session-dependent controls through Actions while the server is asked.
		busy = true;
		license.Text = "正在校验授权…";
		Actions();
		try {
			// The API call runs on the thread pool with the window's lifetime token; the
			// continuation resumes on the UI thread.
			Dictionary<string, object> response = await Task.Run(() => Cloud.Api("card.me", null, token, lifetime.Token));
			SetClock(response);
			busy = false;
			Switch(0);
			TryPromptLogin();
		} catch(OperationCanceledException) {
			if(!IsDisposed) Expire("授权已到期，请重新登录。");
		} catch(CloudError ex) when(ex.Status == 401) {
			busy = false; Expire(ex.Message);
		} catch(Exception ex) {
			license.Text = "授权校验失败";
			SetStatus("当前未连接：" + ex.Message + "，稍后自动重试。", true);
			busy = false;
			Actions();
		}
	}
	private void PowerChanged(object sender, PowerModeChangedEventArgs e) {
		// After the machine wakes, the deadline may have passed during sleep; Post runs the check
		// on the UI thread.
		if(e.Mode == PowerModes.Resume && IsHandleCreated) Post(CheckDeadline);
	}
	private void Expire(string message) {
		if(closing) return;
		if(saveDialog != null) saveDialog.InvalidateAuthorization();
		// All session state is dropped before operations are cancelled and the views are cleared.
		locked = true; token = ""; authEpoch += 1; clock.Clear(); migrationWaiting = false; migrationTimer.Stop();
		CancelOperations();
		ResetSpaceUsage();
		license.Text = ""; settingsLicense.Text = "授权已失效"; files.Items.Clear(); folders.Clear();
		// The folder map is reset to only the root entry before the tree is redrawn.
		folders[""] = "你的空间"; RenderTree(); SetStatus(message, true);
		promptPending = true; TryPromptLogin();
	}
	private void CancelOperations() {
		foreach(CancellationTokenSource value in new[] { cancel, queueCancel, planCancel })
			if(value != null) {
				// A source may already have been disposed; that exception is logged and the loop
				// continues with the rest.
				try { value.Cancel(); } catch(ObjectDisposedException e) { Debug.WriteLine(e); }
			}
	}
	private void Actions() {
		if(closing || IsDisposed) return;
		// ready also requires no server call in progress, while the network test and license
		// management only need a token.
		bool ready = token != "" && !locked && !busy;
		networkTest.Enabled = settingsSpeed.Enabled = token != "" && !locked;
		manageLicense.Enabled = token != "";
		save.Enabled = mkdir.Enabled = refresh.Enabled = ready;
		parent.Enabled = ready && current != "";
		expand.Enabled = collapse.Enabled = ready;
		bool hasSelection = files.CheckedItems.Count > 0 || files.SelectedItems.Count > 0;
		remove.Enabled = ready && hasSelection;
		// Adding downloads also needs a loaded queue and no planning in progress.
		add.Enabled = ready && !planning && !queueLoading && !queueLoadFailed && hasSelection;
		previous.Enabled = ready && page > 1; next.Enabled = ready && hasMore;
		tree.Enabled = files.Enabled = ready;
		// cancelPlan and retryQueue are null until BuildJobs has run.
		if(cancelPlan != null) {
			cancelPlan.Visible = planning;
			cancelPlan.Enabled = planning;
		}
		if(retryQueue != null) {
			retryQueue.Visible = queueLoadFailed;
			retryQueue.Enabled = !queueLoading;
		}
		// Actions 在登录、刷新和任务操作后都会集中调用；这里同步下载页两组选择按钮
		UpdateJobActions();
	}
	private void UpdateJobActions() {
		if(closing || IsDisposed || renderingJobs) return;
		// Decisions depend on the single job returned by Selected(), even when several rows are
		// selected.
		QueueJob selected = Selected();
		// 读取完成前 visibleJobs 可能仍是旧空列表；按钮必须保持禁用而非误判“已清空”
		bool ready = !locked && !queueLoading && !queueLoadFailed;
		pause.Enabled = selected != null && ready && CanPause(selected);
		resume.Enabled = selected != null && ready &&
			(CanResume(selected) || selected.State == "等待中");
		retry.Enabled = selected != null && ready && selected.State != "已完成";
		// Restart is allowed only while the job has no cancellation source attached.
		restart.Enabled = selected != null && ready && selected.Cancel == null;
		open.Enabled = selected != null && selected.State == "已完成";
		details.Enabled = selected != null;
		if(sourceSame != null) {
			sourceSame.Enabled = selected != null;
			sourceParent.Enabled = sourceDirectory != null;
			sourceAll.Enabled = sourceDirectory != null;
		}
		// Directory actions need an active source filter, a finished filter load, and at least one
		// visible job.
		if(groupActions != null) groupActions.Enabled = ready && sourceDirectory != null &&
			!filterLoading && visibleJobs.Length > 0;
		UpdateSourceCaption();
	}

	private void UpdateSourceCaption() {
		if(sourceCaption == null) return;
		// Shows either the loading state, the failure state, or the filter and job count. Because
		// the directory is appended straight after the root name, a filter of "/a" with 3 jobs
		// reads "你的空间/a · 3 个文件".
		sourceCaption.Text = queueLoading ? "正在读取本地下载记录…"
			: queueLoadFailed ? "下载记录读取失败，请点击重试读取记录"
			: (sourceDirectory == null ? "全部来源目录" : "你的空间" + sourceDirectory) +
				" · " + visibleJobs.Length + " 个文件";
	}

	/// <summary>
	/// Adds the queue-state check to Ready, so queue commands stay blocked while records are
	/// loading or after a failed load.
	/// </summary>
	private bool QueueReady() {
		if(!Ready()) return false;
		if(queueLoading || queueLoadFailed) {
			SetStatus(queueLoading ? "正在读取下载记录，请稍候；你可以继续浏览空间。"
				: "下载记录未成功读取，请先点击重试读取记录；原记录已保留。", true);
			return false;
		}
		return true;
	}

	private void Post(Action fn) {
		// Without a window handle the action is dropped silently.
		if(IsDisposed || !IsHandleCreated) return;
		try { BeginInvoke(new Action(delegate {
			// Closing or disposal is checked again when the delegate runs, since the form may
			// close between posting and execution; BeginInvoke throwing because the handle is gone
			// is logged.
			if(!IsDisposed && !closing) fn();
		})); } catch(InvalidOperationException e) { Debug.WriteLine(e); }
	}
}
