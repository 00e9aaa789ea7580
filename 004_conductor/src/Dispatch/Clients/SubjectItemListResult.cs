/*
 * Wraps a read-only list of subject items as one result value.
 */
namespace PriroTec.Conductor.Dispatch.Clients;

public sealed record SubjectItemListResult(
    IReadOnlyList<SubjectItemDto> Items);
