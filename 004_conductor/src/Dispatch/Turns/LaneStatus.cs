/*
 * Git state for a lane: a dirty-file count, or absence details when it wasn't measured.
 */
using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Dispatch.Turns;

public sealed record LaneGitState(int? DirtyFiles, string? AbsenceCode = null,
                                  IReadOnlyDictionary<string, object?>? AbsenceParams = null)
{
    /// <summary>
    /// A null count marks the state unmeasured, and the error's Code and Params fill the absence
    /// fields.
    /// </summary>
    public static LaneGitState Unmeasured(CodedError absence)
        => new(null, absence.Code, absence.Params);
}
