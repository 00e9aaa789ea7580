namespace PriroTec.ProbeSuite.State;

/// <summary>Karar, okunan kayit degistikten sonra geldi (karsilastir-ve-yaz tutmadi).</summary>
public sealed class CasMismatchException(string id) : Exception($"kampanya kaydi degisti: {id}");
