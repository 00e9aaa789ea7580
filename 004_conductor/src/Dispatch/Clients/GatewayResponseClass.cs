namespace PriroTec.Conductor.Dispatch.Clients;

/// <summary>Gateway adresi/yanitinin sinifi.</summary>
public enum GatewayResponseClass
{
    Ok,
    NotHttp,
    Unreachable,
    Timeout,
    NotFound,
    Html,
    NotEnvelope,
    Unauthorized,
    HttpError,
}
