/*
 * String constants for readiness reporting. They name the slots within a phase area, the four
 * results a check can have, and the scopes readiness is judged at: machine, project, lane and
 * profile.
 */
using PriroTec.ProbeSuite;
using PriroTec.ProbeSuite.Scenarios;
using PriroTec.Conductor.Dispatch.Pat;
using PriroTec.Conductor.Dispatch.Profiles;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Readiness;

public static class PhaseAreaSlots
{
    public const string Warnings = "warnings";
    public const string Unmeasured = "unmeasured";
    public const string Partial = "partial";
}

public static class ReadinessResults
{
    public const string Ok = "ok";
    public const string Broken = "broken";
    public const string Warning = "warning";
    public const string Unmeasured = "unmeasured";
}

public static class ReadinessScopes
{
    public const string Machine = "makine";
    public const string Project = "proje";
    public const string Lane = "yuva";
    public const string Profile = "profil";
}
