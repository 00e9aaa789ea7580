/*
 * Builds the coded errors and texts for Harbor registry login. Message text comes from
 * ConductorMessages by code, and the same values are attached as parameters. Input problems become
 * Rejected errors. No login shells is a Conflict. Shell outcomes become CodedText, which carries
 * the shell name and, for exits, the registry host, exit code and output.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Status;

public static class HarborLoginCodes
{
    /// <summary>
    /// These codes double as ConductorMessages keys; the username and secret codes are looked up
    /// with a "#reason" suffix.
    /// </summary>
    public const string ShellsNoneCode = "sandbox.harbor.login.shells.none";
    public const string UsernameInvalidCode = "sandbox.harbor.login.username.invalid";
    public const string SecretInvalidCode = "sandbox.harbor.login.secret.invalid";
    public const string CredentialsRejectedCode = "sandbox.harbor.login.credentials.rejected";
    public const string FailedCode = "sandbox.harbor.login.failed";
    public const string TimedOutCode = "sandbox.harbor.login.timeout";
    public const string RunFailedCode = "sandbox.harbor.login.run.failed";

    internal static ConductorError ShellsNone() => ConductorError.Conflict(ShellsNoneCode,
        ConductorMessages.Text(ShellsNoneCode));

    // reason: "required" ya da "format"; deger hicbir zaman metne yazilmaz.
    internal static ConductorError UsernameInvalid(string reason) => Invalid(UsernameInvalidCode, reason);

    /// <summary>
    /// Uses the same reason contract as UsernameInvalid.
    /// </summary>
    internal static ConductorError SecretInvalid(string reason) => Invalid(SecretInvalidCode, reason);

    internal static CodedText CredentialsRejected(string shell, int exitCode, string output) =>
        Exited(CredentialsRejectedCode, shell, exitCode, output);

    internal static CodedText Failed(string shell, int exitCode, string output) =>
        Exited(FailedCode, shell, exitCode, output);

    internal static CodedText TimedOut(string shell, int seconds) =>
        CodedText.Of(TimedOutCode, ConductorMessages.Text(TimedOutCode, ("shell", shell), ("seconds", seconds)),
            ("shell", shell), ("seconds", seconds));

    internal static CodedText RunFailed(string shell, string error) =>
        CodedText.Of(RunFailedCode, ConductorMessages.Text(RunFailedCode, ("shell", shell), ("error", error)),
            ("shell", shell), ("error", error));

    /// <summary>
    /// Example: Invalid(SecretInvalidCode, "format") looks up the message key
    /// "sandbox.harbor.login.secret.invalid#format". The reason alone goes into Extensions.
    /// </summary>
    private static ConductorError Invalid(string code, string reason) =>
        ConductorError.Rejected(code, ConductorMessages.Text(code + "#" + reason)) with
        {
            Extensions = ErrorParams.Of(("reason", reason))
        };

    /// <summary>
    /// The registry host comes from SystemStatusService.RegistryHost, not from the caller, and
    /// appears in both the message and the parameters.
    /// </summary>
    private static CodedText Exited(string code, string shell, int exitCode, string output) =>
        CodedText.Of(code, ConductorMessages.Text(code, ("shell", shell),
                ("registry", SystemStatusService.RegistryHost), ("exitCode", exitCode), ("output", output)),
            ("shell", shell), ("registry", SystemStatusService.RegistryHost), ("exitCode", exitCode),
            ("output", output));
}
