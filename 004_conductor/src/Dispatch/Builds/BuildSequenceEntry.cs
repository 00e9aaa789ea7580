namespace PriroTec.Conductor.Dispatch.Builds;

/// <summary>
/// Arama ciktisinda bulunan tek bir surum sabiti: adi, numarasi ve bulundugu yol.
/// </summary>
public sealed record BuildSequenceEntry(string Name, int Number, string Path);
