using System;
using System.Diagnostics;

internal sealed class AuthorizationClock
{
	private readonly Func<long> ticks;
	private readonly long frequency;
	private long anchor, remainingTicks;
	private bool valid;

	public AuthorizationClock() : this(Stopwatch.GetTimestamp, Stopwatch.Frequency) { }

	/// <summary>
	/// The rate is in ticks per second, and the tick source can be injected so tests can drive
	/// time.
	/// </summary>
	public AuthorizationClock(Func<long> source, long rate)
	{
		ticks = source;
		frequency = rate;
	}

	public void Set(long serverTime, long expiresAt)
	{
		// Keep only the server's remaining duration. The local monotonic
		// clock starts at this response, so changing Windows time is irrelevant.
		anchor = ticks();
		// An expired grant clamps to zero, so Due is true at once. For example, Set(100, 110) at
		// rate 1000 gives 10000 ticks.
		remainingTicks = Math.Max(0, expiresAt - serverTime) * frequency;
		valid = true;
	}

	/// <summary>
	/// Due when the clock was never set, was cleared, or the remaining ticks have elapsed.
	/// </summary>
	public bool Due => !valid || ticks() - anchor >= remainingTicks;

	public void Clear()
	{
		valid = false;
		remainingTicks = 0;
	}

	/// <summary>
	/// Returns the number of checks passed. Any failed check throws.
	/// </summary>
	public static int Verify()
	{
		long now = 0;
		AuthorizationClock clock = new AuthorizationClock(() => now, 1000);
		clock.Set(100, 110);
		if (clock.Due) throw new Exception("fresh authorization marked due");
		now = 9999;
		if (clock.Due) throw new Exception("early expiry");
		now = 10000;
		if (!clock.Due) throw new Exception("deadline not detected");
		clock.Set(110, 140); // server-confirmed future renewal
		if (clock.Due) throw new Exception("renewal not accepted");
		clock.Clear();
		if (!clock.Due) throw new Exception("cleared authorization valid");
		// A retained connection can return a response that was already expired
		// while this machine's clock is behind. Such a grant must never arm.
		clock.Set(150, 140);
		if (!clock.Due) throw new Exception("expired server grant valid");
		return 6;
	}
}
