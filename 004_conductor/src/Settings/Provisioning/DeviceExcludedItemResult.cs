namespace PriroTec.Conductor.Settings.Provisioning;

// 1つの除外アイテム。除外理由は露出しない。
public sealed record DeviceExcludedItemResult(
    int Index,
    string Kind,
    string ProfileSlug,
    string KeyId,
    IReadOnlyList<string> Projects);
