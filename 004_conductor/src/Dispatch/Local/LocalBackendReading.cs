namespace PriroTec.Conductor.Dispatch.Local;

/// <summary>Local backend olcumu: olculdu mu, ulasildi mi, adres, model/yuklu sayisi ve aciklama.</summary>
public sealed record LocalBackendReading(bool Measured, bool Ok, string Address, int? Models, int? Loaded, string Detail);
