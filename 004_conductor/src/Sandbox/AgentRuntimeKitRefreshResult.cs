/*
 * Turns a kit acquisition into a refresh result or a thrown error. A pull failure throws a
 * conductor error that carries the image, pinned ref, exit code and output in both its message and
 * its extensions. Otherwise the result records the kit's pinned ref, digest and previous digest.
 */
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Messages;

namespace PriroTec.Conductor.Sandbox;

public sealed record AgentRuntimeKitRefreshResult(
    string Outcome,
    string PinnedRef,
    string Digest,
    string PreviousDigest,
    DateTimeOffset? CheckedAt)
{
    public static AgentRuntimeKitRefreshResult Of(AgentRuntimeKitAcquisition acquired, DateTimeOffset? checkedAt)
    {
        if (acquired.PullFailure is { } failure)
        {
            throw (ConductorError.Instrument("sandbox.kit.refresh.unverified",
                    ConductorMessages.Text("sandbox.kit.refresh.unverified", ("image", acquired.Kit.Image),
                        ("pinnedRef", acquired.Kit.PinnedRef), ("exitCode", failure.ExitCode), ("output", failure.Output)))
                with { Extensions = ErrorParams.Of(("image", acquired.Kit.Image), ("pinnedRef", acquired.Kit.PinnedRef),
                    ("exitCode", failure.ExitCode), ("output", failure.Output)) }).ToException();
        }

        // Outcome depends only on Updated, and the caller's checkedAt is passed through even when
        // null.
        return new AgentRuntimeKitRefreshResult(acquired.Updated ? "updated" : "current", acquired.Kit.PinnedRef,
            acquired.Kit.Digest, acquired.PreviousDigest, checkedAt);
    }
}
