/*
 * Builds coded warnings for a Docker-backed sandbox shell. Each factory pairs a stable code with
 * catalog text from ConductorMessages, and passes the same values as named parameters. Start, exit
 * and timeout failures share one shell-failed code. They are told apart by a reason parameter and
 * by a catalog key that ends in #start, #exit or #timeout.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Status;

/// <summary>Harbor (sandbox) shell classifier warning codes.</summary>
public static class HarborShellCodes
{
    public const string DockerMissingCode = "sandbox.harbor.docker.missing";
    public const string DaemonUnreachableCode = "sandbox.harbor.daemon.unreachable";
    /// <summary>
    /// The catalog entries are looked up as this code plus "#start", "#exit" or "#timeout", so
    /// renaming this code also means renaming those three entries.
    /// </summary>
    public const string ShellFailedCode = "sandbox.harbor.shell.failed";

    internal static CodedText DockerMissing(string shell) =>
        CodedText.Of(
            DockerMissingCode,
            ConductorMessages.Text(DockerMissingCode, ("shell", shell)),
            ("shell", shell));

    /// <summary>
    /// The parameter names match the placeholders handed to the catalog text, so the structured
    /// values and the sentence carry the same exit code and output.
    /// </summary>
    internal static CodedText DaemonUnreachable(string shell, int exitCode, string output) =>
        CodedText.Of(
            DaemonUnreachableCode,
            ConductorMessages.Text(DaemonUnreachableCode, ("shell", shell), ("exitCode", exitCode), ("output", output)),
            ("shell", shell),
            ("exitCode", exitCode),
            ("output", output));

    internal static CodedText StartFailed(string shell, string error) =>
        ShellFailed("start", shell, ConductorMessages.Text(ShellFailedCode + "#start", ("shell", shell), ("error", error)), error: error);

    /// <summary>
    /// Only exitCode and output are given here; seconds and error are still passed to CodedText.Of
    /// as null entries, so every shell-failed warning offers the same keys.
    /// </summary>
    internal static CodedText Exited(string shell, int exitCode, string output) =>
        ShellFailed("exit", shell, ConductorMessages.Text(ShellFailedCode + "#exit", ("shell", shell), ("exitCode", exitCode), ("output", output)), exitCode: exitCode, output: output);

    internal static CodedText TimedOut(string shell, int seconds) =>
        ShellFailed("timeout", shell, ConductorMessages.Text(ShellFailedCode + "#timeout", ("shell", shell), ("seconds", seconds)), seconds: seconds);

    /// <summary>
    /// Json carries the reason as a parameter under the shared shell-failed code; text is the
    /// full human sentence taken from the <c>#reason</c> catalog entry.
    /// </summary>
    private static CodedText ShellFailed(
        string reason, string shell, string text,
        int? seconds = null, int? exitCode = null, string? output = null, string? error = null) =>
        CodedText.Of(
            ShellFailedCode,
            text,
            ("reason", reason), ("shell", shell), ("seconds", seconds), ("exitCode", exitCode), ("output", output), ("error", error));
}
