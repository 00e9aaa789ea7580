namespace PriroTec.Conductor.Settings;

/// <summary>One validated machine setting row. The store holds OVERRIDES only; the
/// absence of a key means "appsettings/env default applies" (resolution lives in
/// <see cref="ConductorSettings"/>).</summary>
public sealed record MachineSetting(string Key, string Value, DateTimeOffset UpdatedAt);
