namespace PriroTec.ProbeSuite.State;

/// <summary>Bu kimlikle bir kayit zaten var.</summary>
public sealed class RunAlreadyExistsException(string id) : Exception($"kayit zaten var: {id}");
