/*
 * Defines a read-only view of a phase resolution that carries the resolution's phases, commits and
 * conflicted files together with a note from the caller.
 */
using PriroTec.Conductor.Dispatch.Clients;
using PriroTec.Conductor.Dispatch.Commits;
using PriroTec.Conductor.Dispatch.Commits.RepoInspection;
using PriroTec.Conductor.Dispatch.Sessions.Durability;
using PriroTec.Conductor.Dispatch.Turns.Locks;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Lmstudio.Status;
using PriroTec.Conductor.Messages;
using PriroTec.LmStudio.Client;
using PriroTec.Conductor.Settings;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Tasks.Store;
using PriroTec.Conductor.Tasks.TaskDocument.Chain;

namespace PriroTec.Conductor.Dispatch.Turns;

/// <summary>
/// As a positional record, it compares all fields by value, but ConflictedFiles is compared by list
/// reference rather than by its contents.
/// </summary>
public sealed record TurnResolutionView(
    int ResolutionPhase,
    int OriginalPhase,
    string OriginalCommit,
    IReadOnlyList<string> ConflictedFiles,
    string CarriedCommit,
    string Note)
{
    /// <summary>
    /// Maps each PhaseResolution property one to one; only the note comes from outside the
    /// resolution, and the conflicted-files list is passed on as returned, not copied here.
    /// </summary>
    public static TurnResolutionView Of(PhaseResolution resolution, string note) => new(
        resolution.ResolutionPhase,
        resolution.OriginalPhase,
        resolution.OriginalCommit,
        resolution.ConflictedFiles,
        resolution.CarriedCommit,
        note);
}
