using System;
using System.Text;

namespace PriroTec.ChildProcess;

/// <summary>
/// External process call's behavior settings. Surface independent; callers can tune behavior
/// without depending on a specific UI context.
/// </summary>
public sealed record ChildProcessOptions
{
    /// <summary>Default post-drain wait for stdout/stderr pumps.</summary>
    public static readonly TimeSpan DefaultDrainTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Grace window for the pumps to reach EOF after exit / after a forcible kill. Without it a
    /// grandchild that inherited the pipe handles holds both pumps open and the await never returns.
    /// </summary>
    public TimeSpan DrainTimeout
    {
        get;
        init;
    } = DefaultDrainTimeout;

    /// <summary>
    /// Stdout/stderr encoding. <see langword="null"/> — the process default. Stdin is always
    /// written as <b>UTF-8 without BOM</b> regardless of this; only the read encoding may differ.
    /// </summary>
    public Encoding? StreamEncoding
    {
        get;
        init;
    }

    /// <summary>
    /// When there is no line callback for a stream, read it as raw chunks rather than as lines.
    /// Binary or unterminated output then does not have to be split on \n. With a line callback
    /// the stream is always read line by line.
    /// </summary>
    public bool ReadUnstreamedRaw
    {
        get;
        init;
    }

    /// <summary>
    /// When a stdout line callback is set, only keep roughly the last N characters of stdout in
    /// memory (bounded memory for long runs). <see langword="null"/> — keep the entire output.
    /// </summary>
    public int? StreamedStdoutTailChars
    {
        get;
        init;
    }

    /// <summary>Message used when the process fails to start (surface-tied/translated).</summary>
    public Func<string, string> StartFailedMessage
    {
        get;
        init;
    } = static file => "Process baslatilamadi: " + file;

    /// <summary>The header added when the buffer is trimmed (surface-tied/translated).</summary>
    public Func<long, string> TrimmedHeader
    {
        get;
        init;
    } = static count => $"[... {count} karakter kirpildi]";
}
