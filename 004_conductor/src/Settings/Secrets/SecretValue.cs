namespace PriroTec.Conductor.Settings.Secrets;

/// <summary>Secret degerini disariya donduren govde.</summary>
public sealed record SecretValueBody(string Value);
