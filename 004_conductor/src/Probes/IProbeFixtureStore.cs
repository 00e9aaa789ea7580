/*
 * Store of probe scenario fixtures. It seeds a package's scenarios, finds versions by scenario or
 * by version id, lists them, and reads raw fixture content as bytes or null.
 */
using System.Security.Cryptography;
using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;

public interface IProbeFixtureStore
{
    ProbeFixtureSeedResult Seed(string packageId, IReadOnlyList<ProbeScenarioContent> scenarios);

    ProbeScenarioVersion? Latest(string scenarioId);

    ProbeScenarioVersion? Find(string versionId);

    IReadOnlyList<ProbeScenarioVersion> List(string? scenarioId = null);

    byte[]? ReadContent(string fixtureId);
}
