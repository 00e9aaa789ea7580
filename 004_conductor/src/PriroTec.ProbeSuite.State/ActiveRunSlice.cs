namespace PriroTec.ProbeSuite.State;

/// <summary>Kampanyanin o an kosan dilimi; dongu bitince hic biri.</summary>
public enum ActiveRunSlice
{
    None,
}
