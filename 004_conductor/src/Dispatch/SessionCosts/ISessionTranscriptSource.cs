/*
 * A named source that lists transcript files and opens one by path; the stream it returns may be
 * null.
 */
namespace PriroTec.Conductor.Dispatch.SessionCosts;

public interface ISessionTranscriptSource
{
    string Name { get; }

    Task<SessionTranscriptListing> ListAsync(CancellationToken ct);

    Task<Stream?> OpenAsync(string path, CancellationToken ct);
}
