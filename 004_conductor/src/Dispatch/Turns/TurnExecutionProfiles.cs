using System.Text.Json.Serialization;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Local;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// Yerel model bosaltma raporu.
/// </summary>
public sealed record LocalUnloadReport(
    IReadOnlyList<string> Unloaded,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Tur yurutme profili cozumleme ipucu.
/// </summary>
public sealed record TurnProfileContext(
    string? Project,
    int? TaskNumber,
    int? PhaseNumber,
    string? Intent,
    string? Lane,
    string? WorkType,
    string? Scope,
    string? Stack,
    string? PhaseStatus = null,
    string? Role = null)
{
    /// <summary>
    /// Onceden elde edilen yerel model rezervasyonu.
    /// </summary>
    public LocalModelReservation? Reservation { get; init; }
}
