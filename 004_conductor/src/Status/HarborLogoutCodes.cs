/*
 * Builds the coded error and result texts for logging out of the registry host in sandbox shells.
 * Each builder formats a message from its code and also hands the same named values to
 * CodedText.Of, so callers get both readable text and the raw fields.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Status;

public static class HarborLogoutCodes
{
    public const string ShellsNoneCode = "sandbox.harbor.logout.shells.none";
    public const string FailedCode = "sandbox.harbor.logout.failed";
    public const string UnconfirmedCode = "sandbox.harbor.logout.unconfirmed";

    /// <summary>
    /// Reported as a conflict error rather than as a CodedText like the other outcomes.
    /// </summary>
    internal static ConductorError ShellsNone() => ConductorError.Conflict(ShellsNoneCode,
            ConductorMessages.Text(ShellsNoneCode));

    internal static CodedText Failed(string shell, int exitCode, string output) =>
        CodedText.Of(FailedCode, ConductorMessages.Text(FailedCode, ("shell", shell),
                ("registry", SystemStatusService.RegistryHost), ("exitCode", exitCode), ("output", output)),
            ("shell", shell), ("registry", SystemStatusService.RegistryHost), ("exitCode", exitCode),
            ("output", output));

    /// <summary>
    /// Shares the unconfirmed code with Unmeasured; the "#remains" suffix only selects a different
    /// message key.
    /// </summary>
    internal static CodedText Remains(string shell, string output) =>
        Unconfirmed("remains", shell, output, ConductorMessages.Text(UnconfirmedCode + "#remains",
            ("shell", shell), ("registry", SystemStatusService.RegistryHost), ("output", output)));

    internal static CodedText Unmeasured(string shell, string output) =>
        Unconfirmed("unmeasured", shell, output, ConductorMessages.Text(UnconfirmedCode + "#unmeasured",
            ("shell", shell), ("registry", SystemStatusService.RegistryHost), ("output", output)));

    /// <summary>
    /// Adds the reason as its own field, because Remains and Unmeasured both use the same code and
    /// only this field tells them apart.
    /// </summary>
    private static CodedText Unconfirmed(string reason, string shell, string output, string text) =>
        CodedText.Of(UnconfirmedCode, text, ("reason", reason), ("shell", shell),
            ("registry", SystemStatusService.RegistryHost), ("output", output));
}
