/*
 * Each catalog read returns a tuple of nullable data and a nullable failure text, and takes a
 * cancellation token.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Konu-ogesi olcumunun iki katalog okumasi.</summary>
public interface IBuildSubjectItemInputs
{
    Task<(IReadOnlyList<SubjectItem>? Items, string? Failure)> ReadItemsAsync(CancellationToken ct);

    Task<(IReadOnlyList<string>? Labels, string? Failure)> ReadPhaseLabelsAsync(BuildRequest request, CancellationToken ct);
}
