namespace PriroTec.Conductor.Desktop;

// Busy/update bookkeeping for shell commands. Plain fields with no
// internal locking.
internal sealed class ShellActionGate
{
    public bool Updating => updateFlow;

    int busy;
    bool updateFlow;
    bool updateCheck;

    public GateVerdict Admit(ShellCommand command)
    {
        if (updateFlow
            && command is ShellCommand.Restart or ShellCommand.Stop
                or ShellCommand.Update or ShellCommand.Exit)
        {
            return GateVerdict.Updating;
        }
        if (updateCheck && command == ShellCommand.Update)
            return GateVerdict.Updating;
        return busy > 0 ? GateVerdict.Busy : GateVerdict.Allowed;
    }

    // Marks a command as running until the returned scope is disposed.
    public IDisposable BeginBusy()
    {
        busy++;
        return new Scope(() => busy--);
    }

    // Update start — null when an update or update check is already
    // running.
    public IDisposable? BeginUpdate()
    {
        if (updateFlow || updateCheck)
            return null;
        updateFlow = true;
        return new Scope(() => updateFlow = false);
    }

    // Update check start — null when an update or update check is already
    // running.
    public IDisposable? BeginUpdateCheck()
    {
        if (updateFlow || updateCheck)
            return null;
        updateCheck = true;
        return new Scope(() => updateCheck = false);
    }

    sealed class Scope : IDisposable
    {
        Action? release;
        public Scope(Action release) => this.release = release;
        public void Dispose()
        {
            release?.Invoke();
            release = null;
        }
    }
}
