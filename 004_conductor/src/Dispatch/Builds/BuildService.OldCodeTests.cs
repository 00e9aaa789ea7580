/*
 * Turns a build request into an old-code measurement by reading the changed paths, keeping only
 * those classed as tests, reading their diff, and running the detector on each eligible test file
 * at the head commit. Each hard stop is thrown as a rejected ConductorException keyed by a message
 * id. Unparsed diff entries, unreadable files and detector skips are gathered as undetermined
 * notes and do not stop the run. Small records for read stamps, read lookups and file sizes
 * follow.
 */
using System.Text.Json;
using PriroTec.ChildProcess;
using PriroTec.Conductor.Budget;
using PriroTec.Conductor.Carrier;
using PriroTec.Conductor.Data;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Logging;
using PriroTec.Conductor.Messages;
using PriroTec.Conductor.Mcp;
using PriroTec.Conductor.Memory;
using PriroTec.Conductor.Velocity;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using SystemTextEncoding = System.Text.Encoding;
using ModelContextProtocol.Protocol;

namespace PriroTec.Conductor.Dispatch.Builds;

public sealed partial class BuildService : IShutdownDrain
{
    public async Task<BuildRequest> ResolveOldCodeTestsAsync(BuildRequest request, CancellationToken ct)
    {
        var (changes, reason) = await ReadChangesAsync(request, request.RepoPath, ct);
        if (changes is null)
            throw ConductorException.Rejected(
                "build.oldcode.changes.unknown",
                ConductorMessages.Text("build.oldcode.changes.unknown", ("reason", reason)));
        if (changes.Paths.Count == 0)
            throw ConductorException.Rejected(
                "build.oldcode.no.change",
                ConductorMessages.Text("build.oldcode.no.change", ("range", changes.Range), ("origin", changes.Origin)));
        var allPaths = changes.Paths;
        var testPaths = allPaths.Where(p => BuildSizeReport.RoleOf(p) == BuildFileRole.Test).ToList();
        if (testPaths.Count == 0)
            throw ConductorException.Rejected(
                "build.oldcode.no.tests",
                ConductorMessages.Text("build.oldcode.no.tests#no.files", ("range", changes.Range)));
        // The diff covers only test paths: a copy of the change set has Paths swapped for the
        // filtered list.
        var (diff, diffReason) = await gate.ReadDiffAsync(request.RepoPath, changes with { Paths = testPaths }, ct);
        if (diff is null)
            throw ConductorException.Rejected(
                "build.oldcode.diff.unread",
                ConductorMessages.Text("build.oldcode.diff.unread", ("reason", diffReason)));
        var tests = new List<BuildOldCodeTest>();
        var undetermined = new List<string>(
            diff.Unparsed.Select(u => ConductorMessages.Text("build.oldcode.undetermined#unparsed", ("entry", u))));
        // Deleted, binary and unrecognised-language files are dropped silently and add no
        // undetermined note.
        foreach (var file in diff.Files.Where(f => !f.Deleted && !f.Binary && BuildTestPowerPatterns.LanguageOf(f.Path) != BuildSourceLanguage.None))
        {
            // Files are read at changes.Head, so detection sees the changed version; a failed read
            // records its reason and moves on.
            var (text, textReason) = await trees.ReadBlobAsync(request.RepoPath, changes.Head, file.Path, ct);
            if (text is null)
            {
                undetermined.Add(textReason);
                continue;
            }
            var (found, skipped) = BuildOldCodeDetector.Detect(file, text);
            tests.AddRange(found);
            undetermined.AddRange(skipped);
        }
        // At most ten undetermined notes go into the message, and "-" is shown when there are
        // none.
        if (tests.Count == 0)
            throw ConductorException.Rejected(
                "build.oldcode.no.tests",
                ConductorMessages.Text("build.oldcode.no.tests", ("range", changes.Range), ("undetermined",
                    undetermined.Count == 0 ? "-" : string.Join("; ", undetermined.Take(10)))));
        // The test count is capped at 500, so 501 detected tests reject the request.
        if (tests.Count > 500)
            throw ConductorException.Rejected(
                "build.oldcode.too.many",
                ConductorMessages.Text("build.oldcode.too.many", ("count", tests.Count), ("max", 500)));
        var oldCode = new BuildOldCode(changes.Base, tests, testPaths, undetermined);
        // Probe is cleared, so the returned request carries only old-code data anchored on the
        // change set's base commit.
        return request with { Kind = BuildMeasurementKind.OldCode, Probe = null, OldCode = oldCode };
    }
}

public sealed record BuildReadStamp(string DispatchId, string? Absence = null);

/// <summary>
/// Either part may be null: Stamp is the committed read and Unwritten is the note for a read the
/// store did not accept.
/// </summary>
public sealed record BuildReadLookup(BuildJobRead? Stamp, string? Unwritten);

public sealed record BuildFileSize(string Path, int Baseline, int Head, int Threshold, BuildFileRole Role, BuildSizeChange Change);
