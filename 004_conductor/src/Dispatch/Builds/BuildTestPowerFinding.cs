namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>Bir test gucu bulgusu: kodu, dosyasi, satiri (varsa) ve iletisi.</summary>
public sealed record BuildTestPowerFinding(BuildTestPowerCode Code, string Path, int? Line, string Message)
{
    /// <summary>Kodun tel adi.</summary>
    public static string JsonCode(BuildTestPowerCode code) => SqliteBuildJobStore.Wire(code);

    public string Describe() => $"{JsonCode(Code)} {Path}{(Line is { } line ? ":" + line : "")} {Message}";
}
