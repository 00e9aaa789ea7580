using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Settings.Provisioning;

// 1つの納品アイテム。
public sealed record DeviceDeliveredItemResult(
    int Index,
    string KeyId,
    DateTime ExpiresAt,
    IReadOnlyList<string> Scopes,
    string EncryptedToken,
    IReadOnlyList<string>? AddedProjects = null,
    IReadOnlyList<string>? RemovedProjects = null);
