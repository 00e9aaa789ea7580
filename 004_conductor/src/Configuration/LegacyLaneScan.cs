namespace PriroTec.Conductor.Configuration;

/// <summary>
/// Eski serit anahtarlarinin taranmis OLCUMU. SourcesMeasured, degerlerin kaynak
/// saglayicilarinin olculebildigini (yapilandirmanin bir kok oldugunu) soyler; her
/// degerin hangi kaynaktan geldigi <see cref="LegacyLaneValue.Source"/> satirinda izlenir.
/// </summary>
public sealed record LegacyLaneScan(
	System.Collections.Generic.IReadOnlyList<LegacyLaneValue> Values,
	System.Collections.Generic.IReadOnlyList<string> SourceConflicts,
	bool SourcesMeasured);
