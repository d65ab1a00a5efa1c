using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// Runs the service calls and the multi-connection transfers for the client:
// "api" posts one action to Cloud.Origin, "transfer" downloads a ticket's url.
internal static class Worker
{
	private static readonly object Sync = new object();
	private static CancellationTokenSource stop = new CancellationTokenSource();
	private static int running;

	static Worker()
	{
		// Raised to at least 64 so parallel range requests to one host are not held back by the
		// per-host default.
		ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 64);
	}

	public static Dictionary<string, object> Run(Dictionary<string, object> command, CancellationToken cancel)
	{
		return Run(command, cancel, null, null, 0, null);
	}

	// limit: 0 uses the ticket's max_connections as the server set it.
	public static Dictionary<string, object> Run(Dictionary<string, object> command, CancellationToken cancel,
		Action<long, long, double> progress, Action<int> connections, int limit, Action<string> phase)
	{
		CancellationTokenSource linked;
		// Taken under the lock, so the link is to the current stop source rather than one StopAll
		// is replacing.
		lock (Sync) linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, stop.Token);
		Interlocked.Increment(ref running);
		try
		{
			// A command that is already cancelled sends nothing.
			linked.Token.ThrowIfCancellationRequested();
			string kind = Cloud.Text(command, "command");
			if (kind == "api")
				return Call(Cloud.Text(command, "action"), command["body"], Cloud.Text(command, "token"), linked.Token);
			if (kind == "transfer")
				return Transfer(Cloud.Map(command["ticket"]), Cloud.Text(command, "destination"), linked.Token,
					progress, connections, limit, phase);
			throw new ArgumentException("未知命令：" + kind);
		}
		finally
		{
			Interlocked.Decrement(ref running);
			linked.Dispose();
		}
	}

	public static void StopAll()
	{
		lock (Sync)
		{
			stop.Cancel();
			// A fresh source, so calls made after StopAll do not start out cancelled.
			stop = new CancellationTokenSource();
		}
	}

	public static void Cleanup()
	{
		StopAll();
		// Waits up to 3 s for running calls to end, then returns either way.
		SpinWait.SpinUntil(() => Volatile.Read(ref running) == 0, 3000);
	}

	private static Dictionary<string, object> Call(string action, object body, string token, CancellationToken cancel)
	{
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Cloud.Origin + "/api/" + action);
		request.Method = "POST"; request.ContentType = "application/json; charset=utf-8";
		request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
		if (token != "") request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
		byte[] data = Encoding.UTF8.GetBytes(Cloud.Json.Serialize(body ?? Cloud.Body()));
		using (cancel.Register(request.Abort))
		{
			try
			{
				using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
					return Cloud.Map(Cloud.Json.DeserializeObject(ReadText(response)));
			}
			catch (WebException error) { throw Failure(error, cancel, false); }
		}
	}

	private static string ReadText(WebResponse response)
	{
		using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
	}

	private static Exception Failure(WebException error, CancellationToken cancel, bool download)
	{
		// An abort surfaces as a WebException, so cancellation is checked first and reported as
		// such.
		if (cancel.IsCancellationRequested) return new OperationCanceledException(cancel);
		HttpWebResponse response = error.Response as HttpWebResponse;
		if (response == null) return new CloudError("无法连接服务：" + error.Message, 0);
		using (response)
		{
			string text = "";
			try { text = ReadText(response); } catch (IOException) { } catch (WebException) { }
			return Failure((int)response.StatusCode, text, response.Headers["Retry-After"], download);
		}
	}

	private static CloudError Failure(int status, string text, string retryAfter, bool download)
	{
		Dictionary<string, object> body = null;
		try { body = Cloud.Json.DeserializeObject(text) as Dictionary<string, object>; } catch (ArgumentException) { } catch (InvalidOperationException) { }
		string message = body == null ? "" : Cloud.Text(body, "error"), reason = body == null ? "" : Cloud.Text(body, "reason");
		// For downloads, 403, 404 and 410 always read as grant_rejected, whatever reason the body
		// gave.
		if (download && (status == 403 || status == 404 || status == 410)) reason = "grant_rejected";
		if (message == "") message = (download ? "下载服务返回 " : "服务返回 ") + status;
		int seconds;
		// Only a whole number of seconds is read from Retry-After; a date or a missing header
		// gives 0.
		return new CloudError(message, status, reason, int.TryParse(retryAfter, out seconds) ? seconds : 0);
	}

	private sealed class Segment
	{
		public long Start, End, Done;
		public long Next { get { return Start + Done; } }
	}

	private static Segment[] Plan(long size, int count)
	{
		// count is clamped to 1..size and the last range takes the remainder. Plan(10, 3) gives
		// [0,3), [3,6) and [6,10); size 0 gives one empty range.
		count = (int)Math.Max(1, Math.Min(count, size));
		long step = size / count;
		return Enumerable.Range(0, count).Select(i => new Segment
		{
			Start = i * step, End = i == count - 1 ? size : (i + 1) * step
		}).ToArray();
	}

	// The ranges already on disk stay for the same identity and size ("保留断点").
	private static Segment[] Resume(string state, string part, string identity, long size)
	{
		try
		{
			// Any mismatch or read failure returns null, and the caller plans afresh.
			Dictionary<string, object> saved = Cloud.Map(Cloud.Json.DeserializeObject(File.ReadAllText(state)));
			if (Cloud.Text(saved, "identity") != identity || Convert.ToInt64(saved["size"]) != size ||
				!File.Exists(part) || new FileInfo(part).Length != size) return null;
			return ((IEnumerable)saved["ranges"]).Cast<object>().Select(row => ((IEnumerable)row).Cast<object>()
				.Select(Convert.ToInt64).ToArray()).Select(r => new Segment { Start = r[0], End = r[1], Done = r[2] }).ToArray();
		}
		catch (Exception) { return null; }
	}

	private static void Keep(string state, string identity, long size, Segment[] segments)
	{
		File.WriteAllText(state, Cloud.Json.Serialize(Cloud.Body("identity", identity, "size", size,
			"ranges", segments.Select(s => new[] { s.Start, s.End, Interlocked.Read(ref s.Done) }).ToArray())));
	}

	private static Dictionary<string, object> Transfer(Dictionary<string, object> ticket, string destination,
		CancellationToken cancel, Action<long, long, double> progress, Action<int> connections, int limit, Action<string> phase)
	{
		string url = Cloud.Text(ticket, "url"), identity = Cloud.Text(ticket, "identity");
		long size = Convert.ToInt64(ticket["size"]);
		int count = ticket.ContainsKey("max_connections") ? Convert.ToInt32(ticket["max_connections"]) : 1;
		if (limit > 0) count = Math.Min(count, limit);
		string part = destination + ".part", state = destination + ".part.json";
		Segment[] segments = Resume(state, part, identity, size) ?? Plan(size, count);
		if (phase != null) phase("downloading");
		object gate = new object();
		int active = 0;
		Stopwatch clock = Stopwatch.StartNew();
		long startBytes = segments.Sum(s => s.Done), lastReport = 0, lastKeep = 0;
		using (CancellationTokenSource stopSegments = CancellationTokenSource.CreateLinkedTokenSource(cancel))
		using (FileStream file = new FileStream(part, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
		{
			// The part file has its full size from the start, so each range writes at its own
			// offset and Resume's length check holds.
			file.SetLength(size);
			Action report = delegate
			{
				long received = segments.Sum(s => Interlocked.Read(ref s.Done));
				if (progress != null) progress(received, size, (received - startBytes) / Math.Max(0.001, clock.Elapsed.TotalSeconds));
			};
			Action<int> change = delegate(int delta)
			{
				lock (gate) { active += delta; if (connections != null) connections(active); }
			};
			Action<Segment> fetch = delegate(Segment segment)
			{
				byte[] buffer = new byte[65536];
				int stalls = 0;
				while (segment.Next < segment.End)
				{
					stopSegments.Token.ThrowIfCancellationRequested();
					HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Cloud.DownloadUri(url));
					request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
					// The range end is inclusive, hence End - 1.
					request.AddRange(segment.Next, segment.End - 1);
					long before = segment.Done;
					using (stopSegments.Token.Register(request.Abort))
					{
						try
						{
							using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
							using (Stream stream = response.GetResponseStream())
							{
								// Any other status, such as a full 200 response, would start at
								// byte 0 and land at the wrong offset.
								if (response.StatusCode != HttpStatusCode.PartialContent) throw new CloudError("下载服务未按分段返回数据", 0);
								int length;
								while (segment.Next < segment.End && (length = stream.Read(buffer, 0,
									(int)Math.Min(buffer.Length, segment.End - segment.Next))) > 0)
								{
									// All connections share one stream, so setting Position and
									// writing must happen under one lock.
									lock (file) { file.Position = segment.Next; file.Write(buffer, 0, length); }
									Interlocked.Add(ref segment.Done, length);
									long now = clock.ElapsedMilliseconds;
									if (now - Interlocked.Read(ref lastReport) >= 250) { Interlocked.Exchange(ref lastReport, now); report(); }
									if (now - Interlocked.Read(ref lastKeep) >= 1000)
									{
										Interlocked.Exchange(ref lastKeep, now);
										// The state file is written at most about once a second,
										// after a flush, under the same lock as the data writes.
										lock (file) { file.Flush(); Keep(state, identity, size, segments); }
									}
								}
							}
						}
						catch (WebException error) { throw Failure(error, stopSegments.Token, true); }
						catch (IOException) when (stopSegments.IsCancellationRequested) { throw new OperationCanceledException(stopSegments.Token); }
					}
					// A request that adds no bytes counts as a stall. Three in a row fail the
					// range, and any progress resets the count.
					stalls = segment.Done == before ? stalls + 1 : 0;
					if (stalls >= 3) throw new CloudError("下载连接中断", 0);
				}
			};
			// Each connection blocks on its stream: it gets a thread of its own, not one of the pool's.
			// At most count connections: resumed ranges beyond that wait for a free one.
			ConcurrentQueue<Segment> open = new ConcurrentQueue<Segment>(segments.Where(s => s.Next < s.End));
			// Threads = min(max(1, count), ranges left). When every range is already done, no
			// thread starts and WaitAll returns at once.
			Task[] tasks = Enumerable.Range(0, Math.Min(Math.Max(1, count), open.Count)).Select(_ => Task.Factory.StartNew(delegate
			{
				change(1);
				try { Segment segment; while (open.TryDequeue(out segment)) fetch(segment); }
				catch { stopSegments.Cancel(); throw; }
				finally { change(-1); }
			}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)).ToArray();
			try { Task.WaitAll(tasks); }
			catch (AggregateException error)
			{
				Exception[] errors = error.Flatten().InnerExceptions.ToArray();
				// The first error that is not a cancellation is rethrown, so a real failure is not
				// hidden behind the cancellations it set off in the other connections.
				throw errors.FirstOrDefault(e => !(e is OperationCanceledException)) ?? new OperationCanceledException(cancel);
			}
			finally
			{
				// State is kept on failure and cancellation too, so the next run can resume from
				// it.
				lock (file) { file.Flush(); Keep(state, identity, size, segments); }
			}
			report();
		}
		if (phase != null) phase("verifying");
		string hash;
		using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(part))
			hash = string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
		string expected = Cloud.Text(ticket, "sha256").ToLowerInvariant();
		// An empty expected hash skips the check. A mismatch removes the part and state files, so
		// the next try starts over.
		if (expected != "" && expected != hash)
		{
			File.Delete(part); File.Delete(state);
			throw new Exception("文件校验失败，已删除不完整数据，请重试");
		}
		if (phase != null) phase("writing");
		// File.Move does not overwrite, so an existing file is removed first.
		if (File.Exists(destination)) File.Delete(destination);
		File.Move(part, destination);
		File.Delete(state);
		return Cloud.Body("size", size, "sha256", hash, "connections", segments.Length);
	}

	/// <summary>
	/// Self-check that returns the number of groups passed, 4, or throws at the first failure.
	/// </summary>
	public static int Verify()
	{
		int checks = 0;
		// The step is 3097416; the last range picks up the 2 leftover bytes and ends at 12389666.
		Segment[] plan = Plan(12389666, 4);
		if (plan.Length != 4 || plan[0].Start != 0 || plan[3].End != 12389666 || plan.Skip(1).Any(s => s.Start != plan[Array.IndexOf(plan, s) - 1].End))
			throw new Exception("分段计划未覆盖整个文件");
		if (Plan(2, 8).Length != 2) throw new Exception("小文件分段数超过字节数");
		checks++;
		string folder = Path.Combine(Path.GetTempPath(), "yl-worker-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		try
		{
			string part = Path.Combine(folder, "a.part"), state = part + ".json";
			File.WriteAllBytes(part, new byte[10]);
			Segment[] kept = Plan(10, 2); kept[0].Done = 3;
			Keep(state, "file-1", 10, kept);
			Segment[] resumed = Resume(state, part, "file-1", 10);
			if (resumed == null || resumed[0].Done != 3 || resumed[1].Start != 5) throw new Exception("断点未保留");
			if (Resume(state, part, "file-1:new-generation", 10) != null) throw new Exception("重新下载仍使用旧断点");
			checks++;
		}
		finally { Directory.Delete(folder, true); }
		CloudError limited = Failure(429, "{\"error\":\"请求过于频繁\",\"reason\":\"rate_limited\"}", "7", false);
		CloudError rejected = Failure(403, "", null, true);
		if (limited.Status != 429 || limited.Reason != "rate_limited" || limited.RetryAfter != 7 || limited.Message != "请求过于频繁" ||
			rejected.Reason != "grant_rejected" || Failure(403, "", null, false).Reason == "grant_rejected")
			throw new Exception("服务错误状态或原因丢失");
		checks++;
		using (CancellationTokenSource cancelled = new CancellationTokenSource())
		{
			cancelled.Cancel();
			try { Run(Cloud.Body("command", "api", "action", "card.me", "body", null, "token", ""), cancelled.Token); throw new Exception("已取消调用仍发送"); }
			catch (OperationCanceledException) { checks++; }
		}
		return checks;
	}
}
