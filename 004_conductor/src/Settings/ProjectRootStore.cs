/*
 * Defines an immutable record linking a project name to a path and update time.
 */
namespace PriroTec.Conductor.Settings;

/// <summary>
/// Records compare by value, so two entries match only if all three fields match.
/// </summary>
public sealed record ProjectRoot(string Project, string Path, DateTimeOffset UpdatedAt);
