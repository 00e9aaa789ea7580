/*
 * Outcome of one migration step: moved and removed keys, plus a flag for failed or kept statuses.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroTec.Conductor.Settings.Secrets;

public sealed record SecretMigrationResult(string Step, string Status, string? Detail, IReadOnlyList<SecretKey> Moved, IReadOnlyList<SecretKey> Removed)
{
    public const string Skipped = "skipped";

    public const string Kept = "kept";

    public bool NeedsAttention => Status is "failed" or Kept;
}
