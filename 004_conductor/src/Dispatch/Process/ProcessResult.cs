/*
 * Exit code and captured output; only exit code zero counts as success.
 */
namespace PriroTec.Conductor.Dispatch.Process;

public sealed record ProcessResult(int ExitCode, string Stdout, string Stderr)
{
    public bool Success => ExitCode == 0;
}
