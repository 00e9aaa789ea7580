namespace PriroTec.Conductor.Dispatch.Commits;

/// <summary>Faz commit'inin turu: seridin kendi faz commit'i ya da kabul sonrasi birlestirme.</summary>
public enum PhaseCommitKind
{
    Phase,
    Integration,
}
