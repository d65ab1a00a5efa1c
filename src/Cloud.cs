/*
 * Sends portal commands through Worker.Run and adds the checks and retry rules around them.
 * ApiWithWait routes every API call through ServiceWait.Run, so rate-limited and busy replies are
 * retried. Ticket requests also pass a two-slot semaphore shared across all callers. DownloadPlan
 * pages through a plan and checks that it stays consistent. FinishSpaceOperation polls a queued
 * operation until it leaves a pending state. TransferObserved fetches a new ticket when a grant is
 * rejected. The remaining helpers validate download URLs, format byte counts and make file names
 * usable on Windows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;

internal static class Cloud
{
    public const string Origin = "https://portal.example";
    /// <summary>
    /// A new serializer is built on every access. Its limit is 33554432 characters, which is 32 ×
    /// 1024 × 1024.
    /// </summary>
    public static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = 33554432 }; } }
    /// <summary>
    /// A missing key gives an empty string, and a key holding null also gives one through
    /// Convert.ToString.
    /// </summary>
    public static string Text(Dictionary<string, object> obj, string key) { return obj.ContainsKey(key) ? Convert.ToString(obj[key]) : ""; }
    /// <summary>
    /// This is a direct cast: a value that is not a dictionary throws InvalidCastException, and
    /// null comes back as null.
    /// </summary>
    public static Dictionary<string, object> Map(object obj) { return (Dictionary<string, object>)obj; }
    /// <summary>
    /// Arguments alternate key, value, key, value. A repeated key keeps its last value, and an odd
    /// count throws when the loop reads pairs[i + 1].
    /// </summary>
    public static Dictionary<string, object> Body(params object[] pairs)
    {
        var result = new Dictionary<string, object>();
        for (int i = 0; i < pairs.Length; i += 2) result[(string)pairs[i]] = pairs[i + 1];
        return result;
    }
    public static Dictionary<string, object> Api(string action, Dictionary<string, object> body, string token)
    {
        return Api(action, body, token, CancellationToken.None);
    }

    public static Dictionary<string, object> Api(string action, Dictionary<string, object> body, string token, CancellationToken cancel, Action<string> notice = null)
    {
        return ApiWithWait(action, body, token, cancel, notice, null, null);
    }

    /// <summary>
    /// requesting runs before every attempt, retries included, and waiting is told the error and
    /// the delay before each retry pause.
    /// </summary>
    public static Dictionary<string, object> SpaceTicket(Dictionary<string, object> body, string token,
        CancellationToken cancel, Action requesting, Action<CloudError, int> waiting)
    {
        return ApiWithWait("card.space.ticket", body, token, cancel, null, requesting, waiting);
    }

    private static Dictionary<string, object> ApiWithWait(string action, Dictionary<string, object> body, string token,
        CancellationToken cancel, Action<string> notice, Action requesting, Action<CloudError, int> waiting)
    {
        // The gate is chosen by action name, so a ticket request made through Api is limited as
        // well.
        bool transfer = action == "card.space.ticket";
        // Waiting sits outside the try, so a cancelled wait throws before the finally block and
        // never releases a slot it did not take.
        if (transfer) ticketGate.Wait(cancel);
        try
        {
            // No custom wait is passed, so ServiceWait.Run uses its built-in one-second countdown.
            return ServiceWait.Run(() =>
            {
                if (requesting != null) requesting();
                return Worker.Run(Body("command", "api", "action", action, "body", body, "token", token), cancel);
            }, cancel, notice, null, waiting);
        }
        finally { if (transfer) ticketGate.Release(); }
    }

    /// <summary>
    /// Collects the whole plan page by page. Total must stay between 0 and 20000 and be the same on
    /// every page. Once a plan token is held, every later page must return the same token.
    /// </summary>
    public static Dictionary<string, object> DownloadPlan(object ids, string token,
        CancellationToken cancel, Action<string> notice = null)
    {
        var files = new List<Dictionary<string, object>>();
        int cursor = 0;
        int expectedTotal = -1;
        string planToken = "";
        while (true)
        {
            var request = Body("file_ids", ids, "cursor", cursor, "plan_token", planToken);
            var result = Api("card.space.plan", request, token, cancel, notice);
            int total = Convert.ToInt32(result["total_files"]);
            if (total < 0 || total > 20000 || expectedTotal >= 0 && total != expectedTotal)
                throw new Exception("下载清单已改变，请重新选择");
            expectedTotal = total;
            string returnedPlan = Text(result, "plan_token");
            if (planToken != "" && planToken != returnedPlan) throw new Exception("下载清单内容已改变");
            planToken = returnedPlan;
            foreach (var item in (System.Collections.IEnumerable)result["files"]) files.Add(Map(item));
            if (notice != null) notice("正在整理下载清单：" + files.Count + " / " + expectedTotal + " 个文件");
            if (!(bool)result["has_more"]) break;
            int next = Convert.ToInt32(result["next_cursor"]);
            // The next cursor must move forward and equal the number of files collected so far.
            // For example, after a first page of 500 files the cursor must be 500.
            if (next <= cursor || next != files.Count) throw new Exception("下载分页未推进");
            cursor = next;
        }
        // After the last page the count must match the total, and every id must be unique.
        if (files.Count != expectedTotal || files.Select(f => Text(f, "id")).Distinct().Count() != files.Count)
            throw new Exception("下载清单不完整或重复");
        return Body("files", files.ToArray(), "total_files", expectedTotal);
    }

    /// <summary>
    /// If the first result is already in a final state, it is returned at once without checking the
    /// id. Otherwise the operation is polled every two seconds for up to 60 minutes.
    /// </summary>
    public static Dictionary<string, object> FinishSpaceOperation(Dictionary<string, object> result,
        string token, CancellationToken cancel, Action<string> progress = null)
    {
        var id = Text(result, "id");
        var clock = Stopwatch.StartNew();
        while (new[] { "queued", "preparing", "pending" }.Contains(Text(result, "state")))
        {
            if (!Regex.IsMatch(id, "^[a-f0-9]{32}$")) throw new Exception("后台任务编号无效");
            if (progress != null) progress(Text(result, "message"));
            if (clock.Elapsed.TotalMinutes > 60) throw new Exception("后台仍在处理，请稍后刷新空间；请勿重复导入。");
            // WaitOne returns true only when cancellation is signalled, which turns the two-second
            // pause into an immediate throw.
            if (cancel.WaitHandle.WaitOne(2000)) cancel.ThrowIfCancellationRequested();
            result = Api("card.space.operation", Body("id", id), token, cancel);
        }
        return result;
    }

    public static Dictionary<string, object> TransferFresh(Func<Dictionary<string, object>> fetch,
        string destination, CancellationToken cancel, Action<long, long, double> progress,
        Action<int> connections, Action<string> notice)
    {
        return TransferObserved(fetch, destination, cancel, progress, connections, notice, null);
    }

    public static Dictionary<string, object> TransferObserved(Func<Dictionary<string, object>> fetch,
        string destination, CancellationToken cancel, Action<long, long, double> progress,
        Action<int> connections, Action<string> notice, Action<string> phase)
    {
        // Counts ticket refetches. A rejected grant is retried twice at most, so there are three
        // transfer attempts in all, and any other CloudError is rethrown at once.
        byte refresh = 0;
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            var ticket = fetch();
            try { return Transfer(ticket, destination, cancel, progress, connections, phase); }
            catch (CloudError error)
            {
                if (error.Reason != "grant_rejected" || refresh >= 2) throw;
                if (notice != null) notice("临时下载地址失效，正在重新获取并保留断点…");
                refresh++;
            }
        }
    }

    /// <summary>
    /// Accepts only absolute https URLs on port 443 with no user info and no fragment, whose host
    /// is on a fixed list or is a subdomain of the first entry.
    /// </summary>
    public static Uri DownloadUri(string url)
    {
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Port != 443 ||
            uri.UserInfo != "" || uri.Fragment != "") throw new Exception("下载地址安全校验失败");
        string host = uri.DnsSafeHost.ToLowerInvariant();
        // The suffix check includes the leading dot, so a host that only ends in the same letters
        // without a dot is rejected.
        if (host != "baidupcs.com" && !host.EndsWith(".baidupcs.com", StringComparison.Ordinal) &&
            host != "d.pcs.baidu.com" && host != "pcs.baidu.com" && host != "pan.baidu.com")
            throw new Exception("下载域名未通过校验");
        return uri;
    }
    public static Dictionary<string, object> Transfer(Dictionary<string, object> ticket, string destination, CancellationToken cancel,
        Action<long, long, double> progress, Action<int> connections = null, Action<string> phase = null)
    {
        // The returned Uri is discarded. The call serves only as a gate that throws before
        // Worker.Run is reached.
        DownloadUri(Text(ticket, "url"));
        return Worker.Run(Body("command", "transfer", "ticket", ticket, "destination", destination),
            cancel, progress, connections, 0, phase);
    }
    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 1536
    /// gives "1.50 KB", and 5 × 1024⁵ gives "5120.00 TB".
    /// </summary>
    public static string Size(double n)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        for (; n >= 1024 && i < units.Length - 1; n /= 1024, i++) { }
        return n.ToString("0.00") + " " + units[i];
    }
    /// <summary>
    /// Replaces invalid characters with '_', trims spaces and dots, caps the name at 160 characters
    /// and falls back to "download" when nothing is left. A name whose part before the first dot is
    /// a reserved device name gets a leading '_', so "con.txt" becomes "_con.txt".
    /// </summary>
    public static string FileName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim(' ', '.');
        if (name.Length > 160) name = name.Substring(0, 160);
        if (name.Length == 0) name = "download";
        string trimmed = name.Split('.')[0].ToUpperInvariant();
        if (trimmed == "CON" || trimmed == "PRN" || trimmed == "AUX" || trimmed == "NUL" ||
            Regex.IsMatch(trimmed, "^(COM|LPT)[1-9]$")) name = "_" + name;
        return name;
    }
    /// <summary>
    /// Two slots, so at most two ticket requests from the whole process are in flight at once.
    /// </summary>
    private static readonly SemaphoreSlim ticketGate = new SemaphoreSlim(2, 2);
}
