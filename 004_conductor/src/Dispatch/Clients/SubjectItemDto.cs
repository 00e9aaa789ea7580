/*
 * Describes one subject item by label, description and path patterns, compared by reference.
 */
namespace PriroTec.Conductor.Dispatch.Clients;

public sealed record SubjectItemDto(
    string Label,
    string Description,
    IReadOnlyList<string> PathPatterns);
