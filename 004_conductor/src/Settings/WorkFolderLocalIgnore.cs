using PriroTec.Conductor.Errors;

namespace PriroTec.Conductor.Settings;

/// <summary>
/// Yerel (commit edilmeyen) ignore isleminin sonucu: durum jetonu, exclude dosyasinin yolu,
/// eklenen pattern ve kodlu aciklama metni.
/// </summary>
public sealed record WorkFolderLocalIgnore(string Status, string? ExcludePath, string? Pattern, CodedText DetailText)
{
    /// <summary>Aciklama metninin duz hali.</summary>
    public string Detail => DetailText.Text;
}

/// <summary>
/// Yerel ignore sonuc metinlerinin stabil kodlari.
/// </summary>
public static class WorkFolderLocalIgnoreCodes
{
    /// <summary>Dosya zaten ignore; ekleme yapilmadi.</summary>
    public const string AlreadyIgnored = "work.folder.local.ignore.already.ignored";

    /// <summary>Pattern yerel ignore'a eklendi.</summary>
    public const string Added = "work.folder.local.ignore.added";

    /// <summary>Pattern yerel ignore'da zaten vardi.</summary>
    public const string AlreadyPresent = "work.folder.local.ignore.already.present";

    /// <summary>Tum yerel ignore kodlari.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> All = new[] { AlreadyIgnored, Added, AlreadyPresent };
}
