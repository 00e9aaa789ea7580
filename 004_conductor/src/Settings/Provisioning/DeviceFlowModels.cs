namespace PriroTec.Conductor.Settings.Provisioning;

/// <summary>
/// The POST /api/devices/authorize request body. An item carries <c>kind</c>,
/// <c>profileSlug</c>, <c>projects</c>, <c>actorRole</c>, plus the desired extras below.
/// </summary>
public sealed record DeviceAuthorizeBody(
    DeviceMachineBody Machine,
    IReadOnlyList<DeviceItemBody> Items,
    string PublicKey);

public sealed record DeviceMachineBody(
    string Hostname,
    string Platform,
    string Fingerprint,
    string MachineId);

/// <summary>
/// One requested item. <c>LifetimeSeconds</c> is the desired lifetime; <c>null</c> leaves it to
/// the server default.
/// </summary>
public sealed record DeviceItemBody(
    string Kind,
    string ProfileSlug,
    IReadOnlyList<string> Projects,
    string ActorRole,
    // The acting actor's key id; null where the item declares none.
    string? KeyId,
    // The desired scope set; null where the item declares none.
    IReadOnlyList<string> SelectedScopes,
    int? LifetimeSeconds = null);
