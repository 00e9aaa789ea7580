/*
 * Adds save-by-optional-id and delete to the rule source that turn permission resolution reads, so
 * readers need only listing.
 */
namespace PriroTec.Conductor.Settings;

/// <summary>Kayitli turn izin kurallari deposu.</summary>
public interface ITurnPermissionRuleStore : ITurnPermissionRuleSource
{
    TurnPermissionRuleWrite Save(int? id, string rule, string intent, string? project, string? role, string? lane, string? note);

    bool Delete(int id);
}
