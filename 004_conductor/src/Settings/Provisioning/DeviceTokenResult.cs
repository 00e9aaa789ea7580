namespace PriroTec.Conductor.Settings.Provisioning;

// Local project DTOs.
public sealed record DeviceTokenResult(
    string Status,
    string MachineId,
    IReadOnlyList<DeviceDeliveredItemResult> Items,
    IReadOnlyList<DeviceExcludedItemResult>? ExcludedItems = null);
