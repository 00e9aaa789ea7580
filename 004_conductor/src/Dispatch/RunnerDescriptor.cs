namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// Capability surface for one runner the dispatch tool can target. Each runner
/// also has its own MCP handlers that take typed parameters (pass_mode, timeout,
/// claude tier override) directly; this descriptor only captures the parameters
/// the generic dispatch tool shares across runners.
/// </summary>
/// <param name="Name">Runner registry key, e.g., "claude", "codex", "lm_studio", "slow_lane".</param>
/// <param name="Label">Brief description shown in the agent prompt.</param>
/// <param name="Tier">One of: "local", "subscription", "fallback". Drives cost-ranking in the agent prompt.</param>
/// <param name="ModelSource">
/// Where the agent learns this runner's model from. One of:
/// "lm_studio.primary_model" (reads /api/v0/models — use for runners that actually
/// hit the llama.cpp server; current model may diverge from model_profiles YAML
/// because the user's active JIT'd model wins over the YAML default),
/// "model_profiles.&lt;runner&gt;.default_model" (reads YAML — fine for runners that
/// don't touch the LM Studio server, like claude / codex / slow_lane),
/// "profile:&lt;key&gt;" (draft runner profile selected by key),
/// "alias:&lt;alias&gt;" (draft runner profile resolved through
/// <c>model_profiles.aliases</c>),
/// or "fixed:&lt;model&gt;" (literal, e.g., provider-served id).
/// </param>
/// <param name="RequiresWorktree">True if the tool needs a worktree path to operate.</param>
/// <param name="RequiresProfileSync">True if the tool reads YAML profiles (client_overrides.yaml).</param>
/// <param name="Enabled">
/// Whether the runner is currently selectable. Defaults to <c>true</c>
/// so descriptors lacking feature-flag plumbing remain selectable. Failed-
/// dependency config load disables only the runner whose own dependencies were
/// verified; feature flags add additional runner-specific gates.
/// </param>
/// <param name="EnabledKey">
/// Feature-flag key (e.g., <c>"runners.slow_lane.enabled"</c>) that
/// <see cref="PriroTec.Conductor.Client.RunnerAvailability"/> looks up. Null
/// means no flag check applies — the runner is available iff
/// <paramref name="Enabled"/> is true.
/// </param>
public sealed record RunnerDescriptor(
    string Name,
    string Label,
    string Tier,
    string ModelSource,
    bool RequiresWorktree,
    bool RequiresProfileSync,
    bool Enabled = true,
    string? EnabledKey = null);
