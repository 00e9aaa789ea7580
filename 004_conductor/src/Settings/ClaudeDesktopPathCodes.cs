/*
 * Defines the string error codes for desktop-path failures; all four share one dotted prefix and
 * differ only in the last segment.
 */
namespace PriroTec.Conductor.Settings;

/// <summary><c>mcp desktop-path</c> sonuçlarının hata kodları.</summary>
public static class ClaudeDesktopPathCodes
{
    public const string Unstarted = "work.folder.desktop.path.unstarted";
    public const string Exit = "work.folder.desktop.path.exit";
    public const string Unreadable = "work.folder.desktop.path.unreadable";
    public const string Unresolved = "work.folder.desktop.path.unresolved";

    /// <summary>
    /// Lists the four codes in the order they are declared.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Unstarted,
        Exit,
        Unreadable,
        Unresolved
    ];
}
