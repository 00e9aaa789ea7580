namespace PriroTec.AgentCli;

/// <summary>
/// Baslatilmaya hazir bir <c>claude -p</c> plani: dosya, argv, calisma dizini, ortam ve stdin'den giden prompt.
/// </summary>
public sealed record ClaudePrintCommand(
    string FileName,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory,
    IReadOnlyDictionary<string, string>? Environment,
    string? StandardInput)
{
    /// <summary>Kayit icin okunur komut satiri (prompt stdin'den gider, satira girmez).</summary>
    public string CommandLine => string.Join(" ", new[] { FileName }.Concat(Arguments).Select(WslBridge.ShellQuote));
}
