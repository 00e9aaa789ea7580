namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>
/// Bulunan pencerenin doğrulama sonucu.
/// </summary>
public sealed record CeilingVerification(
    string State,
    string Why,
    double? FirstTps,
    double? SecondTps,
    double? Drift,
    bool FellToBaseline,
    string LastVerdict);
