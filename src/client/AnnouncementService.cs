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
		Func<Dictionary<string, object>> run = null;
		if (Suppress || !authorized()) return;
		bool gate = false;
		Task<Dictionary<string, object>> pending;
		try
		{
			System.Threading.Monitor.Enter(Sync, ref gate);
			if (shown) return;
			if (request == null)
			{
				if (run == null) run = delegate { return Fetch(token); };
				request = Task.Run(run);
			}
			pending = request;
		}
		finally { if (gate) System.Threading.Monitor.Exit(Sync); }
		Dictionary<string, object> notice = await pending;
		if (!authorized() || notice == null || owner.IsDisposed || owner.Disposing || !owner.Visible) return;
		gate = false;
		try
		{
			System.Threading.Monitor.Enter(Sync, ref gate);
			if (shown) return;
			shown = true;
		}
		finally { if (gate) System.Threading.Monitor.Exit(Sync); }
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
