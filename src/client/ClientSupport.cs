/*
 * Loads the public support content once and uses it to fill a footer label, open support sections
 * in a dialog and download section images. Content caches one fetch task that every caller awaits,
 * so server changes after the first call are not seen. Footer and Show are fire-and-forget and
 * return early if their control was disposed during the wait.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class ClientSupport
{
	private static Task<Dictionary<string, object>> request;
	public static async Task<Dictionary<string, object>> Content()
	{
		if (request == null) request = Task.Run(delegate
		{
			// Older servers remain usable without the optional support CMS panel.
			try { Dictionary<string, object> result = Cloud.Api("public.content", null, ""); return Cloud.Map(result["content"]); } catch { return Cloud.Body(); }
		});
		return await request;
	}
	public static async void Footer(Label label)
	{
		Dictionary<string, object> content = await Content();
		if (label.IsDisposed) return;
		Dictionary<string, object> footer = content.ContainsKey("footer") ? Cloud.Map(content["footer"]) : Cloud.Body();
		// The footer stays blank unless its enabled flag is present and true.
		label.Text = footer.ContainsKey("enabled") && (bool)footer["enabled"] ? Cloud.Text(footer, "content") : "";
	}
	public static async void Show(Form owner, string kind)
	{
		Dictionary<string, object> content = await Content();
		if (owner.IsDisposed) return;
		if (kind == "tutorial") kind = "tutorial_desktop";
		// A missing section falls back to a built-in enabled placeholder, titled by whether the
		// kind starts with "tutorial".
		Dictionary<string, object> section = content.ContainsKey(kind) ? Cloud.Map(content[kind]) : Cloud.Body("enabled", true, "title", kind.StartsWith("tutorial") ? "使用教程" : "联系续费", "content", "请联系服务方续费。");
		// Only an explicit false flag hides a section, and one without the key is shown.
		if (section.ContainsKey("enabled") && !(bool)section["enabled"]) return;
		using (SupportDialog dialog = new SupportDialog(section)) dialog.ShowDialog(owner);
	}
	public static Bitmap Image(string relative)
	{
		// Only root-relative paths are accepted, because a leading double slash would name another
		// host.
		if (!relative.StartsWith("/") || relative.StartsWith("//")) throw new Exception("图片地址无效");
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://yun.example" + relative);
		request.AllowAutoRedirect = false; request.Timeout = 15000;
		using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
		{
			if (response.StatusCode != HttpStatusCode.OK || !response.ContentType.StartsWith("image/")) throw new Exception("图片不可用");
			using (Stream stream = response.GetResponseStream()) using (MemoryStream memory = new MemoryStream())
			{
				byte[] buffer = new byte[8192]; int length;
				while ((length = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					// The size limit is checked before each chunk of up to 8192 bytes is written,
					// so more than 4194304 bytes in total raises an error.
					if (memory.Length + length > 4194304) throw new Exception("图片过大");
					memory.Write(buffer, 0, length);
				}
				memory.Position = 0;
				// Copying into a new Bitmap lets the stream and temporary Image be disposed here,
				// and the caller owns the result.
				using (System.Drawing.Image image = System.Drawing.Image.FromStream(memory)) return new Bitmap(image);
			}
		}
	}
}
