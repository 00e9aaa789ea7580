namespace PriroTec.Conductor.Dispatch.Profiles;

/// <summary>
///     Yüklü profil dosyasının değeri: profiller, kurallar, faz geçersiz kılmaları ve varsayılan profil adı.
/// </summary>
public sealed record ExecutionProfileSnapshot(
    IReadOnlyDictionary<string, ExecutionProfile> Profiles,
    IReadOnlyList<ExecutionProfileRule> Rules,
    IReadOnlyList<PhaseProfileOverride> Overrides,
    string DefaultProfile)
{
    /// <summary>Profil adına (kırpılarak) bakılır; bilinmeyen ad null.</summary>
    public ExecutionProfile? Find(string? name) =>
        name != null && Profiles.TryGetValue(name.Trim(), out var p) ? p : null;

    /// <summary>Proje (büyük/küçük harf duyarsız), görev ve faz numarasıyla faz geçersiz kılmasını bulur.</summary>
    public PhaseProfileOverride? FindOverride(string project, int taskNumber, int phaseNumber) =>
        Overrides.FirstOrDefault(o => string.Equals(o.Project, project, StringComparison.OrdinalIgnoreCase)
                                      && o.TaskNumber == taskNumber && o.PhaseNumber == phaseNumber);
}
