using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PriroTec.Conductor.Readiness;

/// <summary>
/// The <c>networkingMode</c> WSL gave back. Mirrored networking is what makes <c>localhost</c>
/// in these VMs answer; under the default NAT mode Windows <c>localhost</c> does not reach the VM.
/// </summary>
public sealed record WslNetworkingReading(string? Mode, string? Failure = null)
{
    /// <summary>Mirrored networking — Windows <c>localhost</c> reaches the VM.</summary>
    public const string Mirrored = "mirrored";

    /// <summary>NAT — Windows <c>localhost</c> does not reach the VM.</summary>
    public const string Nat = "nat";

    /// <summary>Whether a reading was obtainable. <c>wsl.exe</c> can hang while the subsystem is
    /// re-spawning, so this has to be askable without blocking — see
    /// <see cref="WslConfigNetworkingReader"/>.</summary>
    public bool Measured => Failure is null;

    /// <summary>Whether the mode is mirrored — the one answer that means localhost in the VM works.</summary>
    public bool IsMirrored { get => string.Equals(Mode, Mirrored, StringComparison.OrdinalIgnoreCase); }
}

/// <summary>
/// Reads WSL's networking mode from <c>%USERPROFILE%\.wslconfig</c> WITHOUT invoking
/// <c>wsl.exe</c>.
///
/// <para><b>Why the file and not the command.</b> <c>wsl.exe --status</c> can block while the
/// subsystem is re-spawning, and it would block the whole readiness report behind it.
/// <c>networkingMode</c> is a stable documented setting, and the file's absence means WSL
/// defaults to NAT, so the file answers without ever needing the subsystem to be up.</para>
///
/// <para>The reader never throws for an unreadable file. Such a file becomes a failure line on
/// the reading — an absent reading must not read as "probably fine".</para>
/// </summary>
public sealed class WslConfigNetworkingReader : IWslNetworkingReader
{
    private readonly string _path;

    /// <summary>Reads the given config file. A test seam.</summary>
    public WslConfigNetworkingReader(string path) => _path = path;

    /// <summary>The current user's config file.</summary>
    public static WslConfigNetworkingReader ForCurrentUser() =>
        new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".wslconfig"));

    /// <inheritdoc/>
    public WslNetworkingReading Read()
    {
        string[] lines;
        try
        {
            if (!File.Exists(_path))
            {
                // No .wslconfig at all is not "unknown" — it is WSL's shipped default, which is NAT.
                return new WslNetworkingReading(WslNetworkingReading.Nat);
            }

            lines = File.ReadAllLines(_path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new WslNetworkingReading(null, $"{_path}: {ex.Message}");
        }

        return new WslNetworkingReading(Parse(lines) ?? WslNetworkingReading.Nat);
    }

    /// <summary>
    /// Extracts <c>networkingMode</c> from the <c>[wsl2]</c> section. Null when the key is not
    /// set, in which case the caller reports NAT — the documented default.
    /// </summary>
    /// <remarks>
    /// Deliberately hand-parsed rather than fed to a config parser: the user's file carries
    /// other sections and keys this code has no business owning, and WSL's own parser is what
    /// decides the truth anyway. This reads the one documented key and nothing else.
    /// </remarks>
    public static string? Parse(IEnumerable<string> lines)
    {
        var inWsl2 = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or ';')
            {
                continue;
            }

            if (line[0] == '[')
            {
                inWsl2 = string.Equals(line.Trim('[', ']').Trim(), "wsl2", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!inWsl2)
            {
                continue;
            }

            var separator = line.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            if (string.Equals(key, "networkingMode", StringComparison.OrdinalIgnoreCase))
            {
                return line[(separator + 1)..].Trim().ToLowerInvariant();
            }
        }

        return null;
    }
}
