/*
 * Exception for cloud calls that carries a numeric status, a reason that is never null, and a
 * retry-after count.
 */
using System;

internal sealed class CloudError : Exception
{
	public readonly int Status, RetryAfter;
	public readonly string Reason;

	public CloudError(string message, int status) : this(message, status, "", 0) { }

	public CloudError(string message, int status, string reason, int retryAfter) : base(message)
	{
		Status = status;
		Reason = reason ?? "";
		RetryAfter = retryAfter;
	}
}
