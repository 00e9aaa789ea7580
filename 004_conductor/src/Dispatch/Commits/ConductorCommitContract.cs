using System.Text.RegularExpressions;

namespace PriroTec.Conductor.Dispatch.Commits;

/// <summary>
/// Arac tarafindan uretilmis commitlerin cozumlenmis kimligi: referans ve faz numarasi. Commit
/// konusundan ("REF Faz N:") ya da hold/ ve evidence/ branch adlarindan cozumlenir.
/// </summary>
public sealed record PhaseCommitOwner(string Ref, int PhaseNumber)
{
    private static readonly Regex Prefix = new(
        @"^(?<ref>[A-Z][A-Z0-9]*-\d+|T#\d+|\d+) Faz (?<phase>\d+):",
        RegexOptions.CultureInvariant);

    private static Regex BranchName(string prefix) => new(
        "^" + Regex.Escape(prefix) + @"(?<ref>[A-Z][A-Z0-9]*-\d+|T#\d+|\d+)-f(?<phase>\d+)$",
        RegexOptions.CultureInvariant);

    private static readonly Regex HoldName = BranchName(HoldPrefix);
    private static readonly Regex EvidenceName = BranchName(EvidencePrefix);
    public const string HoldPrefix = "conductor/hold/";
    public const string EvidencePrefix = "evidence/";

    public static PhaseCommitOwner? Parse(string? subject)
    {
        var match = Prefix.Match((subject ?? string.Empty).TrimStart());
        if (!match.Success || !int.TryParse(match.Groups["phase"].Value, out var phase)) return null;
        return new PhaseCommitOwner(match.Groups["ref"].Value, phase);
    }

    public string HoldBranch => $"{HoldPrefix}{Ref}-f{PhaseNumber}";
    /// <summary>Hold branch adini (conductor/hold/REF-fN) cozer; uymuyorsa null.</summary>
    public static PhaseCommitOwner? ParseHold(string? branch) => ParseBranch(HoldName, branch);
    public string EvidenceBranch => $"{EvidencePrefix}{Ref}-f{PhaseNumber}";
    /// <summary>Evidence branch adini (evidence/REF-fN) cozer; uymuyorsa null.</summary>
    public static PhaseCommitOwner? ParseEvidence(string? branch) => ParseBranch(EvidenceName, branch);

    private static PhaseCommitOwner? ParseBranch(Regex name, string? branch)
    {
        var match = name.Match((branch ?? string.Empty).Trim());
        return match.Success && int.TryParse(match.Groups["phase"].Value, out var phase)
            ? new PhaseCommitOwner(match.Groups["ref"].Value, phase) : null;
    }

    public bool Is(string taskRef, int taskNumber, int phaseNumber) =>
        PhaseNumber == phaseNumber && NamesTask(taskRef, taskNumber);

    /// <summary>
    /// Ref bu task'i mi adlandiriyor? Task referansi, "T#numara" ya da yalin numara kabul edilir.
    /// </summary>
    public bool NamesTask(string taskRef, int taskNumber) =>
        string.Equals(Ref, taskRef, StringComparison.OrdinalIgnoreCase)
        || string.Equals(Ref, $"T#{taskNumber}", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Ref, taskNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>T# oneki atilmis referans: T#13 → "13".</summary>
    public string AddressRef => Ref.StartsWith("T#", StringComparison.Ordinal) ? Ref[2..] : Ref;
    public override string ToString() => $"{Ref} F{PhaseNumber}";
}

/// <summary>Bir lane commiti: sha, ebeveynleri ve konusu. Owner cozumlenemese de parse edilir.</summary>
public sealed record LaneCommit(string Sha, IReadOnlyList<string> Parents, string Subject)
{
    /// <summary>%x1f ile ayrilmis git log bicimi: sha, ebeveynler, konu. Konuda x1f gecerse kalan
    /// parcalar konuya geri birlestirilir.</summary>
    public const string LogFormat = "--format=%H%x1f%P%x1f%s";

    public PhaseCommitOwner? Owner { get; } = PhaseCommitOwner.Parse(Subject);
    // Govdelerin okudugu adlar: konu ve sahibin parcalari.
    public string Message => Subject;
    public string? TaskRef => Owner?.Ref;
    public int? PhaseNumber => Owner?.PhaseNumber;
    public bool IsMerge => Parents.Count > 1;

    public string Describe() => $"{Sha[..Math.Min(10, Sha.Length)]} \"{Subject}\"";

    /// <summary>git log --format=LogFormat ciktisini okur; bicimi bozuk bir satir varsa null doner.</summary>
    public static IReadOnlyList<LaneCommit>? ParseLog(string stdout)
    {
        var commits = new List<LaneCommit>();
        foreach (var raw in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var line = raw.TrimEnd('\r');
            if (line.Trim().Length == 0) continue;
            var parts = line.Split('\x1f');
            if (parts.Length < 3 || parts[0].Trim().Length == 0) return null;
            var parents = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            commits.Add(new LaneCommit(parts[0].Trim(), parents, string.Join('\x1f', parts[2..])));
        }
        return commits;
    }
}
