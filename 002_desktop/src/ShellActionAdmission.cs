using Microsoft.Extensions.Logging;

namespace PriroTec.Conductor.Desktop;

// Tray-menu click admission policy: asks ShellActionGate for a verdict and
// writes one Information line describing it.
internal sealed class ShellActionAdmission
{
    readonly ShellActionGate gate;
    readonly ILogger log;

    public ShellActionAdmission(ShellActionGate gate, ILogger log)
    {
        this.gate = gate;
        this.log = log;
    }

    // Returns the gate verdict without throwing; callers gate dispatch
    // themselves.
    public GateVerdict Admit(ShellCommand command, bool hostRunning)
    {
        var name = ShellArgs.Name(command);
        var verdict = gate.Admit(command);
        switch (verdict)
        {
            case GateVerdict.Busy:
                log.LogInformation(
                    "Kabuk eylemi {Command} yok sayildi: onceki eylem suruyor",
                    name);
                break;
            case GateVerdict.Updating:
                log.LogInformation(
                    "Kabuk eylemi {Command} yok sayildi: guncelleme suruyor",
                    name);
                break;
            default:
                log.LogInformation("Kabuk eylemi: {Command} (servis {HostState})",
                    name, hostRunning ? "calisiyor" : "durmus");
                break;
        }
        return verdict;
    }
}
