using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Persistence;

public sealed record MigrationStep(string Store, MigrationStatus Status, string? BackupPath = null, int Count = 0,
                                   string? Detail = null, bool Needs = false)
{
    public bool NeedsAttention => Needs;

    /// <summary>
    /// Coded form of <see cref="Detail"/>; null when no code is known for the detail.
    /// </summary>
    public CodedText? DetailCoded { get; init; }
    /// <summary>Part refs for <see cref="DetailCoded"/>'s placeholders. Empty by default.</summary>
    public IReadOnlyList<CodedPart> DetailParts { get; init; } = Array.Empty<CodedPart>();
}

public sealed record MigrationReport(IReadOnlyList<MigrationStep> Steps)
{
    public bool AnyMigrated => Steps.Any(s => s.Status == MigrationStatus.Migrated);
}
