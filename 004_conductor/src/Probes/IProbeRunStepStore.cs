/*
 * Store of probe run steps: upsert a batch and get a count back, or list steps by set label or by
 * run.
 */
using System.Text.Json;
using Dapper;
using PriroTec.ProbeSuite;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;

public interface IProbeRunStepStore
{
    int Upsert(IReadOnlyList<ProbeRunStepRecord> steps);

    IReadOnlyList<ProbeRunStepRecord> BySet(string setLabel);

    IReadOnlyList<ProbeRunStepRecord> ByRun(string runId);
}
