/*
 * State strings for recipe checks. RecipeEvidenceStates grades the evidence for a recipe, and
 * RecipeHardwareStates compares it against hardware. Both sets end with the same IddiaYok value.
 */
using System.Security.Cryptography;
using Dapper;
using PriroTec.Conductor.Persistence;

namespace PriroTec.Conductor.Probes;

public static class RecipeEvidenceStates
{
    public const string Dogrulandi = "DOGRULANDI";
    public const string Dogrulanamadi = "DOGRULANAMADI";
    public const string AltSinir = "ALT_SINIR";
    public const string KvAyrisiyor = "KV_AYRISIYOR";
    public const string IddiaYok = "IDDIA_YOK";
}

public static class RecipeHardwareStates
{
    public const string Eslesiyor = "ESLESIYOR";
    public const string Ayrisiyor = "AYRISIYOR";
    public const string Bilinmiyor = "BILINMIYOR";
    public const string IddiaYok = "IDDIA_YOK";
}
