/*
 * Closed set of screen branches, numbered implicitly from zero in declaration order.
 */
namespace PriroTec.ProbeSuite.Orchestration.Screens;

/// <summary>Ekran kollari.</summary>
public enum ScreenPath
{
    Surulebilirlik,
    KapasiteTavani,
    Efor,
}
