namespace PriroTec.Conductor.Status;

/// <summary>
/// Duzenleme ekranindaki alanin kaynagi: turetildi / secim-gerekli / onerildi.
/// </summary>
public static class ScopeFieldSources
{
    public const string Derived = "turetildi";
    public const string ChoiceRequired = "secim-gerekli";
    public const string Suggested = "onerildi";

    /// <summary>
    /// Alan dolu sayilir: kaynak turetildi veya onerildi ve en az bir deger var.
    /// </summary>
    public static bool Filled(ScopeEditField field)
        => (field.Source is Derived or Suggested) && field.Values.Count > 0;
}

public sealed record ScopeEditField(
    string Name,
    IReadOnlyList<string> Values,
    string Source,
    IReadOnlyList<string> Options,
    string Basis,
    bool Multiple = false,
    IReadOnlyList<string>? Candidates = null);
