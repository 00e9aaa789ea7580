namespace PriroTec.Conductor.Status;

// Izleyicinin gorunumu: son olcum (henuz yoksa null).
public sealed record SystemStatusView(SystemStatusSnapshot? Last);
