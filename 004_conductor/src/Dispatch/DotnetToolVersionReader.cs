using System.ComponentModel;
using PriroTec.Conductor.Configuration;
using PriroTec.Conductor.Dispatch.Process;
using Microsoft.Extensions.Options;

namespace PriroTec.Conductor.Dispatch;

/// <summary><c>dotnet tool list --global</c>'in dil-bagimsiz tablo satirindan surum okur.</summary>
public sealed class DotnetToolVersionReader(IProcessRunner processRunner, IOptions<ConductorOptions> options) : IProfileSyncVersionReader
{
    public async Task<ProfileSyncVersionReading> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Yapilandirilan komutun uzantisi atilir; tabloda uzantisiz ad aranir.
        var command = CommandName(options.Value.ProfileSync.Command);
        try
        {
            var list = await processRunner.RunAsync("dotnet", ["tool", "list", "--global"], cancellationToken: cancellationToken);
            if (!list.Success) return new ProfileSyncVersionReading(null, $"'dotnet tool list --global' exit {list.ExitCode}: {list.Stderr.Trim()}");
            return Parse(list.Stdout, command);
        }
        catch (Win32Exception ex)
        {
            return new ProfileSyncVersionReading(null,
                PriroTec.Conductor.Messages.ConductorMessages.Text("profile.sync.version.read.failed", ("error", ex.Message)));
        }
    }

    /// <summary>
    /// <b>Dil-bagimsiz tablo satiri</b>: sutun basliklari yerellestirildigi icin sabit bir baslik
    /// listesine bakilmaz. Satirlar bosluk, sekme ve virgulle belirteclere ayrilir; ucuncu ve sonraki
    /// belirteclerden biri <c>command</c> olan ilk satirin ikinci belirteci surum kabul edilir.
    /// On-surum/derleme eki (<c>-</c>/<c>+</c> sonrasi) surum ayristirilmadan once atilir.
    /// </summary>
    public static ProfileSyncVersionReading Parse(string stdout, string command)
    {
        foreach (var line in stdout.Split('\n'))
        {
            var tokens = line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length < 3) continue;
            if (!tokens[2..].Contains(command, StringComparer.OrdinalIgnoreCase)) continue;
            var hasPreRelease = tokens[1].Split(['-', '+'])[0];
            if (!Version.TryParse(hasPreRelease, out var version))
                return new ProfileSyncVersionReading(null, PriroTec.Conductor.Messages.ConductorMessages.Text(
                    "profile.sync.version.read.unparsed", ("command", command), ("raw", tokens[1])));
            return new ProfileSyncVersionReading(version, $"dotnet tool list --global: {tokens[0]} {tokens[1]} ({command})");
        }
        return new ProfileSyncVersionReading(null, PriroTec.Conductor.Messages.ConductorMessages.Text("profile.sync.version.read.missing", ("command", command)));
    }

    private static string CommandName(string command) => System.IO.Path.GetFileNameWithoutExtension(command.Trim());
}
