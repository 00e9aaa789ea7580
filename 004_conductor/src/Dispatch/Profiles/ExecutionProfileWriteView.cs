/*
 * Flattens a profile create or update result into a view record that carries the profile's fields
 * and enabled models, plus a localized notice naming those models.
 */
using PriroTec.Conductor.Messages;


namespace PriroTec.Conductor.Dispatch.Profiles;


/// <summary>Human summary of a profile create/update.</summary>
public sealed record ExecutionProfileWriteView(
    string Name,
    ModelSpec Primary,
    DateTimeOffset UpdatedAt,
    ModelSpec Fallback,
    IReadOnlyList<EnabledModel> EnabledModels,
    string Notice)
{
    /// <summary>
    /// Notice stays null when no models were enabled; otherwise each model's Describe() text is
    /// comma-joined into the "models" argument, so two models yield "first, second".
    /// </summary>
    public static ExecutionProfileWriteView Of(ExecutionProfileWrite write) =>
        new(write.Profile.Name, write.Profile.Primary, write.Profile.UpdatedAt, write.Profile.Fallback,
            write.EnabledModels,
            write.EnabledModels.Count == 0 ? null :
                ConductorMessages.Text("turn.profile.models.enabled",
                    ("models", string.Join(", ", write.EnabledModels.Select(m => m.Describe())))));
}
