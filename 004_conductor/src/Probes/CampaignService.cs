/*
 * Defines GpuLockKinds, labels for the kinds of work that take a GPU lock: a probe run, a screen,
 * a sweep, a campaign step, or a turn load.
 */
using System.Text.Json;
using PriroTec.ProbeSuite;
using PriroTec.ProbeSuite.Axes;
using PriroTec.ProbeSuite.Orchestration;
using PriroTec.ProbeSuite.Screens;
using PriroTec.ProbeSuite.Sweeps;
using PriroTec.LmStudio;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Persistence;
using global::Ledger.Cli.Services;

namespace PriroTec.Conductor.Probes;

public static class GpuLockKinds
{
    public const string ProbeRun = "probe-run";
    public const string Screen = "screen";
    public const string Sweep = "sweep";
    public const string CampaignStep = "campaign-step";
    public const string TurnLoad = "turn-load";
}
