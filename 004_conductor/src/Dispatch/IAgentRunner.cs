namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// One agent a phase can be launched cold with.
///
/// The name is the roster's <c>runner</c> key, the argument the lane passes,
/// and ALSO the profile directory (<c>agent-profiles/&lt;runner&gt;/</c>).
///
/// <see cref="Label"/> is the user-visible spelling only; identity
/// keys on <see cref="Name"/>.
///
/// The tier, model source, and isolation flags are the agent's CONTRACT, read
/// by every gate instead of string-matching the name in its own file. A new
/// runner overrides these; a new gate does not grow a string comparison.
/// </summary>
public interface IAgentRunner
{
    /// <summary>
    /// The roster <c>runner</c> key AND the profile directory
    /// (<c>agent-profiles/&lt;Name&gt;/</c>) — one seam, not two.
    /// </summary>
    string Name { get; }

    /// <summary>The user-visible spelling. Defaults to <see cref="Name"/>.</summary>
    string Label => Name;

    /// <summary>
    /// The tier every (role, workType) pair under this agent resolves to.
    /// Defaults to frontier.
    /// </summary>
    string Tier => "frontier";

    /// <summary>
    /// The model-source key that feeds <c>ModelResolver</c>: the ordered
    /// verification-model list for this agent's tier and last-resort fallback,
    /// and the key checked first against pinned work-behavior overrides.
    /// Deliberately decoupled from <see cref="Name"/> — a runner supplies its
    /// own profile directory, not its own model list.
    /// Defaults to <see cref="Name"/>.
    /// </summary>
    string ModelSource => Name;

    /// <summary>
    /// Whether the agent works against a worker worktree (the suite's
    /// isolation rule).
    /// </summary>
    bool RequiresWorktree => true;

    /// <summary>
    /// Whether dispatch must have materialized the agent's own declared
    /// profile before launch; false for a first-party runner that brings its
    /// own instruction source. Preflight turns the no-profile-no-dispatch
    /// rule into a declaration instead of string-matching one agent's name.
    /// </summary>
    bool RequiresProfileSync => true;
}
