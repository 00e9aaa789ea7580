/*
 * Records for build-job history: one entry for each time a job's result was read, with the path
 * named by a Via constant, a fixed retention window, and per-category counts from a retention
 * pass.
 */
namespace PriroTec.Conductor.Dispatch.Builds;

using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

public sealed record BuildJobRead(string JobId, string DispatchId, DateTimeOffset ReadAt, string Via,
    string? Absence = null)
{
    public const string ViaReadBuildResult = "read_build_result";
    public const string ViaRequestBuild = "request_build";
}

public static class BuildRetention
{
    /// <summary>
    /// Ninety days, held as a single shared value.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(90);
}

public sealed record BuildRetentionReport(int Groups, int Jobs, int Requests, int Accepts, int KeptForOpenWork);
