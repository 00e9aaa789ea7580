/*
 * Results of refreshing the agent runtime kit: the outcome is updated or current, and its verdict
 * is verified, failed or unmeasured.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Ledger.Cli.Services;
using PriroTec.Conductor.Hosting;
using PriroTec.Conductor.Persistence;
using PriroTec.Conductor.Settings;

namespace PriroTec.Conductor.Sandbox;

public static class AgentRuntimeKitRefreshOutcomes
{
    public const string Updated = "updated";
    public const string Current = "current";
}

public enum AgentRuntimeKitVerdict
{
    Verified,
    Failed,
    Unmeasured
}
