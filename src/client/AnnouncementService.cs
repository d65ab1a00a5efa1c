/*
 * Shows a server announcement at most once per process, as a modal dialog over the given form. The
 * first authorized call starts one background fetch, and later calls await that same task. The
 * shown flag, guarded by Sync, lets only one caller open the dialog. A failed fetch leaves a
 * cached null, so no announcement appears later.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class AnnouncementService
{
	private static readonly object Sync = new object();
	private static Task<Dictionary<string, object>> request;
	private static bool shown;
	public static bool Suppress;

	public static async void ShowOnOpen(Form owner, string token, Func<bool> authorized)
	{
		if (Suppress || !authorized()) return;
		Task<Dictionary<string, object>> pending;
		lock (Sync)
		{
			if (shown) return;
			if (request == null) request = Task.Run(delegate { return Fetch(token); });
			pending = request;
		}
		Dictionary<string, object> notice = await pending;
		// Authorization and the form are checked again because either can change while the fetch
		// runs.
		if (!authorized() || notice == null || owner.IsDisposed || owner.Disposing || !owner.Visible) return;
		lock (Sync)
		{
			if (shown) return;
			shown = true;
		}
		try { using (AnnouncementDialog dialog = new AnnouncementDialog(notice)) dialog.ShowDialog(owner); }
		catch (InvalidOperationException) { }
	}

	private static Dictionary<string, object> Fetch(string token)
	{
		try
		{
			Dictionary<string, object> result = Cloud.Api("card.announcement", null, token);
			return result.ContainsKey("announcement") && result["announcement"] != null ? Cloud.Map(result["announcement"]) : null;
		}
		catch { return null; }
	}
}
