/*
 * Supplies an agent runner whose name and label are fixed strings.
 */
namespace PriroTec.Conductor.Dispatch;

/// <summary>Cursor's agent.</summary>
public sealed class CursorRunner : IAgentRunner
{
    /// <summary>
    /// Lowercase form of the name; Label returns the capitalised variant.
    /// </summary>
    public string Name => "cursor";
    public string Label => "Cursor";
}
