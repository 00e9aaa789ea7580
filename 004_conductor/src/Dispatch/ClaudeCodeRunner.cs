/*
 * Supplies the Claude Code runner's two fixed identifying strings to the IAgentRunner contract.
 */
using PriroTec.Conductor.Authoring;
using PriroTec.Conductor.Dispatch.Process;
using PriroTec.Conductor.Dispatch.Turns;
using PriroTec.Conductor.Diagnostics;
using PriroTec.Conductor.Domain.Guidance;
using PriroTec.Conductor.Domain.Text;
using static PriroTec.Conductor.Messages.ConductorMessages;

namespace PriroTec.Conductor.Dispatch;

/// <summary>
/// The <see cref="IAgentRunner"/> for Claude Code.
/// </summary>
public sealed class ClaudeCodeRunner : IAgentRunner
{
    /// <summary>
    /// Constant lowercase, hyphenated key, kept separate from the spaced display form in Label.
    /// </summary>
    public string Name => "claude-code";

    /// <summary>
    /// Human-readable counterpart of Name, the same for every instance.
    /// </summary>
    public string Label => "Claude Code";
}
