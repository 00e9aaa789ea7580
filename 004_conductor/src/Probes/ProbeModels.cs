using System.Security.Cryptography;

namespace PriroTec.Conductor.Probes;

/// <summary>Metadata of one stored fixture; the image bytes are read on demand.</summary>
public sealed record ProbeFixtureSummary(
    string Id, string ScenarioId, string Kind, string BaselineRef,
    string FileName, long Size, DateTimeOffset CreatedAt);

/// <summary>One version (an immutable record).</summary>
public sealed record ProbeScenarioVersion(
    string Id, string ScenarioId, string PackageId, DateTimeOffset CreatedAt,
    IReadOnlyList<ProbeFixtureSummary> Fixtures);

public sealed record ProbeFixtureSeedResult(int AddedVersions, int AddedFixtures);

public static class ProbeFixtureHash
{
    /// <summary>Fixture content hash.</summary>
    public static string Of(byte[] content) =>
        Convert.ToHexStringLower(SHA256.HashData(content));
}
