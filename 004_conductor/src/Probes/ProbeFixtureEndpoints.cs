/*
 * Builds the fixture listing: it reads version records, optionally filtered by scenario, flags the
 * last record of each scenario id as latest, projects versions and fixtures into views, and adds
 * the "probe-fixtures" ledger entry when found.
 */
using PriroTec.Conductor.Settings;
using Microsoft.AspNetCore.Http;

namespace PriroTec.Conductor.Probes;

/// <summary>픽스처 목록 — 관제실 트리가 데스크(1.4R)에 매달리지 않도록 여라드 전용 읽기 엔드포인트.</summary>
public static class ProbeFixtureEndpoints
{
    public static IResult GetFixtures(string? scenario, IProbeFixtureStore store, IStoreMigrationLedger ledger)
    {
        // Blank or whitespace input becomes null instead of an empty filter, and surrounding
        // spaces are stripped.
        var name = string.IsNullOrWhiteSpace(scenario) ? null : scenario.Trim();
        var records = store.List(name);
        // Latest means last in List's order within each case-sensitive scenario id; records A1,
        // B1, A2 mark A2 and B1.
        var latest = records.GroupBy(v => v.ScenarioId, StringComparer.Ordinal)
            .Select(g => g.Last().Id).ToHashSet(StringComparer.Ordinal);
        IReadOnlyList<ProbeScenarioVersionView> versions = [.. records.Select(v => new ProbeScenarioVersionView(v.Id, v.ScenarioId, v.PackageId, v.CreatedAt,
                latest.Contains(v.Id),
                [.. v.Fixtures.Select(f => new ProbeFixtureView(f.Id, f.Kind, f.BaselineRef, f.FileName, f.Size, f.CreatedAt))]))];
        // Seed stays null when the ledger has no such entry.
        var seed = ledger.Find("probe-fixtures");
        return Results.Ok(new ProbeFixtureListView(versions, seed is null ? null : StoreMigrationView.Of(seed)));
    }
}

/// <summary>시나리오 버전별 픽스처 목록 — 트리는 버전을 펼친다. open은 버전 id만 받는다.</summary>
public sealed record ProbeFixtureListView(IReadOnlyList<ProbeScenarioVersionView> Versions, object? Seed);
public sealed record ProbeScenarioVersionView(string Id, string ScenarioId, string PackageId, DateTimeOffset CreatedAt, bool Latest,
    IReadOnlyList<ProbeFixtureView> Fixtures);
