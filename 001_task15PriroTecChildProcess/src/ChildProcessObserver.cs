using System;

namespace PriroTec.ChildProcess;

/// <summary>
/// Diagnostic sink for swallowed problems that shouldn't leak out as exceptions but that callers
/// should be able to see. This interface does not touch the UI layer — the consumer turns it into
/// counter / logger / metric.
/// </summary>
public interface IChildProcessObserver
{
    /// <summary>
    /// Pumps didn't finish on their own after exit (stuck on reading a grandchild's handle); a
    /// forced kill was attempted.
    /// </summary>
    void DrainTimedOut(string fileName, TimeSpan timeout)
    {
    }

    /// <summary>
    /// Even after the kill, the pumps didn't stop, we moved on without waiting on them.
    /// </summary>
    void DrainAbandoned(string fileName)
    {
    }

    /// <summary>
    /// The kill failed (already exited/protected, etc.); the process may linger for a while.
    /// </summary>
    void KillFailed(string fileName, Exception exception)
    {
    }

    /// <summary>
    /// The line callback failed on a stdout/stderr line; the remaining stream is still drained
    /// (without this, a broken callback would backpressure the child). Reported once per stream.
    /// </summary>
    void SinkFailed(string fileName, Exception exception)
    {
    }

    /// <summary>
    /// Repeated line-callback failure summary: reported at end of stream when the failure count
    /// exceeds one.
    /// </summary>
    void SinkFailedRepeatedly(string fileName, int count)
    {
    }
}
