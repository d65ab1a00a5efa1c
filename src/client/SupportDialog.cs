/*
 * Displays one support section as a modal form, with its text in a scrolling top-down panel and a
 * close button docked at the bottom. When the section names an image, the image downloads in the
 * background after the form first appears and is inserted above the text. AnnouncementDialog
 * reuses this layout unchanged for announcement data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class SupportDialog : Form
{
	private readonly FlowLayoutPanel content = new FlowLayoutPanel();
	public SupportDialog(Dictionary<string, object> section)
	{
		int contentWidth;
		Text = Cloud.Text(section, "title");
		Icon = Brand.WindowIcon();
		// Image paths containing tutorial-desktop get a wider window and a 640-pixel column
		// instead of 460.
		bool wide = Cloud.Text(section, "image_url").Contains("tutorial-desktop");
		contentWidth = wide ? 640 : 460;
		ClientSize = wide ? new Size(700, 480) : new Size(520, 570);
		StartPosition = FormStartPosition.CenterParent;
		Font = new Font("Microsoft YaHei UI", 10);
		BackColor = Color.White;
		MinimizeBox = false; MaximizeBox = false;
		content.Dock = DockStyle.Fill; content.FlowDirection = FlowDirection.TopDown;
		content.WrapContents = false; content.AutoScroll = true; content.Padding = new Padding(20);
		Controls.Add(content);
		Label body = Theme.Label(Cloud.Text(section, "content"), 10, Theme.Ink, false);
		body.Width = contentWidth; body.AutoSize = true; body.MaximumSize = new Size(contentWidth, 0);
		content.Controls.Add(body);
		ActionButton close = new ActionButton { Text = "我知道了", Primary = true, Dock = DockStyle.Bottom, Height = 44, DialogResult = DialogResult.OK };
		Controls.Add(close); AcceptButton = close;
		string url = Cloud.Text(section, "image_url");
		if (url != "") Shown += async delegate
		{
			try
			{
				Bitmap bitmap = await Task.Run(delegate { return ClientSupport.Image(url); });
				// The form may close before the download ends. In that case the bitmap is disposed
				// here, and otherwise the PictureBox disposes it.
				if (IsDisposed) { bitmap.Dispose(); return; }
				PictureBox picture = new PictureBox();
				picture.Image = bitmap; picture.Width = contentWidth; picture.Disposed += delegate { bitmap.Dispose(); };
				// Keeps the aspect ratio at column width, clamped to 140–420. For example, 800×600
				// at width 640 gives 480, which is capped to 420.
				picture.Height = Math.Min(420, Math.Max(140, bitmap.Height * contentWidth / Math.Max(1, bitmap.Width)));
				picture.SizeMode = PictureBoxSizeMode.Zoom;
				content.Controls.Add(picture); content.Controls.SetChildIndex(picture, 0);
			}
			catch { }
		};
	}
}

internal sealed class AnnouncementDialog : SupportDialog
{
	public AnnouncementDialog(Dictionary<string, object> notice) : base(notice) { }
}
