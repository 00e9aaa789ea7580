namespace PriroTec.Conductor.Cli;

/// <summary>
/// <c>conductor-cli turns wait</c> hattin veriyi aldigi arayuz: hedefe gore okuma, yalnizca okuma. Teslim tarafinin kendi
/// <c>IBuildSource</c>'undan ayri tutulur — orada ID tek baslik, burada hedef tek basliktir ve okunan listenin tamamidir.
/// </summary>
internal interface ITurnsSource
{
    Task<TurnsSnapshot> ReadAsync(string coordinator, CancellationToken ct);

    /// <summary>Tek bir turun kapanis durumunu okur.</summary>
    Task<TurnClosure> ReadClosureAsync(string turnId, CancellationToken ct);
}
