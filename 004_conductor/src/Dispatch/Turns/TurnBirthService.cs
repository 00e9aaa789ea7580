/*
 * Defines TurnBirthOutcome, the string outcomes of starting a turn: pending, born, born but idle,
 * not confirmed, ambiguous, launch failed, or awaiting a build. BornIdle is a value separate from
 * Born.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Ledger.Cli;
using Ledger.Cli.Services;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Dispatch.Local;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Errors;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Readiness;
using PriroTec.Conductor.Settings;
using PriroTec.LmStudio;

namespace PriroTec.Conductor.Dispatch.Turns;

public static class TurnBirthOutcome
{
    public const string Pending = "pending";
    public const string Born = "born";
    public const string BornIdle = "born-idle";
    public const string NotConfirmed = "not-confirmed";
    public const string Ambiguous = "ambiguous";
    public const string LaunchFailed = "launch-failed";
    public const string AwaitingBuild = "awaiting-build";
}
