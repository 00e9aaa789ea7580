namespace PriroTec.Conductor.Settings.Provisioning;

// Local project DTOs.
public sealed record IdentityPatProfile(string Slug, string Kind, string ActorRole, bool CanIssueChildren, string Status);
