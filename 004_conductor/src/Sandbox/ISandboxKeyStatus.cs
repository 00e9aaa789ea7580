/*
 * Checks a sandbox caller's key and returns its state.
 */
using Ledger.Cli.Services;

namespace PriroTec.Conductor.Sandbox;

public interface ISandboxKeyStatus
{
    SandboxKeyState Check(SandboxCaller caller);
}
